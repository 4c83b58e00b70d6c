/*
 * Turns a JSON payment request into an XML Order document, posts it to a card gateway and returns
 * the outcome as a JSON ResponseDto. PayNow first fills in a default endpoint and builds the XML
 * from the transaction, the card holder's profile and the gateway configuration variables. It then
 * logs a scrubbed copy and sends it only if the build step succeeded. Finally it reads Approved,
 * ErrMsg and OrderID from the reply. Progress is tracked in errorCode, where a code ending in "1"
 * means the next stage may run.
 */
using Marketplace.Hooks.Interfaces.PaymentGateways;
using Marketplace.Hooks.PaymentGateways.Common;
using Marketplace.Hooks.PaymentGateways.Common.Constants;
using Marketplace.Hooks.PaymentGateways.DTOs;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Marketplace.Hooks.PaymentGateways.Gateways
{
    /// <summary>
    /// Gateway implementation selected through IMerchantGateway; it keeps no state between calls,
    /// so each PayNow call stands alone.
    /// </summary>
    class PsiGate : IMerchantGateway
    {
        /// <summary>
        /// Used only when the request carries a blank gateway URL.
        /// </summary>
        private const string GatewayUrl = "https://staging.psigate.com:7989/Messenger/XMLMessenger";

        public string PayNow(string jsonInput)
        {
            RequestDto request = JsonConvert.DeserializeObject<RequestDto>(jsonInput);
            string errorCode = "73500260";
            string errorDescription = "Payment not registered successfully.";
            string responseXml = "";
            // These defaults are what the caller gets if a stage fails or is skipped, for example
            // a Failed status with "Payment not registered successfully." when no URL is
            // available.
            string processorStatus = Status.Failed;
            string orderId = string.Empty;
            string orderXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Order>";

            try
            {
                // The request's own URL wins; the constant fills in only when that value is null,
                // empty or whitespace.
                if (string.IsNullOrWhiteSpace(request.Gateway.GatewayUrl) && !string.IsNullOrEmpty(GatewayUrl))
                    request.Gateway.GatewayUrl = GatewayUrl;

                // The amount is formatted with the invariant culture, so 12.5 is written as "12.5"
                // and never as "12,5" on servers with other regional settings.
                orderXml += "<Subtotal>" + HttpUtility.HtmlEncode(request.Transaction.GatewayAmount.ToString(CultureInfo.InvariantCulture)) + "</Subtotal>";
                orderXml += "<PaymentType>CC</PaymentType>";

                // A null payment type sends CardAction 0, the same as CAPTURE. A non-null value
                // other than AUTH, CAPTURE or AUTHCAPTURE adds no CardAction element at all.
                if (request.Transaction.PaymentTypeName != null)
                {
                    if (request.Transaction.PaymentTypeName == "AUTH")
                        orderXml += "<CardAction>1</CardAction>";
                    else if (request.Transaction.PaymentTypeName == "CAPTURE")
                        orderXml += "<CardAction>0</CardAction>";
                    else if (request.Transaction.PaymentTypeName == "AUTHCAPTURE")
                    {
                        orderXml += "<CardAction>2</CardAction>";

                        // An existing gateway transaction id is sent as OrderID only for
                        // AUTHCAPTURE.
                        if (request.Transaction.GatewayTransactionId != null)
                            orderXml += "<OrderID>" + HttpUtility.HtmlEncode(request.Transaction.GatewayTransactionId) + "</OrderID>";
                    }
                }
                else
                {
                    orderXml += "<CardAction>0</CardAction>";
                }

                // Every profile field is optional and its element is simply left out when null.
                // Each value is HTML-encoded so characters such as & or < cannot break the
                // hand-built XML.
                if (request.UserProfile.CreditCardNo != null)
                    orderXml += "<CardNumber>" + HttpUtility.HtmlEncode(request.UserProfile.CreditCardNo) + "</CardNumber>";

                if (request.UserProfile.ExpiryMonth != null)
                    orderXml += "<CardExpMonth>" + HttpUtility.HtmlEncode(request.UserProfile.ExpiryMonth) + "</CardExpMonth>";

                if (request.UserProfile.ExpiryYear != null)
                    orderXml += "<CardExpYear>" + HttpUtility.HtmlEncode(Helper.FormatDate("YY", request.UserProfile.ExpiryYear.ToString())) + "</CardExpYear>";

                if (request.UserProfile.Cvv2 != null)
                    orderXml += "<CardIDNumber>" + HttpUtility.HtmlEncode(request.UserProfile.Cvv2.ToString()) + "</CardIDNumber>";

                // Both names must be present; the same full name fills the billing (B) and
                // shipping (S) elements, as do the address, province, country and postal code
                // below.
                if (request.UserProfile.FirstName != null && request.UserProfile.LastName != null)
                {
                    orderXml += "<Bname>" + HttpUtility.HtmlEncode(request.UserProfile.FirstName.ToString()) + " " + HttpUtility.HtmlEncode(request.UserProfile.LastName.ToString()) + "</Bname>";
                    orderXml += "<Sname>" + HttpUtility.HtmlEncode(request.UserProfile.FirstName.ToString()) + " " + HttpUtility.HtmlEncode(request.UserProfile.LastName.ToString()) + "</Sname>";
                }

                if (request.UserProfile.AddressLine1 != null)
                {
                    orderXml += "<Baddress1>" + HttpUtility.HtmlEncode(request.UserProfile.AddressLine1.ToString()) + "</Baddress1>";
                    orderXml += "<Saddress1>" + HttpUtility.HtmlEncode(request.UserProfile.AddressLine1.ToString()) + "</Saddress1>";
                }

                if (request.UserProfile.State != null)
                {
                    orderXml += "<Bprovince>" + HttpUtility.HtmlEncode(request.UserProfile.State.ToString()) + "</Bprovince>";
                    orderXml += "<Sprovince>" + HttpUtility.HtmlEncode(request.UserProfile.State.ToString()) + "</Sprovince>";
                }

                if (request.UserProfile.Country != null)
                {
                    orderXml += "<Bcountry>" + HttpUtility.HtmlEncode(request.UserProfile.Country.ToString()) + "</Bcountry>";
                    orderXml += "<Scountry>" + HttpUtility.HtmlEncode(request.UserProfile.Country.ToString()) + "</Scountry>";
                }

                if (request.UserProfile.ZipCode != null)
                {
                    orderXml += "<Bpostalcode>" + HttpUtility.HtmlEncode(request.UserProfile.ZipCode.ToString()) + "</Bpostalcode>";
                    orderXml += "<Spostalcode>" + HttpUtility.HtmlEncode(request.UserProfile.ZipCode.ToString()) + "</Spostalcode>";
                }

                if (request.UserProfile.PhoneNo != null)
                    orderXml += "<Phone>" + HttpUtility.HtmlEncode(request.UserProfile.PhoneNo.ToString()) + "</Phone>";

                if (request.UserProfile.EmailAddress != null)
                    orderXml += "<Email>" + HttpUtility.HtmlEncode(request.UserProfile.EmailAddress.ToString()) + "</Email>";

                // Only entries named Passphrase or StoreID are copied, matched exactly and
                // case-sensitively. If either name appears twice, its element is written twice.
                dynamic confVariables = request.Gateway.ConfVariables;
                if (confVariables != null)
                {
                    foreach (var item in confVariables)
                    {
                        if (item.VariableName != null && item.VariableName == "Passphrase")
                            orderXml += "<Passphrase>" + HttpUtility.HtmlEncode(item.Value.ToString()) + "</Passphrase>";
                        if (item.VariableName != null && item.VariableName == "StoreID")
                            orderXml += "<StoreID>" + HttpUtility.HtmlEncode(item.Value.ToString()) + "</StoreID>";
                    }
                }

                orderXml += "</Order>";

                // A code ending in "1" marks the XML as complete and lets the send stage at the
                // check below run.
                errorCode = "73500201";
            }
            catch (Exception ex)
            {
                // Any exception while building leaves the code ending in "0", so nothing is sent.
                // The partial XML is still logged below.
                errorCode = "-73500200";
                errorDescription = "An unknown exception has occurred while sending post request. Exception: " + ex.Message;
            }

            // The XML is logged only after Helper.RemoveSensitiveDataFromLogStr has processed it
            // against the profile.
            Logger.Log(request.Logging, "Request: " + Helper.RemoveSensitiveDataFromLogStr(orderXml, request.UserProfile));
            // For example, "73500201" passes this check and "-73500200" does not.
            if (errorCode.EndsWith("1"))
            {
                try
                {
                    // An empty URL skips the request without an error. The code stays "73500201",
                    // responseXml stays empty, the parse step is skipped and the defaults are
                    // returned.
                    if (!string.IsNullOrEmpty(request.Gateway.GatewayUrl))
                    {
                        // ServicePointManager is static, so this protocol choice applies to the
                        // whole process and not only to this request.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(request.Gateway.GatewayUrl);
                        req.ContentType = "application/x-www-form-urlencoded";
                        req.Method = "POST";
                        req.ContentLength = Encoding.UTF8.GetByteCount(orderXml);
                        StreamWriter stOut = null;
                        try
                        {
                            stOut = new StreamWriter(req.GetRequestStream());
                            stOut.Write(orderXml);
                        }
                        catch (Exception)
                        {
                            // The rethrow reaches the outer catch, which replaces this code with
                            // "-73500200".
                            errorCode = "-73500100";
                            throw;
                        }
                        finally
                        {
                            if (stOut != null)
                                stOut.Close();
                        }

                        HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            responseXml = reader.ReadToEnd();
                            reader.Close();
                            // "73500261" also ends in "1", which is what allows the parse step
                            // below to run.
                            errorCode = "73500261";
                            errorDescription = "Response Parse successfully.";
                        }
                    }
                }
                catch (Exception ex)
                {
                    errorCode = "-73500200";
                    // Storing the code as the response body makes GatewayResponse carry it to the
                    // caller. The new code ends in "0", so parsing is skipped.
                    responseXml = "-73500200";
                    errorDescription = "An unknown exception has occurred while sending post request. Exception: " + ex.Message;
                }

                if (!string.IsNullOrEmpty(responseXml) && errorCode.EndsWith("1"))
                {
                    XDocument xml = XDocument.Parse(responseXml);
                    // The reply is read only if it contains a Result element.
                    XElement transactionElement = xml.XPathSelectElement("//Result");
                    if (transactionElement != null)
                    {
                        // Each "//" path searches the whole document, not just Result. The
                        // Approved text replaces the Failed default as the status, and ErrMsg
                        // replaces the earlier description.
                        errorDescription = transactionElement.XPathSelectElement("//ErrMsg").Value;
                        processorStatus = transactionElement.XPathSelectElement("//Approved").Value;
                        orderId = transactionElement.XPathSelectElement("//OrderID").Value;
                    }
                } 
            }
            Logger.Log(request.Logging, "ErrorCode: " + errorCode);
            Logger.Log(request.Logging, "Response: " + responseXml);
            // The raw reply, or the error code or an empty string, is returned alongside the
            // parsed fields. No redirect is used by this gateway.
            ResponseDto objresponse = new ResponseDto()
            {
                GatewayResponse = responseXml,
                Status = processorStatus,
                StatusDetail = errorDescription,
                GatewayTransactionId = orderId,
                RedirectionUrl = null
            };

            // The same JSON that is logged is returned to the caller.
            string jsonResponse = JsonConvert.SerializeObject(objresponse);
            Logger.Log(request.Logging, "Hook Response: " + jsonResponse);

            return jsonResponse;
        }
    }
}
