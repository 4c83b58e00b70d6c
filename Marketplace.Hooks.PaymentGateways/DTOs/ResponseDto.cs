/*
 * Result of a gateway call: status, detail text, raw gateway reply, redirection URL and gateway
 * transaction id.
 */
namespace Marketplace.Hooks.PaymentGateways.DTOs
{
   public class ResponseDto
   {
       public string Status { get; set; }

       public string StatusDetail { get; set; }

       public string GatewayResponse { get; set; }

       public string RedirectionUrl { get; set; }

       public string GatewayTransactionId { get; set; }        
   }
}
