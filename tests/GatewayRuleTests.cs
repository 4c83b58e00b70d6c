using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Marketplace.Hooks.PaymentGateways.DTOs;
using Xunit;
using static MarketplaceHooks.Tests.HookTests;

namespace MarketplaceHooks.Tests
{
    /// <summary>
    /// The rules, branches and error paths of the hooks, with the stand-in left unpaid.
    /// </summary>
    public class GatewayRuleTests : IClassFixture<HooksFixture>
    {
        private readonly HooksFixture hooks;

        public GatewayRuleTests(HooksFixture hooks)
        {
            this.hooks = hooks;
            // Reset before each test, since the PayPal theory sets Approve on the fixture that
            // this class shares across its tests.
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
        public void AmountsGoWithAPointWhateverTheCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("Declined by the gateway stand-in: purchase of 10.5", hooks.Call("Moneris", "PayNow", hooks.Request("moneris")).StatusDetail);
                Assert.Equal("Declined by the gateway stand-in: CardAction 0 of 10.5", hooks.Call("PSiGate", "PayNow", hooks.Request("psigate")).StatusDetail);
                Assert.EndsWith("&amount=10.5", hooks.Call("Skrill", "ConstructRequestUrl", hooks.Request(null)).RedirectionUrl);
            }
            finally
            {
                // The culture belongs to the thread, so it is restored for whatever test runs next
                // on it.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PsiGateSendsANameOfMultiByteCharactersWhole()
        {
            var request = hooks.Request("psigate");
            request.UserProfile.FirstName = "Łukasz";

            Assert.Equal("Declined by the gateway stand-in: CardAction 0 of 10.5", hooks.Call("PSiGate", "PayNow", request).StatusDetail);
        }

        [Theory]
        [InlineData("Authorize.Net", "Service Unavailable", "The gateway's response could not be read.")]
        [InlineData("Moneris", "<response><receipt><TransID>null</TransID><AuthCode>null</AuthCode><Message>DECLINED</Message></receipt></response>", "DECLINED")]
        public void AReplyWithoutAnApprovalReadsAsFailed(string hook, string reply, string detail)
        {
            // FixedReply answers with this text, so the hook's own parsing decides the result. The
            // Authorize.Net line has no comma-separated fields at all. The Moneris receipt holds
            // the text null in TransID and AuthCode, and its Message becomes the detail.
            using (var gateway = new FixedReply(reply))
            {
                var request = hooks.Request(null);
                request.Gateway.GatewayUrl = gateway.Url;

                var response = hooks.Call(hook, "PayNow", request);

                Assert.Equal("Failed", response.Status);
                Assert.Equal(detail, response.StatusDetail);
            }
        }

        [Fact]
        public void WithoutGatewayUrlNothingIsPosted()
        {
            foreach (var hook in new[] { "Authorize.Net", "Moneris" })
            {
                // An empty GatewayResponse shows that the hook returned before posting anything.
                var response = hooks.Call(hook, "PayNow", hooks.Request(null));
                Assert.Equal("Failed", response.Status);
                Assert.Equal("GatewayUrl is not specified.", response.StatusDetail);
                Assert.Equal("", response.GatewayResponse);
            }
            // PayPal's ParseResponse, given no gateway URL, fails instead of approving an
            // unverified notification.
            Assert.Equal("Failed", hooks.Call("PayPal", "ParseResponse", hooks.Request(null), "txn_id=9").Status);
        }

        [Fact]
        public void AGatewayErrorReadsAsFailed()
        {
            var response = hooks.Call("Bambora", "PayNow", hooks.Request("bambora"));

            Assert.Equal("Failed", response.Status);
            Assert.Contains("(401) Unauthorized", response.StatusDetail);
            Assert.Contains("Authentication failed: no Passcode", response.GatewayResponse);
        }

        [Theory]
        [InlineData("payment_status=Completed&mc_gross=9.00&business=shop%40example.com", 9)]
        [InlineData("payment_status=Pending&mc_gross=10.50&business=shop%40example.com", 10.5)]
        [InlineData("payment_status=Completed&mc_gross=1.00&business=shop%40example.com", 10.5)]
        [InlineData("payment_status=Completed&mc_gross=10.50&business=other%40example.com", 10.5)]
        public void PayPalFailsAVerifiedNotificationThatDoesNotMatchTheOrder(string notification, double gatewayAmount)
        {
            hooks.Stub.Approve = true;
            var request = hooks.Request("paypal", "CAPTURE", Conf("business", "shop@example.com"));
            request.Transaction.GatewayAmount = (decimal)gatewayAmount;

            var response = hooks.Call("PayPal", "ParseResponse", request, "txn_id=9&" + notification);

            Assert.Equal("Failed", response.Status);
            Assert.Equal("Invalid access or hacking attempt, transaction cannot be validated in database", response.StatusDetail);
        }

        [Theory]
        [InlineData("mb_transaction_id=T1001&transaction_id=T1002")]
        [InlineData("transaction_id=T1001")]
        [InlineData("mb_transaction_id=T1001&transaction_id=T1001&status=2")]
        [InlineData(null, "0", "sesame")]
        [InlineData(null, "2", "other secret")]
        public void SkrillFailsWithoutMatchingIdsOrAProcessedSignedStatus(string reply, string status = null, string secretWord = null)
        {
            // Rows in turn: differing ids, no mb_transaction_id, matching ids but no md5sig, a
            // correctly signed status 0 instead of the processed 2, and status 2 signed with a
            // secret word other than the configured sesame.
            var response = hooks.Call("Skrill", "ParseResponse", hooks.Request(null, "CAPTURE", Conf("secret_word", "sesame")), reply ?? SkrillStatusPost(status, secretWord));

            Assert.Equal("Failed", response.Status);
            Assert.Equal("Invalid access or hacking attempt, transaction cannot be validated in database", response.StatusDetail);
        }

        [Fact]
        public void PayTRFailsWhenTheTokenIsRefused()
        {
            var conf = PayTRConf(hooks.Url + "paytr");
            conf[0].Value = null;

            var response = hooks.Call("PayTR", "ConstructRequestUrl", hooks.Request(null, "CAPTURE", conf));

            Assert.Equal("-73500200", response.Status);
            Assert.EndsWith("Token request refused: merchant_id is missing", response.StatusDetail);
            Assert.Equal("", response.RedirectionUrl);
        }

        [Fact]
        public void PayTRSendsTheAmountInTheMinorUnitAndThePriceInTheBasket()
        {
            using (var gateway = new FixedReply("{\"status\":\"success\",\"token\":\"t1\"}"))
            {
                var request = hooks.Request(null, "CAPTURE", PayTRConf(gateway.Url));
                // 12.99 goes out as payment_amount 1299 in the minor unit, while the base64
                // user_basket keeps the decimal price "12.99" with quantity 1.
                request.Transaction.GatewayAmount = 12.99m;

                Assert.Equal("t1", hooks.Call("PayTR", "ConstructRequestUrl", request).RedirectionUrl);

                // Reads the body that FixedReply received back into name/value pairs, unescaping
                // each value.
                var form = gateway.Received.Split('&').Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]));
                Assert.Equal("1299", form["payment_amount"]);
                Assert.Equal("[[\"Marketplace Payment\",\"12.99\",1]]", Encoding.UTF8.GetString(Convert.FromBase64String(form["user_basket"])));
            }
        }

        [Theory]
        [InlineData("success", "wrong key", "PAYTR notification failed: bad hash")]
        [InlineData("failed", "key", "")]
        public void PayTRFailsABadHashOrAFailedPayment(string status, string key, string detail)
        {
            // The first row signs with a key other than the configured merchant_key, so the hash
            // check fails. The second row signs correctly but reports a failed payment, which
            // fails with an empty detail.
            var response = hooks.Call("PayTR", "ParseResponse", hooks.Request(null, "CAPTURE", PayTRConf(null)), PayTRNotification("T1001", status, key));

            Assert.Equal("Failed", response.Status);
            Assert.Equal(detail, response.StatusDetail);
            // In both cases the parsed result holds no transaction id.
            Assert.Contains("<TransactionId />", response.GatewayResponse);
        }

        [Fact]
        public void TheRequestLogMasksTheCardNumberAndCvv()
        {
            var request = hooks.Request("authorizenet");
            // Logging to a temporary file lets the test read back exactly what the hook wrote.
            request.Logging = new Logging { Enabled = true, Path = Path.GetTempFileName() };

            hooks.Call("Authorize.Net", "PayNow", request);

            var log = File.ReadAllText(request.Logging.Path);
            File.Delete(request.Logging.Path);
            // The card number and CVV are replaced with asterisks, while other fields, such as the
            // MMYYYY expiry 032029, stay readable.
            Assert.Contains("Request: x_cust_id=jdoe&x_first_name=Jane&x_last_name=Doe&x_card_num=***************&x_exp_date=032029&x_CVV2=***&", log);
            Assert.DoesNotContain("4111111111111111", log);
            Assert.Contains("Hook Response: {\"Status\":\"Failed\"", log);
        }

        [Fact]
        public void ReflexIS4NeedsAToken()
        {
            // A request with no Token makes the authentication hook throw KeyNotFoundException,
            // which Call does not catch.
            Assert.Throws<KeyNotFoundException>(() => HookHost.HookHost.Call(hooks.Container, "reflex-is4", "Authenticate", "{}", ""));
        }
    }
}
