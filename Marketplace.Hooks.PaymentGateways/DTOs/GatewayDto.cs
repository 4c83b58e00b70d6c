using System.Collections.Generic;

namespace Marketplace.Hooks.PaymentGateways.DTOs
{
    /// <summary>
    /// One gateway's settings: where to post, where to return, its configuration and custom fields.
    /// </summary>
    public class GatewayDto
    {
        public string Name { get; set; }

        public string GatewayUrl { get; set; }

        public string ReturnUrl { get; set; }

        /// <summary>
        /// Shop flag that PayTR appends to the order number.
        /// </summary>
        public string Flag { get; set; }

        public List<ConfigDto> ConfVariables { get; set; }

        public List<CustomVariableDto> CustomFields { get; set; }
    }
}
