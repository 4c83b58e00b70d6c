/*
 * Registers the payment gateway classes with Autofac, each keyed by a display name, so a caller
 * resolves a gateway by that string: four as IMerchantGateway and three as IThirdPartyGateway.
 * Keys are compared as exact strings, so "PSiGate" has to be requested with that exact casing.
 */
using Autofac;
using Marketplace.Hooks.Interfaces.PaymentGateways;
using Marketplace.Hooks.PaymentGateways.Gateways;
using System.Reflection;

namespace Marketplace.Hooks.PaymentGateways.Modules
{
    [Obfuscation(Exclude = true)]
    public class GatewaysModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<AuthdotNet>().Named<IMerchantGateway>("Authorize.Net");
            builder.RegisterType<Bambora>().Named<IMerchantGateway>("Bambora");
            builder.RegisterType<Moneris>().Named<IMerchantGateway>("Moneris");
            builder.RegisterType<PsiGate>().Named<IMerchantGateway>("PSiGate");
            builder.RegisterType<PayPal>().Named<IThirdPartyGateway>("PayPal");
            builder.RegisterType<Skrill>().Named<IThirdPartyGateway>("Skrill");
            builder.RegisterType<PayTR>().Named<IThirdPartyGateway>("PayTR");
        }
    }
}
