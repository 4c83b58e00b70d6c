// Stands in for the marketplace host's interface of the same name; the host hands in the real one.
namespace Marketplace.Hooks.Interfaces.PaymentGateways
{
    public interface IMerchantGateway
    {
        string PayNow(string jsonInput);
    }
}
