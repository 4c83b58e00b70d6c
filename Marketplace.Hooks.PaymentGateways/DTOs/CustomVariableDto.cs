/*
 * Simple holder pairing a field name with its string value.
 */
namespace Marketplace.Hooks.PaymentGateways.DTOs
{
    public class CustomVariableDto
    {
        public string FieldName { get; set; }

        public string Value { get; set; }
    }
}
