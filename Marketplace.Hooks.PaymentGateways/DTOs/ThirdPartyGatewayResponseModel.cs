/*
 * Third-party gateway reply: whether to wait for a notification, plus transaction and sign-up
 * identifiers.
 */
namespace Marketplace.Hooks.PaymentGateways.DTOs
{
    public class ThirdPartyGatewayResponseModel
    {
        public bool WaitForNotification { get; set; }
        public string TransactionId { get; set; }
        public string SignUpUUId { get; set; }
    }
}
