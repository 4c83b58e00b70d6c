/*
 * Groups the payer's identity, card, expiry, billing address, contact numbers and IP into one
 * object that a payment hook reads when it builds its gateway request.
 */
namespace Marketplace.Hooks.PaymentGateways.DTOs
{
    /// <summary>
    /// The paying user's account, card and billing address, all kept as strings.
    /// </summary>
    public class BillingProfileDto
    {
        public string UserName { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string EmailAddress { get; set; }

        /// <summary>
        /// Helper.RemoveSensitiveDataFromLogStr replaces this value and Cvv2 with asterisks
        /// wherever either stands between an equals sign and an ampersand in a logged string.
        /// </summary>
        public string CreditCardNo { get; set; }

        public string ExpiryMonth { get; set; }

        public string ExpiryYear { get; set; }

        public string Cvv2 { get; set; }

        public string AddressLine1 { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string Country { get; set; }

        public string ZipCode { get; set; }

        public string PhoneNo { get; set; }

        public string FaxNo { get; set; }

        public string UserIpAddress { get; set; }
    }
}
