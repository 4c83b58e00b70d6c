/*
 * Name and value pair for one configuration variable, both held as strings.
 */
namespace Marketplace.Hooks.PaymentGateways.DTOs
{
    public class ConfigDto
    {
        public string VariableName { get; set; }
        public string Value { get; set; }

    }
}
