// GatewayStub: a plain stand-in for the payment gateways' servers, which are billing services and
// are not rebuilt here. It listens on the prefix it is given, one path per gateway, and answers each
// post in the form that hook's own parsing code reads, computed from the request it got.
// It answers unpaid: every charge is declined and no IPN is verified, unless a test's own call sets
// Approve on the running stand-in. PayTR's token request is not a charge: it gets a token.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace GatewayStub
{
    public class GatewayStub : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private int lastId = 1000;

        /// <summary>
        /// False unless a test's own call sets it: only then are charges approved and IPNs verified.
        /// </summary>
        public bool Approve { get; set; }

        public GatewayStub(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8099/";
            new GatewayStub(prefix);
            Console.WriteLine("GatewayStub listening on " + prefix + " (authorizenet, bambora, moneris, psigate, paypal, paytr)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }

                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                    body = reader.ReadToEnd();
                var path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                int code = 200;
                string reply;
                try
                {
                    switch (path[0])
                    {
                        case "authorizenet": reply = AuthorizeNet(HttpUtility.ParseQueryString(body)); break;
                        // Only a non-empty Passcode value is checked here. Bambora also checks
                        // that the value encodes a valid merchant id and API key.
                        case "bambora": reply = Bambora(context.Request.Headers["Authorization"], path, body, ref code); break;
                        case "moneris": reply = Moneris(XElement.Parse(body)); break;
                        case "psigate": reply = PsiGate(XElement.Parse(body)); break;
                        // Answers VERIFIED whenever Approve is set, whatever the rest of the body
                        // holds. PayPal verifies only a message that matches the IPN it sent.
                        case "paypal": reply = Approve && HttpUtility.ParseQueryString(body)["cmd"] == "_notify-validate" ? "VERIFIED" : "INVALID"; break;
                        case "paytr": reply = PayTR(HttpUtility.ParseQueryString(body)); break;
                        default: code = 404; reply = "No gateway at /" + path[0]; break;
                    }
                }
                catch (Exception e)
                {
                    code = 400;
                    reply = "Bad request: " + e.Message;
                }

                var bytes = Encoding.UTF8.GetBytes(reply);
                try
                {
                    context.Response.StatusCode = code;
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception) { } // the client gave up on its request
            }
        }

        private string NextId()
        {
            return Interlocked.Increment(ref lastId).ToString();
        }

        private string Verdict(string what)
        {
            return (Approve ? "Approved" : "Declined") + " by the gateway stand-in: " + what;
        }

        // Comma-separated: response code (1 approved, 2 declined), subcode, reason code, reason text,
        // authorization code, AVS result, transaction id.
        private string AuthorizeNet(System.Collections.Specialized.NameValueCollection form)
        {
            var type = form["x_type"];
            var id = type == "PRIOR_AUTH_CAPTURE" ? form["x_trans_id"] : NextId();
            var text = Verdict(type + " of " + form["x_amount"] + " " + form["x_currency"]).Replace(",", " ");
            // The response code here is only ever 1 or 2. Authorize.Net can also answer 3 for an
            // error and 4 for held for review, which this stub never sends.
            return string.Join(",", Approve ? "1" : "2", "1", Approve ? "1" : "2", text, Approve ? NextId() : "", "P", id);
        }

        private string Bambora(string authorization, string[] path, string body, ref int code)
        {
            if (authorization == null || !authorization.StartsWith("Passcode ") || authorization.Length == "Passcode ".Length)
            {
                code = 401;
                return new JObject { ["code"] = 21, ["message"] = "Authentication failed: no Passcode" }.ToString();
            }
            var payment = JObject.Parse(body);
            string id, what;
            if (path.Length == 3 && path[2] == "completions")
            {
                id = path[1];
                what = "completion of payment " + id;
            }
            else
            {
                id = NextId();
                what = ((bool?)payment["card"]?["complete"] == false ? "pre-authorization" : "payment") + " of " + payment["amount"];
            }
            return new JObject { ["id"] = id, ["approved"] = Approve ? "1" : "0", ["message"] = Verdict(what) }.ToString();
        }

        private string Moneris(XElement request)
        {
            var transaction = request.Elements().First(e => e.Name == "preauth" || e.Name == "purchase" || e.Name == "completion");
            var id = (string)transaction.Element("txn_number") ?? NextId();
            var amount = (string)transaction.Element("amount") ?? (string)transaction.Element("comp_amount");
            var receipt = new XElement("receipt",
                new XElement("ReceiptId", (string)transaction.Element("order_id")),
                new XElement("TransID", id),
                new XElement("AuthCode", Approve ? NextId() : ""),
                new XElement("Message", Verdict(transaction.Name + " of " + amount)));
            return new XElement("response", receipt).ToString();
        }

        // CardAction 0 is a sale, 1 a pre-authorization and 2 the capture of the order it names.
        private string PsiGate(XElement order)
        {
            var action = (string)order.Element("CardAction");
            var id = action == "2" ? (string)order.Element("OrderID") : NextId();
            return new XElement("Result",
                new XElement("OrderID", id),
                new XElement("Approved", Approve ? "Approved" : "Failed"),
                new XElement("ErrMsg", Verdict("CardAction " + action + " of " + (string)order.Element("Subtotal")))).ToString();
        }

        private static string PayTR(System.Collections.Specialized.NameValueCollection form)
        {
            // Only checks that these fields are present and never verifies paytr_token against the
            // merchant key and salt, which PayTR does before it issues a token. The token here is
            // a SHA-256 of the order id and that value.
            var missing = new[] { "merchant_id", "merchant_oid", "payment_amount", "paytr_token" }.FirstOrDefault(name => string.IsNullOrEmpty(form[name]));
            if (missing != null)
                return new JObject { ["status"] = "failed", ["reason"] = missing + " is missing" }.ToString();
            using (var sha = SHA256.Create())
            {
                var token = sha.ComputeHash(Encoding.UTF8.GetBytes(form["merchant_oid"] + form["paytr_token"]));
                return new JObject { ["status"] = "success", ["token"] = BitConverter.ToString(token).Replace("-", "").ToLowerInvariant() }.ToString();
            }
        }
    }
}
