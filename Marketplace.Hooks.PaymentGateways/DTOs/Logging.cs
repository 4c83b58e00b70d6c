/*
 * Log file path and on/off flag, read by Logger.Log.
 */
namespace Marketplace.Hooks.PaymentGateways.DTOs
{
   public class Logging
   {
       public string Path { get; set; }

       public bool Enabled { get; set; }
   }
}
