/*
 * Appends a log string, followed by a blank line, to the file named in the logging settings. It
 * writes only when the settings object is present and enabled. Any file error is swallowed so that
 * logging never interrupts the caller.
 */
using System;
using Marketplace.Hooks.PaymentGateways.DTOs;

namespace Marketplace.Hooks.PaymentGateways.Common
{
   public static class Logger
    {     

       public static void Log(DTOs.Logging paymentDtoLogging, string logStr)
       {
           if (paymentDtoLogging == null)
               return;

           try
           {
               if (paymentDtoLogging.Enabled)
               {
                   System.IO.File.AppendAllText(paymentDtoLogging.Path, logStr + Environment.NewLine + Environment.NewLine);
               }
           }
           catch
           {
           }
       }
    }
}
