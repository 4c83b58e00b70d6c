/*
 * Sends a card payment, or completes an earlier pre-authorization, through Bambora's JSON payments
 * API and returns the outcome as a serialized ResponseDto. PayNow builds a JSON body by hand and
 * picks the target URL. It posts the body with a passcode Authorization header and reads the JSON
 * reply. An error code ending in 1 lets each stage run, so a failed build skips the POST and a
 * failed POST skips parsing.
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

namespace Marketplace.Hooks.PaymentGateways.Gateways
{
    public class Bambora : IMerchantGateway
    {
        /// <summary>
        /// Default endpoint, used when the request's gateway settings carry no URL; completions are
        /// appended to it as a path.
        /// </summary>
        const string GatewayUrl = "https://api.na.bambora.com/v1/payments";

        public string PayNow(string jsonInput)
        {
            RequestDto requestDto = JsonConvert.DeserializeObject<RequestDto>(jsonInput);
            string errorCode = "73500260";
            string statusDetail = "Payment not registered successfully.";
            string gatewayTransactionId = string.Empty;
            string status = Status.Failed;
            string response = "";
            // The body is assembled as text; string values go through JsonConvert.ToString, which
            // adds the quotes and escapes the content.
            string payload = "{ ";
            string passCode = "";

            try
            {
                // AUTHCAPTURE completes a prior authorization: the URL becomes
                // base/{GatewayTransactionId}/completions, for example
                // .../v1/payments/10000001/completions, and the body is only {"mode":"raw"}. The
                // rewritten URL is stored back in the request, where the POST below reads it.
                if (requestDto.Transaction.PaymentTypeName != null && requestDto.Transaction.PaymentTypeName == "AUTHCAPTURE")
                {
                    //Complete Transaction
                    string url = string.IsNullOrWhiteSpace(requestDto.Gateway.GatewayUrl) ? GatewayUrl : requestDto.Gateway.GatewayUrl;
                    requestDto.Gateway.GatewayUrl = url + "/" + requestDto.Transaction.GatewayTransactionId + "/completions";
                    payload += "\"mode\":\"raw\"";
                    payload += "}";
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(requestDto.Gateway.GatewayUrl) && !string.IsNullOrEmpty(GatewayUrl))
                        requestDto.Gateway.GatewayUrl = GatewayUrl;

                    // The amount is a JSON number with exactly two decimals in invariant culture,
                    // so 12.5 is sent as 12.50.
                    payload += "\"amount\":" + string.Format(CultureInfo.InvariantCulture, "{0:0.00}", requestDto.Transaction.GatewayAmount) + ",";
                    payload += "\"payment_method\":\"card\",";
                    payload += "\"card\":{";
                    // The card name is sent only when both first and last name exist, joined by a
                    // single space.
                    if (requestDto.UserProfile.FirstName != null && requestDto.UserProfile.LastName != null)
                        payload = payload + "\"name\":" + JsonConvert.ToString(requestDto.UserProfile.FirstName + " " + requestDto.UserProfile.LastName) + ",";
                    if (requestDto.UserProfile.CreditCardNo != null)
                        payload = payload + "\"number\":" + JsonConvert.ToString(requestDto.UserProfile.CreditCardNo.ToString()) + ",";
                    if (requestDto.UserProfile.ExpiryMonth != null)
                    {
                        // The month is padded to two digits, so 3 becomes "03"; a non-numeric
                        // value throws here and fails construction.
                        var expiryMonth = Convert.ToInt32(requestDto.UserProfile.ExpiryMonth);
                        payload = payload + "\"expiry_month\":\"" + string.Format("{0:00}", expiryMonth) + "\",";
                    }

                    if (requestDto.UserProfile.ExpiryYear != null)
                    {
                        var expirystr = requestDto.UserProfile.ExpiryYear.ToString();
                        // Keeps everything after the first two characters, so "2027" becomes "27";
                        // a value shorter than two characters throws and fails construction.
                        var expiryYear = expirystr.Substring(2);
                        payload = payload + "\"expiry_year\":" + JsonConvert.ToString(expiryYear) + ",";
                    }
                    if (requestDto.UserProfile.Cvv2 != null)
                        payload = payload + "\"cvd\":" + JsonConvert.ToString(requestDto.UserProfile.Cvv2.ToString()) + ",";

                    // AUTH adds complete:false so the card is only pre-authorized and can later be
                    // completed through the AUTHCAPTURE branch; other types send no complete flag.
                    if (requestDto.Transaction.PaymentTypeName != null && requestDto.Transaction.PaymentTypeName == "AUTH")
                    {
                        payload += "\"complete\":false";
                    }
                    payload += "}}";
                }

                if (requestDto.Gateway.ConfVariables != null)
                {
                    // Only a variable named exactly passcode is used, and a later match replaces
                    // an earlier one.
                    foreach (ConfigDto item in requestDto.Gateway.ConfVariables)
                        if (!string.IsNullOrEmpty(item.VariableName.ToString()) && item.VariableName.ToString() == "passcode" && !string.IsNullOrEmpty(item.Value.ToString()))
                            passCode = item.Value.ToString();
                }

                errorCode = "73500261";
                statusDetail = "Request Construct successfully.";
            }
            catch (Exception ex)
            {
                errorCode = "-73500200";
                statusDetail = "An unknown exception has occurred while sending post request. Exception: " + ex.Message;
            }

            Logger.Log(requestDto.Logging, "Request: " + Helper.RemoveSensitiveDataFromLogStr(payload, requestDto.UserProfile));

            if (errorCode.EndsWith("1"))
            {
                try
                {
                    if (!string.IsNullOrEmpty(requestDto.Gateway.GatewayUrl))
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(requestDto.Gateway.GatewayUrl);
                        // The passcode value is sent unchanged after the Passcode scheme word.
                        httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Passcode " + passCode;
                        httpWebRequest.ContentType = "application/json";
                        httpWebRequest.Method = "POST";
                        httpWebRequest.ContentLength = Encoding.UTF8.GetByteCount(payload);

                        StreamWriter stmW = null;
                        try
                        {
                            stmW = new StreamWriter(httpWebRequest.GetRequestStream());
                            stmW.Write(payload);
                        }
                        catch (Exception)
                        {
                            // Rethrowing sends control to the outer catch, which replaces this
                            // code with -73500200.
                            errorCode = "-73500100";
                            throw;
                        }
                        finally { stmW?.Close(); }

                        // A non-success HTTP status throws a WebException here instead of
                        // returning a response.
                        HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                        using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            response = streamReader.ReadToEnd();
                            streamReader.Close();
                            errorCode = "73500261";
                            statusDetail = "Response Parse successfully.";
                        }
                    }
                }
                catch (Exception ex)
                {
                    errorCode = "-73500200";
                    response = "-73500200";
                    statusDetail = "An unknown exception has occurred while sending post request. Exception: " + ex.Message;
                    // A decline or an error comes with an error status and the gateway's JSON body.
                    var errorResponse = (ex as WebException)?.Response;
                    // The gateway's body then replaces the failure code as GatewayResponse, but
                    // the error code stays a failure, so the body is not parsed for approval.
                    if (errorResponse != null)
                        using (StreamReader streamReader = new StreamReader(errorResponse.GetResponseStream()))
                            response = streamReader.ReadToEnd();
                }

                Logger.Log(requestDto.Logging, "ErrorCode: " + errorCode);
                Logger.Log(requestDto.Logging, "Response: " + response);

                if (errorCode.EndsWith("1"))
                {
                    // Takes message as the status text, counts approved equal to "1" as approval,
                    // and then takes id as the gateway transaction ID.
                    dynamic responseObj = JsonConvert.DeserializeObject(response);
                    statusDetail = responseObj.message.ToString();
                    if (responseObj.approved.ToString() == "1")
                    {
                        gatewayTransactionId = responseObj.id;
                        status = Status.Approved;
                        errorCode = "73500261";
                    }
                }
            }

            // The status stays Failed unless the approval check above passed.
            ResponseDto responseDto = new ResponseDto { GatewayResponse = response, Status = status, StatusDetail = statusDetail, GatewayTransactionId = gatewayTransactionId, RedirectionUrl = null };
            string serializedResponseDto = JsonConvert.SerializeObject(responseDto);
            Logger.Log(requestDto.Logging, "Hook Response: " + serializedResponseDto);
            return serializedResponseDto;
        }
    }
}
