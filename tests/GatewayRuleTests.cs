using System.Collections.Generic;
using System.IO;
using Marketplace.Hooks.PaymentGateways.DTOs;
using Xunit;
using static MarketplaceHooks.Tests.JobTests;

namespace MarketplaceHooks.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on, with the stand-in left unpaid.
    /// </summary>
    public class GatewayRuleTests : IClassFixture<HooksFixture>
    {
        private readonly HooksFixture hooks;

        public GatewayRuleTests(HooksFixture hooks)
        {
            this.hooks = hooks;
            hooks.Stub.Approve = false;
        }

        [Theory]
        [InlineData("Authorize.Net", "authorizenet", "AUTH", "AUTH_ONLY of 10.5 USD")]
        [InlineData("Authorize.Net", "authorizenet", "CAPTURE", "AUTH_CAPTURE of 10.5 USD")]
        [InlineData("Authorize.Net", "authorizenet", null, "AUTH_CAPTURE of 10.5 USD")]
        [InlineData("Bambora", "bambora", "AUTH", "pre-authorization of 10.5")]
        [InlineData("Bambora", "bambora", "CAPTURE", "payment of 10.5")]
        [InlineData("Moneris", "moneris", "AUTH", "preauth of 10.5")]
        [InlineData("Moneris", "moneris", "AUTHCAPTURE", "completion of 10.5")]
        [InlineData("PSiGate", "psigate", "AUTH", "CardAction 1 of 10.5")]
        [InlineData("PSiGate", "psigate", "AUTHCAPTURE", "CardAction 2 of 10.5")]
        public void MerchantGatewaysSendThePaymentTypeAndReadADecline(string hook, string path, string paymentType, string sent)
        {
            var response = hooks.Call(hook, "PayNow", hooks.Request(path, paymentType, Conf("passcode", "secret")));

            Assert.Equal("Failed", response.Status);
            Assert.Equal("Declined by the gateway stand-in: " + sent, response.StatusDetail);
        }

        [Fact]
        public void WithoutGatewayUrlNothingIsPosted()
        {
            foreach (var hook in new[] { "Authorize.Net", "Moneris" })
            {
                var response = hooks.Call(hook, "PayNow", hooks.Request(null));
                Assert.Equal("Failed", response.Status);
                Assert.Equal("GatewayUrl is not specified.", response.StatusDetail);
                Assert.Equal("", response.GatewayResponse);
            }
            Assert.Equal("Failed", hooks.Call("PayPal", "ParseResponse", hooks.Request(null), "txn_id=9").Status);
        }

        [Fact]
        public void AGatewayErrorReadsAsFailed()
        {
            var response = hooks.Call("Bambora", "PayNow", hooks.Request("bambora"));

            Assert.Equal("Failed", response.Status);
            Assert.Contains("(401) Unauthorized", response.StatusDetail);
            Assert.Equal("-73500200", response.GatewayResponse);
        }

        [Fact]
        public void PayPalFailsWhenTheAmountsDiffer()
        {
            hooks.Stub.Approve = true;
            var request = hooks.Request("paypal");
            request.Transaction.GatewayAmount = 9m;

            var response = hooks.Call("PayPal", "ParseResponse", request, "txn_id=9");

            Assert.Equal("Failed", response.Status);
            Assert.Equal("Invalid access or hacking attempt, transaction cannot be validated in database", response.StatusDetail);
        }

        [Theory]
        [InlineData("mb_transaction_id=T1001&transaction_id=T1002")]
        [InlineData("transaction_id=T1001")]
        public void SkrillFailsWithoutMatchingIds(string reply)
        {
            var response = hooks.Call("Skrill", "ParseResponse", hooks.Request(null), reply);

            Assert.Equal("Failed", response.Status);
            Assert.Equal("Invalid access or hacking attempt, transaction cannot be validated in database", response.StatusDetail);
        }

        [Fact]
        public void PayTRReportsSuccessWithoutATokenWhenTheTokenIsRefused()
        {
            var conf = PayTRConf(hooks.Url + "paytr");
            conf[0].Value = null;

            var response = hooks.Call("PayTR", "ConstructRequestUrl", hooks.Request(null, "CAPTURE", conf));

            Assert.Equal("73500261", response.Status);
            Assert.Equal("", response.RedirectionUrl);
        }

        [Theory]
        [InlineData("success", "wrong key", "PAYTR notification failed: bad hash")]
        [InlineData("failed", "key", "")]
        public void PayTRFailsABadHashOrAFailedPayment(string status, string key, string detail)
        {
            var response = hooks.Call("PayTR", "ParseResponse", hooks.Request(null, "CAPTURE", PayTRConf(null)), PayTRNotification("T1001", status, key));

            Assert.Equal("Failed", response.Status);
            Assert.Equal(detail, response.StatusDetail);
            Assert.Contains("<TransactionId />", response.GatewayResponse);
        }

        [Fact]
        public void TheRequestLogMasksTheCardNumberAndCvv()
        {
            var request = hooks.Request("authorizenet");
            request.Logging = new Logging { Enabled = true, Path = Path.GetTempFileName() };

            hooks.Call("Authorize.Net", "PayNow", request);

            var log = File.ReadAllText(request.Logging.Path);
            File.Delete(request.Logging.Path);
            Assert.Contains("Request: x_cust_id=jdoe&x_first_name=Jane&x_last_name=Doe&x_card_num=***************&x_exp_date=032029&x_CVV2=***&", log);
            Assert.DoesNotContain("4111111111111111", log);
            Assert.Contains("Hook Response: {\"Status\":\"Failed\"", log);
        }

        [Fact]
        public void ReflexIS4NeedsAToken()
        {
            Assert.Throws<KeyNotFoundException>(() => HookHost.HookHost.Call(hooks.Container, "reflex-is4", "Authenticate", "{}", ""));
        }
    }
}
