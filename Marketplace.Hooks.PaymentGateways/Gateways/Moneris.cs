/*
 * Builds an XML payment request from a JSON request, posts it to the configured gateway URL and
 * turns the XML receipt into a JSON reply. PayNow does all the work in three stages, and each
 * stage runs only if the previous one left error_code ending in "1". Building the XML can end with
 * 73500201, and reading the reply can end with 73500261. Every value taken from the input goes
 * through XmlEscape before it is placed between tags. The caller gets Status, StatusDetail, the
 * raw reply and the receipt's TransID, while error_code is only logged.
 */
using Marketplace.Hooks.Interfaces.PaymentGateways;
using Marketplace.Hooks.PaymentGateways.Common;
using Marketplace.Hooks.PaymentGateways.Common.Constants;
using Marketplace.Hooks.PaymentGateways.DTOs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Marketplace.Hooks.PaymentGateways.Gateways
{
    /// <summary>
    /// A merchant-style gateway: one call builds the request, posts it and reads the reply, with no
    /// redirect, so RedirectionUrl is always null.
    /// </summary>
    public class Moneris : IMerchantGateway
    {

        #region Public Methods

        /// <summary>
        /// Pay Now - Payment through credit cards
        /// payment type - Authorization
        /// Convert from xml structure
        /// </summary>
        /// <param name="jsonInput">json string of gateway configuration and users for authorizing transaction</param>
        /// <returns>return gateway response and tracking id</returns>
        public string PayNow(string jsonInput)
        {
            RequestDto input_request_dto = Newtonsoft.Json.JsonConvert.DeserializeObject<RequestDto>(jsonInput);

            string error_code = "73500260";
            string status_description = "Payment not registered successfully.";
            string gateway_response = string.Empty;
            string sent_status = Status.Failed;
            string response_tracking_id = string.Empty;

            string gateway_request = "<?xml version=\"1.0\"?><request>";
            try
            {
                List<ConfigDto> conf_variables = input_request_dto.Gateway.ConfVariables;
                if (conf_variables != null)
                {
                    // Each configuration pair becomes a top-level element ahead of the transaction
                    // element, for example name "k" and value "v" give <k>v</k>. Pairs with an
                    // empty name or value are skipped. Only the value is escaped, and a null name
                    // or value throws here and lands in the catch.
                    gateway_request = conf_variables.Where(item => !String.IsNullOrEmpty(item.VariableName.ToString()) && !String.IsNullOrEmpty(item.Value.ToString())).Aggregate(gateway_request, (current, item) => current + ("<" + item.VariableName + ">" + XmlEscape(item.Value) + "</" + item.VariableName + ">"));
                }

                if (input_request_dto.Transaction.PaymentTypeName != null)
                {
                    // The payment type picks the wrapping element: AUTH gives preauth, CAPTURE
                    // gives purchase, and AUTHCAPTURE gives completion with the earlier gateway
                    // transaction number. A null type falls back to purchase. Any other value
                    // opens no wrapper, and the matching block at the end closes none.
                    if (input_request_dto.Transaction.PaymentTypeName == "AUTH")
                        gateway_request += "<preauth>";
                    else if (input_request_dto.Transaction.PaymentTypeName == "CAPTURE")
                        gateway_request += "<purchase>";
                    else if (input_request_dto.Transaction.PaymentTypeName == "AUTHCAPTURE")
                    {
                        gateway_request += "<completion>";

                        if (input_request_dto.Transaction.GatewayTransactionId != null)
                            gateway_request = gateway_request + "<txn_number>" + XmlEscape(input_request_dto.Transaction.GatewayTransactionId) + "</txn_number>";
                    }
                }
                else { gateway_request += "<purchase>"; }
                gateway_request += "<crypt_type>1</crypt_type>";

                if (input_request_dto.Transaction.TransactionId != null)
                    gateway_request = gateway_request + "<order_id>" + XmlEscape(input_request_dto.Transaction.TransactionId) + "</order_id>";

                if (input_request_dto.UserProfile.UserName != null)
                    gateway_request = gateway_request + "<cust_id>" + XmlEscape(input_request_dto.UserProfile.UserName) + "</cust_id>";

                // An amount is written only when it is above zero. A completion uses comp_amount
                // instead of amount. The invariant culture always gives a dot as the separator, so
                // 12.50M is written as "12.50" in any locale.
                if (input_request_dto.Transaction.GatewayAmount > 0.00M)
                    if (input_request_dto.Transaction.PaymentTypeName == "AUTHCAPTURE")
                        gateway_request = gateway_request + "<comp_amount>" + input_request_dto.Transaction.GatewayAmount.ToString(CultureInfo.InvariantCulture) + "</comp_amount>";
                    else
                        gateway_request = gateway_request + "<amount>" + input_request_dto.Transaction.GatewayAmount.ToString(CultureInfo.InvariantCulture) + "</amount>";

                if (input_request_dto.UserProfile.CreditCardNo != null)
                    gateway_request = gateway_request + "<pan>" + XmlEscape(input_request_dto.UserProfile.CreditCardNo) + "</pan>";

                // Both expiry parts must be present, and they are passed to Helper.FormatDate with
                // the pattern "YYMM".
                if (input_request_dto.UserProfile.ExpiryMonth != null && input_request_dto.UserProfile.ExpiryYear != null)
                    gateway_request = gateway_request + "<expdate>" + XmlEscape(Helper.FormatDate("YYMM", input_request_dto.UserProfile.ExpiryMonth.ToString(), input_request_dto.UserProfile.ExpiryYear.ToString())) + "</expdate>";

                // The cust_info block is always opened and closed, even if every customer field
                // below it is null.
                gateway_request += "<cust_info>";
                if (input_request_dto.UserProfile.FirstName != null)
                    gateway_request = gateway_request + "<first_name>" + XmlEscape(input_request_dto.UserProfile.FirstName) + "</first_name>";

                if (input_request_dto.UserProfile.LastName != null)
                    gateway_request = gateway_request + "<last_name>" + XmlEscape(input_request_dto.UserProfile.LastName) + "</last_name>";

                if (input_request_dto.UserProfile.AddressLine1 != null)
                    gateway_request = gateway_request + "<address>" + XmlEscape(input_request_dto.UserProfile.AddressLine1) + "</address>";

                if (input_request_dto.UserProfile.City != null)
                    gateway_request = gateway_request + "<city>" + XmlEscape(input_request_dto.UserProfile.City) + "</city>";

                if (input_request_dto.UserProfile.State != null)
                    gateway_request = gateway_request + "<province>" + XmlEscape(input_request_dto.UserProfile.State) + "</province>";

                if (input_request_dto.UserProfile.Country != null)
                    gateway_request = gateway_request + "<country>" + XmlEscape(input_request_dto.UserProfile.Country) + "</country>";

                if (input_request_dto.UserProfile.ZipCode != null)
                    gateway_request = gateway_request + "<postal_code>" + XmlEscape(input_request_dto.UserProfile.ZipCode) + "</postal_code>";

                if (input_request_dto.UserProfile.PhoneNo != null)
                    gateway_request = gateway_request + "<phone_number>" + XmlEscape(input_request_dto.UserProfile.PhoneNo) + "</phone_number>";

                if (input_request_dto.UserProfile.FaxNo != null)
                    gateway_request = gateway_request + "<fax>" + XmlEscape(input_request_dto.UserProfile.FaxNo) + "</fax>";

                if (input_request_dto.UserProfile.EmailAddress != null)
                    gateway_request = gateway_request + "<email>" + XmlEscape(input_request_dto.UserProfile.EmailAddress) + "</email>";

                string customFields = string.Empty;

                if (input_request_dto.Gateway.CustomFields != null)
                {
                    foreach (CustomVariableDto filteredVariable in input_request_dto.Gateway.CustomFields)
                    {
                        // A comma-separated value is added to the custom fields once per
                        // comma-separated piece, each element holding its piece. For example,
                        // "a,b" yields two elements, one with "a" and one with "b".
                        if (filteredVariable.Value.Contains(","))
                        {
                            // Split keeps empty pieces, so "a,,b" also writes an empty element
                            // between the two values. A null Value throws on Contains and ends in
                            // the build catch.
                            var values = filteredVariable.Value.Split(',');

                            customFields = values.Aggregate(customFields, (current, itr) => current + ("<" + filteredVariable.FieldName + ">" + XmlEscape(itr) + "</" + filteredVariable.FieldName + ">"));
                        }
                        else
                        {
                            customFields = customFields + ("<" + filteredVariable.FieldName + ">" + XmlEscape(filteredVariable.Value) + "</" + filteredVariable.FieldName + ">");
                        }
                    }
                }

                if (!string.IsNullOrEmpty(customFields))
                    gateway_request += customFields;
                gateway_request += "</cust_info>";

                if (input_request_dto.Transaction.PaymentTypeName != null)
                {
                    if (input_request_dto.Transaction.PaymentTypeName == "AUTH")
                        gateway_request += "</preauth>";
                    else if (input_request_dto.Transaction.PaymentTypeName == "CAPTURE")
                        gateway_request += "</purchase>";
                    else if (input_request_dto.Transaction.PaymentTypeName == "AUTHCAPTURE")
                        gateway_request += "</completion>";
                }
                else { gateway_request += "</purchase>"; }

                gateway_request += "</request>";

                // This code ends in "1", and that ending is the only thing that lets the send
                // stage at the next check run.
                error_code = "73500201";

            }
            catch (Exception e)
            {
                // A build failure leaves a code ending in "0". The partial request is still
                // logged, but nothing is sent and the status stays Failed.
                error_code = "-73500200";
                status_description = "An unknown exception has occurred while sending post request. Exception: " + e.Message;
            }

            // The request is logged after building whether or not building succeeded, passed first
            // through Helper.RemoveSensitiveDataFromLogStr with the user profile.
            Logger.Log(input_request_dto.Logging, "Request: " + Helper.RemoveSensitiveDataFromLogStr(gateway_request, input_request_dto.UserProfile));

            if (error_code.EndsWith("1"))
            {
                StreamWriter requestWriter = null;
                try
                {
                    if (!string.IsNullOrEmpty(input_request_dto.Gateway.GatewayUrl))
                    {
                        // ServicePointManager is static, so this protocol setting applies to every
                        // later request in the process, not just this one.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(input_request_dto.Gateway.GatewayUrl);
                        webRequest.ContentType = "application/xml";
                        webRequest.Method = "POST";
                        // The length is counted in UTF-8 bytes because StreamWriter writes UTF-8
                        // by default. Using the string length would give the wrong count for any
                        // non-ASCII character in names or addresses.
                        webRequest.ContentLength = Encoding.UTF8.GetByteCount(gateway_request);
                        try
                        {
                            requestWriter = new StreamWriter(webRequest.GetRequestStream());
                            requestWriter.Write(gateway_request);
                        }
                        catch (Exception e)
                        {
                            error_code = "-73500100";
                            status_description = "An unknown exception has occurred while sending post request. Exception: " + e.Message;
                            // The rethrow sends control to the outer catch, which replaces this
                            // code and description with its own. The finally block still closes
                            // the writer first.
                            throw;
                        }
                        finally
                        {
                            // Closing the writer also closes the request stream, and the body must
                            // be finished before GetResponse is called.
                            requestWriter?.Close();
                        }
                        // GetResponse throws a WebException for an error HTTP status, so such
                        // replies go to the outer catch and are never parsed.
                        HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
                        using (StreamReader responseReader = new StreamReader(webResponse.GetResponseStream()))
                        {
                            gateway_response = responseReader.ReadToEnd();
                            responseReader.Close();
                            // Setting a code that ends in "1" is what allows the receipt parsing
                            // further down to run.
                            error_code = "73500261";
                            status_description = "Response Parse successfully.";
                        }
                    }
                    else
                    {
                        error_code = "-73500200";
                        status_description = "GatewayUrl is not specified.";
                    }
                }
                catch (Exception e)
                {
                    error_code = "-73500200";
                    // The response text is set to the code, so it is not empty. Parsing is still
                    // skipped because this code ends in "0".
                    gateway_response = "-73500200";
                    status_description = "An unknown exception has occurred while sending post request. Exception: " + e.Message;
                }

                Logger.Log(input_request_dto.Logging, "ErrorCode: " + error_code);
                Logger.Log(input_request_dto.Logging, "Response: " + gateway_response);

                if (!string.IsNullOrEmpty(gateway_response))
                {
                    if (error_code.EndsWith("1"))
                    {
                        try
                        {
                            XDocument responseDoc = XDocument.Parse(gateway_response);
                            // A reply with no response element makes the first call return null,
                            // and the second call then throws into the parse catch below.
                            XElement receiptElement = responseDoc.XPathSelectElement("//response").XPathSelectElement("//receipt");
                            if (receiptElement != null)
                            {
                                // Approved only when AuthCode parses as an integer greater than zero;
                                // a missing, empty or non-numeric AuthCode gives Failed. The "//"
                                // paths search the whole document, not just the receipt element.
                                int authCode;
                                sent_status = int.TryParse(receiptElement.XPathSelectElement("//AuthCode")?.Value, out authCode) && authCode > 0 ? Status.Approved : Status.Failed;
                                status_description = receiptElement.XPathSelectElement("//Message").Value;
                                response_tracking_id = receiptElement.XPathSelectElement("//TransID").Value;
                            }
                        }
                        catch (Exception e)
                        {
                            // A parse failure changes only the description. sent_status keeps
                            // whatever value it had when the exception occurred.
                            status_description = "An unknown exception has occurred while parsing the response. Exception: " + e.Message;
                        }
                    }
                }
            }

            // These log lines run on every path, including when nothing was sent because the build
            // failed or the URL was empty.
            Logger.Log(input_request_dto.Logging, "ErrorCode: " + error_code);
            Logger.Log(input_request_dto.Logging, "Response: " + gateway_response);

            // Status comes from sent_status, which is Failed unless a receipt carried a positive
            // AuthCode. The numeric error_code does not go into the reply.
            ResponseDto response = new ResponseDto
            {
                GatewayResponse = gateway_response,
                Status = sent_status,
                StatusDetail = status_description,
                GatewayTransactionId = response_tracking_id,
                RedirectionUrl = null
            };
            string hook_response = Newtonsoft.Json.JsonConvert.SerializeObject(response);

            Logger.Log(input_request_dto.Logging, "Hook Response: " + hook_response);

            return hook_response;
        }

        #endregion

        /// <summary>
        /// Convert.ToString turns null into an empty string, so Escape always gets a string. It
        /// replaces &lt;, &gt;, &amp;, quote and apostrophe with entities, for example "A&amp;B"
        /// becomes "A&amp;amp;B".
        /// </summary>
        private static string XmlEscape(object value)
        {
            return SecurityElement.Escape(Convert.ToString(value));
        }
    }
}
