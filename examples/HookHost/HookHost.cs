// Does the marketplace host's part and no more: registers the hooks' Autofac modules, resolves the
// hook named on the command line and calls it with the JSON of a request file.
using System;
using System.IO;
using Autofac;
using Marketplace.Hooks.Interfaces.Authentication;
using Marketplace.Hooks.Interfaces.PaymentGateways;
using Marketplace.Hooks.PaymentGateways.Modules;

namespace HookHost
{
    /// <summary>
    /// The tests call BuildContainer and Call directly, so a hook is resolved the same way from a
    /// test as from the command line.
    /// </summary>
    public static class HookHost
    {
        public static int Main(string[] args)
        {
            // Hook name, method and request file are required. A fourth argument is read only by
            // ParseResponse, and every other call gets an empty reply.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: HookHost <hook name> <PayNow|ConstructRequestUrl|ParseResponse|Authenticate> <request.json> [gateway reply, for ParseResponse]");
                return 2;
            }
            // Disposing the container releases whatever it resolved once the single call's result
            // has been printed.
            using (var container = BuildContainer())
                Console.WriteLine(Call(container, args[0], args[1], File.ReadAllText(args[2]), args.Length > 3 ? args[3] : ""));
            return 0;
        }

        public static IContainer BuildContainer()
        {
            var builder = new ContainerBuilder();
            // A hook is reachable only through the named registrations of these two modules.
            builder.RegisterModule<GatewaysModule>();
            builder.RegisterModule<Marketplace.Hooks.Authentication.Module>();
            return builder.Build();
        }

        public static string Call(IContainer container, string hook, string method, string json, string gatewayReply)
        {
            switch (method)
            {
                // ResolveNamed throws when nothing of this service type is registered under the
                // hook name, so a hook registered only as a third-party gateway fails here.
                case "PayNow": return container.ResolveNamed<IMerchantGateway>(hook).PayNow(json);
                case "ConstructRequestUrl": return container.ResolveNamed<IThirdPartyGateway>(hook).ConstructRequestUrl(json);
                case "ParseResponse": return container.ResolveNamed<IThirdPartyGateway>(hook).ParseResponse(gatewayReply, json);
                case "Authenticate": return container.ResolveNamed<IAuthentication>(hook).Authenticate(json);
                default: throw new ArgumentException("Unknown method: " + method);
            }
        }
    }
}
