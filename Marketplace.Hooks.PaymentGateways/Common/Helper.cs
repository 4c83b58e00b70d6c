/*
 * Static helpers for formatting a month and year as a date string, masking card number and CVV
 * values in log text, and converting objects to and from XML. Each method catches its own
 * exceptions and returns a fallback instead of throwing: "-1" for the date methods, the unchanged
 * input for masking, an empty string for serialization and a bare object for deserialization.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using Marketplace.Hooks.PaymentGateways.DTOs;

namespace Marketplace.Hooks.PaymentGateways.Common
{
    public class Helper
    {
        /// <summary>
        /// Builds the first day of the given month and year and formats it with the pattern.
        /// Upper-case year tokens are lowered so .NET reads them as years. Example: format "MM/YY",
        /// month "3", year "2025" gives "MM/yy", then 2025-03-01, then "03/25". Any parse, range or
        /// null-format error returns "-1".
        /// </summary>
        public static String FormatDate(string szDateFormat, string szMonth, string szYear)
        {
            string szDate = "-1";
            try
            {
                if (szDateFormat.Contains("YYYY"))
                    szDateFormat = szDateFormat.Replace("YYYY", "yyyy");
                else
                    szDateFormat = szDateFormat.Replace("YY", "yy");

                // A month of "0" is treated as January, not rejected.
                if (szMonth == "0")
                    szMonth = "1";

                // Empty month or year fall back to 1 and 1990.
                int intMonth = 1;
                int intYear = 1990;

                if (!String.IsNullOrEmpty(szMonth))
                    intMonth = int.Parse(szMonth);

                if (!String.IsNullOrEmpty(szYear))
                    intYear = int.Parse(szYear);

                DateTime date = new DateTime(intYear, intMonth, 1);

                szDate = date.ToString(szDateFormat);
            }
            catch (Exception)
            {
                szDate = "-1";
            }
            return szDate;
        }
        /// <summary>
        /// Returns only the year part: the full year when the format has "YYYY", otherwise the year
        /// without its first two characters ("2025" gives "25"). A null or one-character year in
        /// the second case returns "-1".
        /// </summary>
        public static String FormatDate(string szDateFormat, string szYear)
        {
            try
            {
                if (szDateFormat.Contains("YYYY"))
                    szDateFormat = szYear;
                else
                    szDateFormat = szYear.Substring(2);

                return szDateFormat;
            }
            catch (Exception)
            {
                return "-1";
            }
        }

        /// <summary>
        /// Masks only values that sit between "=" and "&amp;" in query-string style text. A value
        /// at the end of the string or under another delimiter stays visible. A null profile
        /// returns the string unchanged.
        /// </summary>
        public static string RemoveSensitiveDataFromLogStr(string logStr, BillingProfileDto user)
        {
            try
            {
                return logStr.Replace("=" + user.CreditCardNo + "&", "=***************&").
                         Replace("=" + user.Cvv2 + "&", "=***&");
            }
            catch
            {
                return logStr;
            }
        }

        public static string ConvertToXml(object obj)
        {
            string retVal = "";

            XmlDocument xmlDoc = new XmlDocument();

            try
            {
                System.Xml.XPath.XPathNavigator nav = xmlDoc.CreateNavigator();
                // The writer appends the serialized nodes into xmlDoc, and InnerXml then reads
                // them back as text.
                using (XmlWriter writer = nav.AppendChild())
                {
                    XmlSerializer xs = new XmlSerializer(obj.GetType());
                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                    //Do not create any namespace
                    ns.Add("", "");
                    xs.Serialize(writer, obj, ns);
                }
                // Stays empty if serialization threw.
                retVal = xmlDoc.InnerXml;
            }
            catch (Exception)
            {
            }
            return retVal;
        }

        public static object ConvertFromXml(string xmlData, Type objType)
        {
            // On any failure this plain object is returned, not null, so callers must check the
            // result's type.
            object obj = new object();
            try
            {
                XmlSerializer ser = new XmlSerializer(objType);
                byte[] bytes = Encoding.UTF8.GetBytes(xmlData);
                MemoryStream memStream = new MemoryStream(bytes);
                // External resources referenced by the XML are not resolved.
                XmlReader reader = new XmlTextReader(memStream) { XmlResolver = null };
                obj = ser.Deserialize(reader);
            }
            catch
            {
            }
            return obj;
        }
    }
}
