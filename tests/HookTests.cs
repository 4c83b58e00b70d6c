using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Marketplace.Hooks.PaymentGateways.DTOs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MarketplaceHooks.Tests
{
    /// <summary>
    /// One test for each hook call, each run through the container as HookHost builds it.
    /// </summary>
    public class HookTests : IClassFixture<HooksFixture>
    {
        private readonly HooksFixture hooks;

        public HookTests(HooksFixture hooks)
        {
            this.hooks = hooks;
            // Set before each test, since every test here expects an approval.
            hooks.Stub.Approve = true;
        }

        internal static ConfigDto Conf(string name, string value)
        {
            return new ConfigDto { VariableName = name, Value = value };
        }

        internal static ConfigDto[] PayTRConf(string tokenUrl)
        {
            // merchant_id must stay first, because GatewayRuleTests clears conf[0] to send a token
            // request without it. A null tokenUrl suits tests that only parse a notification.
            return new[] { Conf("merchant_id", "m1"), Conf("merchant_key", "key"), Conf("merchant_salt", "salt"), Conf("token_url", tokenUrl) };
        }

        internal static string PayTRNotification(string merchantOid, string status, string key = "key")
        {
            // Signs merchant_oid + merchant_salt + status + total_amount with HMAC-SHA256 keyed by
            // merchant_key, matching PayTRConf's "salt" and the default "key". 1050 is 10.50 in
            // minor units. The base64 hash is escaped because it can hold +, / and =.
            var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
            var hash = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(merchantOid + "salt" + status + "1050")));
            return "merchant_oid=" + merchantOid + "&status=" + status + "&total_amount=1050&hash=" + Uri.EscapeDataString(hash);
        }

        internal static string SkrillStatusPost(string status, string secretWord)
        {
            using (var md5 = MD5.Create())
            {
                // Gives uppercase hex MD5, as BitConverter writes it once the dashes are removed.
                // md5sig covers merchant_id, transaction_id, the hashed secret word, amount,
                // currency and status, so changing any of them breaks the signature.
                Func<string, string> hex = text => BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
                return "merchant_id=42&transaction_id=T1001&mb_transaction_id=T1001&mb_amount=10.50&mb_currency=USD&status=" + status +
                    "&md5sig=" + hex("42T1001" + hex(secretWord) + "10.50USD" + status);
            }
        }

        [Fact]
        public void AuthorizeNetCapturesThePriorAuthorization()
        {
            var response = hooks.Call("Authorize.Net", "PayNow", hooks.Request("authorizenet", "AUTHCAPTURE"));

            Assert.Equal("Approved", response.Status);
            Assert.Equal("Approved by the gateway stand-in: PRIOR_AUTH_CAPTURE of 10.5 USD", response.StatusDetail);
            Assert.Equal("555", response.GatewayTransactionId);
        }

        [Fact]
        public void BamboraCompletesThePaymentWithItsPasscode()
        {
            var response = hooks.Call("Bambora", "PayNow", hooks.Request("bambora", "AUTHCAPTURE", Conf("passcode", "secret")));

            Assert.Equal("Approved", response.Status);
            Assert.Equal("Approved by the gateway stand-in: completion of payment 555", response.StatusDetail);
            Assert.Equal("555", response.GatewayTransactionId);
        }

        [Fact]
        public void MonerisPurchaseReadsTheReceipt()
        {
            var response = hooks.Call("Moneris", "PayNow", hooks.Request("moneris", "CAPTURE", Conf("store_id", "store1")));

            Assert.Equal("Approved", response.Status);
            Assert.Equal("Approved by the gateway stand-in: purchase of 10.5", response.StatusDetail);
            // ReceiptId echoes the request's order_id, T1001.
            Assert.Contains("<ReceiptId>T1001</ReceiptId>", response.GatewayResponse);
            Assert.NotEmpty(response.GatewayTransactionId);
        }

        [Fact]
        public void PsiGateSaleReadsTheResult()
        {
            var response = hooks.Call("PSiGate", "PayNow", hooks.Request("psigate", "CAPTURE", Conf("StoreID", "s1")));

            Assert.Equal("Approved", response.Status);
            Assert.Equal("Approved by the gateway stand-in: CardAction 0 of 10.5", response.StatusDetail);
            Assert.NotEmpty(response.GatewayTransactionId);
        }

        [Fact]
        public void PayPalBuildsTheRedirectionUrl()
        {
            var request = hooks.Request("paypal", "CAPTURE", Conf("business", "shop@example.com"));
            // A comma-separated custom value becomes one custom parameter per item at the end of
            // the URL.
            request.Gateway.CustomFields = new List<CustomVariableDto> { new CustomVariableDto { FieldName = "custom", Value = "red,blue" } };

            var response = hooks.Call("PayPal", "ConstructRequestUrl", request);

            Assert.Equal("73500261", response.Status);
            Assert.Equal(hooks.Url + "paypal?on0=jdoe&amount=10.5&os0=T1001&currency_code=USD&return=http%3a%2f%2fshop.example%2freturn&business=shop@example.com&custom=red&custom=blue", response.RedirectionUrl);
        }

        [Fact]
        public void PayPalValidatesTheNotificationWithTheGateway()
        {
            var notification = "txn_id=9&payment_status=Completed&mc_gross=10.50&business=shop%40example.com";

            var response = hooks.Call("PayPal", "ParseResponse", hooks.Request("paypal", "CAPTURE", Conf("business", "shop@example.com")), notification);

            Assert.Equal("approved", response.Status);
            Assert.Equal("VERIFIED", response.GatewayResponse);
        }

        [Fact]
        public void SkrillBuildsTheRedirectionUrl()
        {
            var request = hooks.Request(null, "CAPTURE", Conf("secret_word", "sesame"));
            request.Gateway.Name = "Skrill";
            request.Gateway.ReturnUrl = "http://shop.example/return?order=T1001";
            // The URL still carries 10.5, so AmountToPay is not the amount sent to Skrill. The
            // return URL is encoded, query included.
            request.Transaction.AmountToPay = 12m;

            var response = hooks.Call("Skrill", "ConstructRequestUrl", request);

            Assert.Equal("73500261", response.Status);
            Assert.Equal("https://pay.skrill.com?&pay_from_email=jane%40example.com&currency=USD&amount=10.5&return_url=http%3a%2f%2fshop.example%2freturn%3forder%3dT1001", response.RedirectionUrl);
        }

        [Fact]
        public void SkrillApprovesASignedStatusPostOfMatchingTransactionIds()
        {
            // This is status 2, signed with the configured secret word sesame, with equal
            // transaction ids.
            var response = hooks.Call("Skrill", "ParseResponse", hooks.Request(null, "CAPTURE", Conf("secret_word", "sesame")), SkrillStatusPost("2", "sesame"));

            Assert.Equal("Approved", response.Status);
        }

        [Fact]
        public void PayTRGetsAToken()
        {
            var response = hooks.Call("PayTR", "ConstructRequestUrl", hooks.Request(null, "CAPTURE", PayTRConf(hooks.Url + "paytr")));

            Assert.Equal("73500261", response.Status);
            Assert.Matches("^[0-9a-f]{64}$", response.RedirectionUrl);
            Assert.Contains("<WaitForNotification>true</WaitForNotification>", response.GatewayResponse);
        }

        [Fact]
        public void PayTRApprovesASignedNotificationAndSplitsOffTheShopFlag()
        {
            // The order id and shop flag are joined by PAYTRSEPARATOR in merchant_oid, and the
            // hook splits them into TransactionId T1001 and SignUpUUId shop7.
            var response = hooks.Call("PayTR", "ParseResponse", hooks.Request(null, "CAPTURE", PayTRConf(null)), PayTRNotification("T1001PAYTRSEPARATORshop7", "success"));

            Assert.Equal("Approved", response.Status);
            Assert.Contains("<TransactionId>T1001</TransactionId><SignUpUUId>shop7</SignUpUUId>", response.GatewayResponse);
        }

        [Fact]
        public void ReflexIS4AuthenticatesAToken()
        {
            var json = HookHost.HookHost.Call(hooks.Container, "reflex-is4", "Authenticate", "{\"Token\":\"abc\"}", "");

            var status = JObject.Parse(json);
            Assert.True((bool)status["IsSuccess"]);
            Assert.Equal("myusername", (string)status["Username"]);
            Assert.Equal(1, (int)status["UserRole"]);
            // The token lasts about 30 minutes. The one-minute margin on each side absorbs the
            // time between the hook's clock read and the test's.
            Assert.InRange((DateTime)status["ValidTill"], DateTime.Now.AddMinutes(29), DateTime.Now.AddMinutes(31));
        }
    }
}
