/*
 * Gives the hook tests a shared setup: the dependency container built as HookHost builds it, and a
 * GatewayStub listening on a loopback port picked at start. Tests build a RequestDto with Request,
 * whose gateway URL points at that port, then pass it through Call. Call round-trips the request
 * as JSON through HookHost.Call and parses the reply back into a ResponseDto. FixedReply serves a
 * single canned reply on its own port and keeps the body it was sent. Dispose stops the stub
 * before the container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Autofac;
using Marketplace.Hooks.PaymentGateways.DTOs;
using Newtonsoft.Json;

namespace MarketplaceHooks.Tests
{
    /// <summary>
    /// The container as HookHost builds it, and GatewayStub running on a free loopback port.
    /// </summary>
    public class HooksFixture : IDisposable
    {
        public readonly IContainer Container = HookHost.HookHost.BuildContainer();
        public readonly GatewayStub.GatewayStub Stub;
        /// <summary>
        /// Field initializers run before the constructor body, so Url already holds the chosen port
        /// when the constructor starts Stub on it.
        /// </summary>
        public readonly string Url = FreeUrl();

        public HooksFixture()
        {
            Stub = new GatewayStub.GatewayStub(Url);
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused loopback port; the listener is stopped
        /// before returning so the caller can bind that port itself.
        /// </summary>
        public static string FreeUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            return url;
        }

        public RequestDto Request(string path, string paymentType = "CAPTURE", params ConfigDto[] conf)
        {
            return new RequestDto
            {
                UserProfile = new BillingProfileDto
                {
                    UserName = "jdoe", FirstName = "Jane", LastName = "Doe", EmailAddress = "jane@example.com",
                    CreditCardNo = "4111111111111111", ExpiryMonth = "3", ExpiryYear = "2029", Cvv2 = "987",
                    AddressLine1 = "1 Main St", City = "Toronto", Country = "CA", UserIpAddress = "127.0.0.1"
                },
                Transaction = new TransactionDto
                {
                    TransactionId = "T1001", AmountToPay = 10.5m, GatewayAmount = 10.5m, CurrencyCode = "USD",
                    PaymentTypeName = paymentType, GatewayTransactionId = "555"
                },
                Gateway = new GatewayDto { GatewayUrl = path == null ? null : Url + path, ReturnUrl = "http://shop.example/return", ConfVariables = new List<ConfigDto>(conf) },
                Logging = new Logging()
            };
        }

        /// <summary>
        /// gatewayReply defaults to an empty string and is passed to HookHost.Call unchanged.
        /// </summary>
        public ResponseDto Call(string hook, string method, RequestDto request, string gatewayReply = "")
        {
            var json = HookHost.HookHost.Call(Container, hook, method, JsonConvert.SerializeObject(request), gatewayReply);
            return JsonConvert.DeserializeObject<ResponseDto>(json);
        }

        public void Dispose()
        {
            Stub.Dispose();
            Container.Dispose();
        }
    }

    /// <summary>
    /// Answers one post with a fixed reply and keeps the body it got, for gateway replies that the
    /// stand-in does not give.
    /// </summary>
    public sealed class FixedReply : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url = HooksFixture.FreeUrl();
        /// <summary>
        /// Volatile because the listener callback writes it on another thread; it stays null until
        /// a request body has been read.
        /// </summary>
        public volatile string Received;

        public FixedReply(string reply)
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            // BeginGetContext is called only once, so only the first request gets the reply.
            listener.BeginGetContext(result =>
            {
                try
                {
                    // Once Dispose has closed the listener, this throws, and the catch below
                    // ignores it.
                    var context = listener.EndGetContext(result);
                    using (var reader = new StreamReader(context.Request.InputStream))
                        Received = reader.ReadToEnd();
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception) { } // closed before a post came
            }, null);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
