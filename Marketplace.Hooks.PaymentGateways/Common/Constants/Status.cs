/*
 * String constants naming the two result statuses, Failed and Approved.
 */
namespace Marketplace.Hooks.PaymentGateways.Common.Constants
{
    public static class Status
    {
        public const string Failed = "Failed";

        public const string Approved = "Approved";
    }
}
