/*
 * Checks the static Helper and Logger utilities on their own, with no container or gateway
 * involved: expiry formatting, log masking, XML round trips and their failure values, and
 * appending to a log file.
 */
using System.IO;
using Marketplace.Hooks.PaymentGateways.Common;
using Marketplace.Hooks.PaymentGateways.DTOs;
using Xunit;

namespace MarketplaceHooks.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// The month is padded to two digits. Month 0 becomes 01, and an empty month and year give
        /// 01/90, while month 13 or a null format yields the error value "-1".
        /// </summary>
        [Theory]
        [InlineData("MMYYYY", "3", "2027", "032027")]
        [InlineData("YYMM", "3", "2027", "2703")]
        [InlineData("MM/YY", "0", "2027", "01/27")]
        [InlineData("MM/YY", "", "", "01/90")]
        [InlineData("MM/YY", "13", "2027", "-1")]
        [InlineData(null, "3", "2027", "-1")]
        public void FormatDateWithMonthAndYear(string format, string month, string year, string expected)
        {
            Assert.Equal(expected, Helper.FormatDate(format, month, year));
        }

        [Theory]
        [InlineData("YYYY", "2027", "2027")]
        [InlineData("YY", "2027", "27")]
        [InlineData("YY", null, "-1")]
        public void FormatDateWithYearOnly(string format, string year, string expected)
        {
            // YY keeps the last two digits of the year, and a null year gives "-1".
            Assert.Equal(expected, Helper.FormatDate(format, year));
        }

        [Fact]
        public void RemoveSensitiveDataMasksOnlyValuesBetweenEqualsAndAmpersand()
        {
            var user = new BillingProfileDto { CreditCardNo = "4111111111111111", Cvv2 = "123" };

            // Masking needs the value to sit between = and &. The trailing cvv=123 has no
            // ampersand after it and stays, and a null profile leaves the string as it is.
            Assert.Equal("card=***************&cvv=***&zip=1", Helper.RemoveSensitiveDataFromLogStr("card=4111111111111111&cvv=123&zip=1", user));
            Assert.Equal("zip=1&cvv=123", Helper.RemoveSensitiveDataFromLogStr("zip=1&cvv=123", user));
            Assert.Equal("card=4111111111111111&", Helper.RemoveSensitiveDataFromLogStr("card=4111111111111111&", null));
        }

        [Fact]
        public void ConvertToXmlWritesNoNamespacesAndConvertFromXmlReadsItBack()
        {
            var model = new ThirdPartyGatewayResponseModel { WaitForNotification = true, TransactionId = "T1" };

            var xml = Helper.ConvertToXml(model);

            Assert.Equal("<ThirdPartyGatewayResponseModel><WaitForNotification>true</WaitForNotification><TransactionId>T1</TransactionId></ThirdPartyGatewayResponseModel>", xml);
            var back = Assert.IsType<ThirdPartyGatewayResponseModel>(Helper.ConvertFromXml(xml, typeof(ThirdPartyGatewayResponseModel)));
            Assert.Equal("T1", back.TransactionId);
            Assert.True(back.WaitForNotification);
        }

        [Fact]
        public void ConvertFailuresGiveEmptyXmlAndAPlainObject()
        {
            // An anonymous type cannot be XML-serialized, which gives an empty string. A root
            // other than the type's name yields a new plain object instead of null or an
            // exception.
            Assert.Equal("", Helper.ConvertToXml(new { NotSerializable = 1 }));
            Assert.IsType<object>(Helper.ConvertFromXml("<Other/>", typeof(ThirdPartyGatewayResponseModel)));
        }

        [Fact]
        public void LoggerAppendsOnlyWhenEnabled()
        {
            var path = Path.GetTempFileName();
            File.Delete(path);

            Logger.Log(null, "nothing");
            Logger.Log(new Logging { Path = path, Enabled = false }, "disabled");
            Assert.False(File.Exists(path));

            Logger.Log(new Logging { Path = path, Enabled = true }, "one");
            Logger.Log(new Logging { Path = path, Enabled = true }, "two");
            var nl = System.Environment.NewLine;
            // Each enabled entry is appended followed by two newlines, and null or disabled
            // settings create no file.
            Assert.Equal("one" + nl + nl + "two" + nl + nl, File.ReadAllText(path));
            File.Delete(path);
        }
    }
}
