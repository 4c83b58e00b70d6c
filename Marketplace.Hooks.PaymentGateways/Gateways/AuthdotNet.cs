/*
 * Sends a card payment to the Authorize.Net gateway as a URL-encoded form POST and returns the
 * outcome as JSON. PayNow deserializes a RequestDto and builds key=value pairs from the user
 * profile, the transaction, the gateway's configuration variables and its custom fields, in that
 * order. It then posts them and reads the comma-delimited reply. An error code ending in 1 marks a
 * stage as successful and lets the next one run, so a build failure skips the network call and a
 * send failure skips parsing. The result is a serialized ResponseDto whose status stays Failed
 * unless the reply reports approval.
 */
using Marketplace.Hooks.Interfaces.PaymentGateways;
using Marketplace.Hooks.PaymentGateways.Common;
using Marketplace.Hooks.PaymentGateways.Common.Constants;
using Marketplace.Hooks.PaymentGateways.DTOs;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Marketplace.Hooks.PaymentGateways.Gateways
{
    /// <summary>
    /// Holds no instance state, only constant form keys that PayNow writes into the request body.
    /// </summary>
    public class AuthdotNet : IMerchantGateway
    {
        const string GatewayUrl = "https://secure.authorize.net/gateway/transact.dll";
        const string CustomerId = "x_cust_id";
        const string FirstName = "x_first_name";
        const string LastName = "x_last_name";
        const string CreditCardNo = "x_card_num";
        /// <summary>
        /// An empty key turns its field off, because every append below first checks
        /// string.IsNullOrEmpty on the key; the same holds for the other empty keys in this list.
        /// </summary>
        const string CreditCardType = ""; //Not in authorized
        /// <summary>
        /// Passed to Helper.FormatDate together with the month and year to produce the x_exp_date
        /// value.
        /// </summary>
        const string ExpDateFormat = "MMYYYY";
        const string ExpDate = "x_exp_date";
        const string CVV2 = "x_CVV2";
        const string BillingAddress = "x_address";
        const string BillingCity = "x_City";
        const string BillingState = "x_State";
        const string BillingCountry = "x_Country";
        const string ZipCode = "x_zip";
        const string BillingPhone = "x_phone";
        const string BillingFax = "x_Fax";
        const string BillingEmail = "x_email";
        /// <summary>
        /// Parsed with int.Parse on each call; a value above zero makes the amount rounded to that
        /// many decimal places.
        /// </summary>
        const string DecimalPosition = "2";
        const string Amount = "x_amount";
        const string TransactionId = ""; //Not in authorized
        const string ItemName = ""; //Not in authorized
        const string ExpiryMonth = ""; //Not in authorized
        const string ExpiryYear = ""; //Not in authorized
        const bool IsHtml = false;
        const string GatewayName = "Authorize.Net";
        const string ItemNumber = "x_invoice_num";
        const string CurrencyCode = "x_currency";
        const string PaymentTypeName = "x_type";
        const string AuthTransactionId = "x_trans_id"; //For Sale Capture is required

        public string PayNow(string jsonInput)
        {
            // Deserialization sits outside the try blocks, so malformed JSON throws out of PayNow
            // instead of producing a Failed response.
            RequestDto requestDto = JsonConvert.DeserializeObject<RequestDto>(jsonInput);
            // Codes ending in 1 mean the last stage succeeded; this starting code ends in 0, so
            // nothing is sent unless construction reaches its end.
            string errorCode = "73500260";
            string statusDetail = "Payment not registered successfully.";
            string request = string.Empty;
            string status = Status.Failed;
            string gatewayTransactionId = string.Empty;
            string response = string.Empty;

            try
            {
                // Each field is appended only when its key is non-empty and its value non-null;
                // the customer ID comes first and is the only pair written without a leading
                // ampersand.
                if (!string.IsNullOrEmpty(CustomerId) && requestDto.UserProfile.UserName != null)
                    request = request + CustomerId + "=" + HttpUtility.UrlEncode(requestDto.UserProfile.UserName);
                if (!string.IsNullOrEmpty(FirstName) && requestDto.UserProfile.FirstName != null)
                    request = request + "&" + FirstName + "=" + HttpUtility.UrlEncode(requestDto.UserProfile.FirstName);
                if (!string.IsNullOrEmpty(LastName) && requestDto.UserProfile.LastName != null)
                    request = request + "&" + LastName + "=" + HttpUtility.UrlEncode(requestDto.UserProfile.LastName);
                if (!string.IsNullOrEmpty(CreditCardNo) && requestDto.UserProfile.CreditCardNo != null)
                    request = request + "&" + CreditCardNo + "=" + requestDto.UserProfile.CreditCardNo;
                // Month and year must both be present; Helper.FormatDate combines them according
                // to ExpDateFormat.
                if (!string.IsNullOrEmpty(ExpDateFormat) && requestDto.UserProfile.ExpiryMonth != null && requestDto.UserProfile.ExpiryYear != null)
                {
                    string expiryDate = Helper.FormatDate(ExpDateFormat, requestDto.UserProfile.ExpiryMonth.ToString(), requestDto.UserProfile.ExpiryYear.ToString());
                    request = request + "&" + ExpDate + "=" + expiryDate;
                }

                if (!string.IsNullOrEmpty(CVV2) && requestDto.UserProfile.Cvv2 != null)
                    request = request + "&" + CVV2 + "=" + requestDto.UserProfile.Cvv2.ToString();
                if (!string.IsNullOrEmpty(BillingAddress) && requestDto.UserProfile.AddressLine1 != null)
                    request = request + "&" + BillingAddress + "=" + HttpUtility.UrlEncode(requestDto.UserProfile.AddressLine1.ToString());
                if (!string.IsNullOrEmpty(BillingCity) && requestDto.UserProfile.City != null)
                    request = request + "&" + BillingCity + "=" + HttpUtility.UrlEncode(requestDto.UserProfile.City.ToString());
                if (!string.IsNullOrEmpty(BillingState) && requestDto.UserProfile.State != null)
                    request = request + "&" + BillingState + "=" + HttpUtility.UrlEncode(requestDto.UserProfile.State.ToString());
                if (!string.IsNullOrEmpty(BillingCountry) && requestDto.UserProfile.Country != null)
                    request = request + "&" + BillingCountry + "=" + HttpUtility.UrlEncode(requestDto.UserProfile.Country.ToString());
                if (!string.IsNullOrEmpty(ZipCode) && requestDto.UserProfile.ZipCode != null)
                    request = request + "&" + ZipCode + "=" + HttpUtility.UrlEncode(requestDto.UserProfile.ZipCode.ToString());
                if (!string.IsNullOrEmpty(BillingPhone) && requestDto.UserProfile.PhoneNo != null)
                    request = request + "&" + BillingPhone + "=" + HttpUtility.UrlEncode(requestDto.UserProfile.PhoneNo.ToString());
                if (!string.IsNullOrEmpty(BillingFax) && requestDto.UserProfile.FaxNo != null)
                    request = request + "&" + BillingFax + "=" + HttpUtility.UrlEncode(requestDto.UserProfile.FaxNo.ToString());
                if (!string.IsNullOrEmpty(BillingEmail) && requestDto.UserProfile.EmailAddress != null)
                    request = request + "&" + BillingEmail + "=" + HttpUtility.UrlEncode(requestDto.UserProfile.EmailAddress.ToString());

                if (!string.IsNullOrEmpty(Amount))
                {
                    if (!string.IsNullOrEmpty(DecimalPosition) && int.Parse(DecimalPosition) > 0)
                    {
                        // Rounds half away from zero to two places, so 10.005 becomes 10.01 and
                        // 10.004 becomes 10.00, and writes the rounded value back into the
                        // transaction; InvariantCulture keeps a period as the decimal separator.
                        decimal actualAmount = decimal.Round(requestDto.Transaction.GatewayAmount, int.Parse(DecimalPosition), MidpointRounding.AwayFromZero);
                        requestDto.Transaction.GatewayAmount = actualAmount;
                        request = request + "&" + Amount + "=" + actualAmount.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        request = request + "&" + Amount + "=" + requestDto.Transaction.GatewayAmount.ToString(CultureInfo.InvariantCulture);
                    }
                }
                // With TransactionId, ExpiryMonth and ExpiryYear keys empty, these three blocks
                // add nothing, and the expiry goes out only as x_exp_date.
                if (!string.IsNullOrEmpty(TransactionId))
                    request = request + "&" + TransactionId + "=" + requestDto.Transaction.TransactionId;

                if (!string.IsNullOrEmpty(ExpiryMonth) && requestDto.UserProfile.ExpiryMonth != null)
                {
                    request = request + "&" + ExpiryMonth + "=" + requestDto.UserProfile.ExpiryMonth.ToString();
                }

                if (!string.IsNullOrEmpty(ExpiryYear) && requestDto.UserProfile.ExpiryYear != null)
                {
                    var expiryStrDate = Helper.FormatDate(ExpDateFormat, requestDto.UserProfile.ExpiryYear.ToString());
                    request = request + "&" + ExpiryYear + "=" + expiryStrDate;
                }

                if (!string.IsNullOrEmpty(CurrencyCode) && requestDto.Transaction.CurrencyCode != null)
                    request = request + "&" + CurrencyCode + "=" + requestDto.Transaction.CurrencyCode;

                // Maps the transaction type to x_type: AUTH to AUTH_ONLY, CAPTURE to AUTH_CAPTURE,
                // and AUTHCAPTURE to PRIOR_AUTH_CAPTURE plus the earlier gateway transaction ID.
                // The comparisons are case-sensitive, and any other non-null value adds no x_type
                // at all.
                if (!string.IsNullOrEmpty(PaymentTypeName) && requestDto.Transaction.PaymentTypeName != null)
                {
                    if (requestDto.Transaction.PaymentTypeName == "AUTH")
                        request = request + "&" + PaymentTypeName + "=AUTH_ONLY";
                    else if (requestDto.Transaction.PaymentTypeName == "CAPTURE")
                        request = request + "&" + PaymentTypeName + "=AUTH_CAPTURE";
                    else if (requestDto.Transaction.PaymentTypeName == "AUTHCAPTURE")
                    {
                        request = request + "&" + PaymentTypeName + "=PRIOR_AUTH_CAPTURE";
                        if (!string.IsNullOrEmpty(AuthTransactionId) && requestDto.Transaction.GatewayTransactionId != null)
                            request = request + "&" + AuthTransactionId + "=" + requestDto.Transaction.GatewayTransactionId;
                    }
                }
                else
                {
                    // A missing type defaults to a combined authorize-and-capture.
                    request = request + "&" + PaymentTypeName + "=AUTH_CAPTURE";
                }

                var configVariables = requestDto.Gateway.ConfVariables;
                if (configVariables != null)
                {
                    // Appends each configuration variable in list order without URL encoding,
                    // skipping any whose name or value is empty; a null name or value throws on
                    // ToString and ends construction in the catch below.
                    request = configVariables.Where(item => !string.IsNullOrEmpty(item.VariableName.ToString()) && !string.IsNullOrEmpty(item.Value.ToString())).Aggregate(request, (current, item) => current + ("&" + item.VariableName + "=" + item.Value));
                }

                if (requestDto.Gateway.CustomFields != null)
                {
                    string fieldsList = string.Empty;
                    foreach (CustomVariableDto filteredVariable in requestDto.Gateway.CustomFields)
                    {
                        // A comma in a value repeats the field once per piece, each URL-encoded:
                        // FieldName f with Value "a,b" adds &f=a&f=b. A null Value throws on
                        // Contains and ends construction as a failure.
                        if (filteredVariable.Value.Contains(","))
                        {
                            string[] fields = filteredVariable.Value.Split(",".ToCharArray());
                            fieldsList = fields.Aggregate(fieldsList, (current, itr) => current + ("&" + filteredVariable.FieldName + "=" + HttpUtility.UrlEncode(itr)));
                        }
                        else
                        {
                            fieldsList = fieldsList + "&" + filteredVariable.FieldName + "=" + HttpUtility.UrlEncode(filteredVariable.Value);
                        }
                    }
                    if (!string.IsNullOrEmpty(fieldsList)) request += fieldsList;
                }

                // Reached only when no step above threw; the trailing 1 lets the send stage run.
                errorCode = "73500261";
                statusDetail = "Request construct successfully.";
            }
            catch (Exception ex)
            {
                errorCode = "-73500200";
                statusDetail = "An unknown exception has occurred while constructing request. Exception: " + ex.Message;
            }

            // Logged whether or not construction succeeded, so a failed build logs whatever
            // partial request had been assembled.
            Logger.Log(requestDto.Logging, "Request: " + Helper.RemoveSensitiveDataFromLogStr(request, requestDto.UserProfile));

            if (errorCode.EndsWith("1"))
            {
                StreamWriter stmW = null;

                try
                {
                    // The target comes from the request's gateway settings; an empty URL yields a
                    // failure without any network call.
                    if (!string.IsNullOrEmpty(requestDto.Gateway.GatewayUrl))
                    {
                        // ServicePointManager settings are process-wide, so they also apply to
                        // connections the process opens afterwards; TLS 1.0 through 1.2 are
                        // allowed.
                        ServicePointManager.Expect100Continue = true;
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        var webRequest = (HttpWebRequest)WebRequest.Create(requestDto.Gateway.GatewayUrl);
                        webRequest.ContentType = "application/x-www-form-urlencoded";
                        webRequest.Method = "POST";
                        // A StreamWriter over a stream writes UTF-8 without a byte-order mark, so
                        // this UTF-8 byte count matches the bytes actually written.
                        webRequest.ContentLength = Encoding.UTF8.GetByteCount(request);
                        try
                        {
                            stmW = new StreamWriter(webRequest.GetRequestStream());
                            stmW.Write(request);
                        }
                        catch (Exception exp)
                        {
                            errorCode = "-73500200";
                            statusDetail = "An unknown exception has occurred while sending post request. Exception: " + exp.Message;
                            // Rethrowing hands control to the outer catch, which records the
                            // failure and skips GetResponse.
                            throw;
                        }
                        finally
                        {
                            // Closing the writer closes the request stream, which has to happen
                            // before GetResponse waits for the reply.
                            stmW?.Close();
                        }

                        // A non-success HTTP status makes GetResponse throw a WebException, which
                        // the outer catch turns into a failure with the error code as the response
                        // text.
                        var webResponse = (HttpWebResponse)webRequest.GetResponse();
                        using (StreamReader streamReader = new StreamReader(webResponse.GetResponseStream()))
                        {
                            response = streamReader.ReadToEnd();
                            streamReader.Close();
                            errorCode = "73500261";
                            statusDetail = "Response Parsed successfully.";
                        }
                    }
                    else
                    {
                        errorCode = "-73500200";
                        statusDetail = "GatewayUrl is not specified.";
                    }
                }
                catch (Exception ex)
                {
                    errorCode = "-73500200";
                    response = "-73500200";
                    statusDetail = "An unknown exception has occurred while sending post request. Exception: " + ex.Message;
                }

                Logger.Log(requestDto.Logging, "ErrorCode: " + errorCode);
                Logger.Log(requestDto.Logging, "Response: " + response);

                if (errorCode.EndsWith("1"))
                {
                    // Reads the delimited reply by position: field 0 decides approval, field 3
                    // becomes the status text and field 6 the gateway transaction ID. For
                    // "1,1,1,Approved.,X1,Y,555" the result is Approved, "Approved." and "555".
                    if (response.Length > 0)
                    {
                        var rstr = Regex.Split(response, ",");
                        // A reply that is not comma-delimited, such as an error page, has no fields to read.
                        statusDetail = rstr.Length > 3 ? rstr[3] : "The gateway's response could not be read.";
                        // Any first field containing the character 1 counts as approval; otherwise
                        // the status stays Failed with the gateway's text as detail.
                        if (rstr.Length > 3 && rstr[0].Contains("1"))
                        {
                            status = Status.Approved;
                            errorCode = "73500261";
                            if (rstr.Length > 6) gatewayTransactionId = rstr[6];
                        }
                    }
                }
            }

            // GatewayResponse holds the raw reply, the error code text when sending threw, or an
            // empty string when nothing was sent.
            ResponseDto responseDto = new ResponseDto { GatewayResponse = response, Status = status, StatusDetail = statusDetail, GatewayTransactionId = gatewayTransactionId, RedirectionUrl = null };
            string serializedResponseDto = JsonConvert.SerializeObject(responseDto);
            Logger.Log(requestDto.Logging, "Hook Response: " + serializedResponseDto);
            return serializedResponseDto;
        }
    }
}
