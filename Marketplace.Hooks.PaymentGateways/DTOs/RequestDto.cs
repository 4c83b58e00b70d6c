/*
 * Input bundle for a gateway call: billing profile, transaction, gateway settings and logging
 * settings.
 */
namespace Marketplace.Hooks.PaymentGateways.DTOs
{
    public class RequestDto
    {
        public BillingProfileDto UserProfile { get; set; }

        public TransactionDto Transaction { get; set; }

        public GatewayDto Gateway { get; set; }

        public Logging Logging { get; set; }
    }
}
