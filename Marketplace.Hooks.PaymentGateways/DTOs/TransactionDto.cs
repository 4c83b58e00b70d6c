/*
 * One payment: its own and the gateway's transaction ids, amount to pay, gateway amount as
 * decimals, currency code and payment type name.
 */
namespace Marketplace.Hooks.PaymentGateways.DTOs
{
    public class TransactionDto
    {
        public string TransactionId { get; set; }

        public decimal AmountToPay { get; set; }

        public decimal GatewayAmount { get; set; }

        public string CurrencyCode { get; set; }

        public string PaymentTypeName { get; set; }

        public string GatewayTransactionId { get; set; }
    }
}
