/*
 * Handles a redirect-style payment in two calls that share the merchant_key and merchant_salt
 * configuration. ConstructRequestUrl signs a form with HMAC-SHA256, posts it to a token endpoint
 * and returns the token as RedirectionUrl, with WaitForNotification set. ParseResponse is called
 * later with the gateway's form-encoded notification. It recomputes the notification hash from the
 * same key and salt and approves only when the hash matches and the status is "success". The order
 * number is sent joined to the gateway Flag with the text "PAYTRSEPARATOR", and ParseResponse
 * splits it apart again to recover the transaction id and the Flag value.
 */
using System;
using Marketplace.Hooks.Interfaces.PaymentGateways;
using Marketplace.Hooks.PaymentGateways.Common;
using Marketplace.Hooks.PaymentGateways.Common.Constants;
using Marketplace.Hooks.PaymentGateways.DTOs;
using Newtonsoft.Json;
using System.Linq;
using System.Collections.Specialized;
using System.Globalization;
using System.Web;
using System.Web.Script.Serialization;
using System.Text;
using System.Net;
using System.Security.Cryptography;

namespace Marketplace.Hooks.PaymentGateways.Gateways
{
    /// <summary>
    /// This is a third-party gateway: it gives no final result when the request is built, and the
    /// outcome arrives later through ParseResponse.
    /// </summary>
    public class PayTR : IThirdPartyGateway
    {
        #region Public Methods

        /// <summary>
        /// Pay Now
        /// Convert from xml structure
        /// </summary>
        /// <param name="jsonInput">json string of gateway configuration and users for making payment</param>
        /// <returns>return gateway response in xml and tracking id</returns>
        public string ConstructRequestUrl(string jsonInput)
        {
            var InputData = JsonConvert.DeserializeObject<RequestDto>(jsonInput);
            string errorCode = "73500260";
            string sentStatusDesc = "Error occurred in constructing Post request";
            string redirectionUrl = string.Empty;

            try
            {
                #region [ PayTR Configurations and Parameters ]

                // Merchant Info
                var merchantId = InputData.Gateway.ConfVariables.FirstOrDefault(a => a.VariableName == "merchant_id")?.Value;
                // A missing key or salt leaves null here. A null key makes Encoding.GetBytes throw
                // when the HMAC is built, so the call ends in the catch with no token.
                var merchantKey = InputData.Gateway.ConfVariables.FirstOrDefault(a => a.VariableName == "merchant_key")?.Value;
                var merchantSalt = InputData.Gateway.ConfVariables.FirstOrDefault(a => a.VariableName == "merchant_salt")?.Value;

                // optional params and default values
                var installOptions = InputData.Gateway.ConfVariables.FirstOrDefault(a => a.VariableName == "max_installment")?.Value ?? "1";

                // The defaults apply only when a variable is absent. A variable that is present
                // but empty is sent as an empty string.
                var testMode = InputData.Gateway.ConfVariables.FirstOrDefault(a => a.VariableName == "test_mode")?.Value ?? "0";
                var noInstallment = InputData.Gateway.ConfVariables.FirstOrDefault(a => a.VariableName == "no_installment")?.Value ?? "0"; //'1', '0'
                var timeoutLimit = InputData.Gateway.ConfVariables.FirstOrDefault(a => a.VariableName == "timeout_limit")?.Value ?? "30";
                // PayTR's debug mode
                var debugMode = InputData.Gateway.ConfVariables.FirstOrDefault(a => a.VariableName == "debug_on")?.Value ?? "1"; // '1', '0' //'1' for debug
                // Token request address, the live one by default
                var tokenUrl = InputData.Gateway.ConfVariables.FirstOrDefault(a => a.VariableName == "token_url")?.Value ?? "https://www.paytr.com/odeme/api/get-token";

                // The amount goes in the minor unit, so 12.99 becomes 1299. This same integer is
                // used in the form and the hash; the basket carries the price itself.
                int amount = decimal.ToInt32(decimal.Round(InputData.Transaction.GatewayAmount * 100, MidpointRounding.AwayFromZero));
                // The currency defaults to "TL" and is replaced by the transaction's CurrencyCode
                // whenever that is not null.
                var currency = "TL";
                if (InputData.Transaction.CurrencyCode != null) currency = InputData.Transaction.CurrencyCode;

                var lang = "en";// 'en' , 'tr'
                var returnUrl = InputData.Gateway.ReturnUrl;
                var orderNo = InputData.Transaction.TransactionId;
                // The Flag is joined to the order number so the notification can return it. For
                // example, "T1" with Flag "S9" is sent as "T1PAYTRSEPARATORS9".
                if (!string.IsNullOrWhiteSpace(InputData.Gateway.Flag)) orderNo = orderNo + "PAYTRSEPARATOR" + InputData.Gateway.Flag; // Shop-id
                var userIp = InputData.UserProfile.UserIpAddress;
                // The basket has a single row made of a label, the price to two decimals in the
                // invariant culture (12.5 becomes "12.50") and a quantity of 1.
                object[][] basket = { new object[] { "Marketplace Payment", InputData.Transaction.GatewayAmount.ToString("0.00", CultureInfo.InvariantCulture), 1 } };
                var userMail = InputData.UserProfile.EmailAddress;
                #endregion


                #region [ Post Values to PayTR ]
                NameValueCollection payment = new NameValueCollection();
                //Adding parameters
                payment["merchant_id"] = merchantId;
                payment["user_ip"] = userIp;
                payment["merchant_oid"] = orderNo;
                payment["email"] = userMail;
                // This is the rounded minor-unit integer. For example, 10.005 becomes 1000.5 and
                // then 1001 under AwayFromZero.
                payment["payment_amount"] = amount.ToString();
                var serializer = new JavaScriptSerializer();
                string basketJson = serializer.Serialize(basket);
                // The basket is JSON, then UTF-8 bytes, then Base64, and this exact Base64 string
                // also goes into the hash below.
                var user_basket = Convert.ToBase64String(Encoding.UTF8.GetBytes(basketJson));
                payment["user_basket"] = user_basket;
                /*
                 * This section, which is used to invoke the Hash value,
                 * does not need to be modified.
                 * */

                string hashSTR = merchantId + userIp + orderNo + userMail + amount.ToString() + user_basket + noInstallment + installOptions + currency + testMode + merchantSalt;
                // The signature covers hashSTR in exactly its field order, ending with the salt,
                // and uses the UTF-8 merchant key as its key. Changing the order, or any value
                // between building the hash and posting the form, makes the token differ.
                HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(merchantKey));
                byte[] b = hmac.ComputeHash(Encoding.UTF8.GetBytes(hashSTR));
                hmac.Dispose();
                payment["paytr_token"] = Convert.ToBase64String(b);

                //Default Parameters
                payment["debug_on"] = debugMode;
                payment["test_mode"] = testMode;
                payment["no_installment"] = noInstallment;
                payment["max_installment"] = installOptions;

                //Users initial data
                payment["user_name"] = InputData.UserProfile.UserName;
                payment["user_address"] = InputData.UserProfile.AddressLine1;
                payment["user_phone"] = InputData.UserProfile.PhoneNo;

                //Url returns
                payment["merchant_ok_url"] = returnUrl;
                // Both the success and the failure redirects go to the same return URL.
                payment["merchant_fail_url"] = returnUrl;

                //Transection timeout limit
                payment["timeout_limit"] = timeoutLimit;

                //Currency and language
                payment["currency"] = currency; //'TL', 'EUR', 'USD'
                payment["lang"] = lang; //'tr', 'en'

                //Request to Get Token from PayTR
                using (WebClient wc = new WebClient())
                {
                    // This is a process-wide setting, as it is in the other gateway, so it also
                    // affects other outgoing requests.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                    // UploadValues form-encodes the collection and posts it. A transport or HTTP
                    // error throws into the catch below.
                    var RawResponse = wc.UploadValues(tokenUrl, "POST", payment);

                    var result = Encoding.UTF8.GetString(RawResponse);
                    dynamic JSON_RESULT = Newtonsoft.Json.Linq.JToken.Parse(result);
                    // The token is copied into RedirectionUrl only when the reply status is
                    // "success". Otherwise the refusal and its reason are reported as an error.
                    if (JSON_RESULT.status == "success")
                        redirectionUrl = JSON_RESULT.token;
                    else
                        throw new WebException("Token request refused: " + JSON_RESULT.reason);
                }

                // This point is reached only when the reply status was "success" and a token was
                // stored.
                errorCode = "73500261";
                sentStatusDesc = "Post request construct successfully.";
            }
            catch (Exception e)
            {
                // On any failure RedirectionUrl stays empty, and the error code and message become
                // the Status and StatusDetail.
                errorCode = "-73500200";
                sentStatusDesc = "An unknown exception has occurred while constructing post request. Exception: " + e.Message;
            }
            #endregion


            // Only WaitForNotification is set here, because the final result comes later through
            // ParseResponse.
            ThirdPartyGatewayResponseModel responseModel = new ThirdPartyGatewayResponseModel
            {
                WaitForNotification = true
            };

            // Status carries the numeric error code here ("73500261" or "-73500200"), not one of
            // the Status constants that ParseResponse returns.
            ResponseDto response = new ResponseDto
            {
                GatewayResponse = Helper.ConvertToXml(responseModel),
                Status = errorCode,
                StatusDetail = sentStatusDesc,
                RedirectionUrl = redirectionUrl
            };

            string hook_response = JsonConvert.SerializeObject(response);

            Logger.Log(InputData.Logging, "Hook Response: " + hook_response);

            return hook_response;
        }

        public string ParseResponse(string gatewayResponse, string jsonInput)
        {
            var InputData = JsonConvert.DeserializeObject<RequestDto>(jsonInput);
            string transactionId = string.Empty;
            string signUpUUId = string.Empty;
            // The status starts as Failed, and only a matching hash together with a "success"
            // status changes it.
            string status = Status.Failed;
            string errordescription = "";

            #region [ Hash Control ]
            try
            {
                #region [ PayTR Configurations and Parsing from PayTR ]

                // Merchant Info
                var merchantKey = InputData.Gateway.ConfVariables.FirstOrDefault(a => a.VariableName == "merchant_key")?.Value;
                var merchantSalt = InputData.Gateway.ConfVariables.FirstOrDefault(a => a.VariableName == "merchant_salt")?.Value;

                //Payment Result
                var merchantOid = HttpUtility.ParseQueryString(gatewayResponse).Get("merchant_oid");
                // The notification body is parsed as a query string, and Get returns null for any
                // field that is missing.
                var payStatus = HttpUtility.ParseQueryString(gatewayResponse).Get("status");
                var amount = HttpUtility.ParseQueryString(gatewayResponse).Get("total_amount");
                var hash = HttpUtility.ParseQueryString(gatewayResponse).Get("hash");

                #endregion

                // The notification hash covers only the order number, the salt, the status and the
                // total amount, in that order. This is a different string from the one used to
                // sign the request.
                string hashSTR = merchantOid + merchantSalt + payStatus + amount;
                HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(merchantKey));
                byte[] b = hmac.ComputeHash(Encoding.UTF8.GetBytes(hashSTR));
                hmac.Dispose();
                string paytrHash = Convert.ToBase64String(b);

                #region [ Hash Control ]
                // A missing hash field makes ToString throw, which the catch turns into Failed. A
                // mismatched hash is also Failed and is logged.
                if (hash.ToString() != paytrHash)
                {
                    status = Status.Failed;
                    errordescription = "PAYTR notification failed: bad hash";
                    Logger.Log(InputData.Logging, "Error Description: " + errordescription);
                }
                else {
                    if (payStatus == "success")
                    {
                        // Splitting "T1PAYTRSEPARATORS9" gives the transaction id "T1" and the
                        // value "S9". Without the separator the whole order number becomes the id,
                        // and signUpUUId stays empty.
                        transactionId = merchantOid.Split(new[] { "PAYTRSEPARATOR" }, StringSplitOptions.None)[0];

                        if (merchantOid.Split(new[] { "PAYTRSEPARATOR" }, StringSplitOptions.None).Length > 1) signUpUUId = merchantOid.Split(new[] { "PAYTRSEPARATOR" }, StringSplitOptions.None)[1];
                        status = Status.Approved;
                    }
                    else status = Status.Failed;
                }
                #endregion

            }
            catch
            {
                // Any exception in reading the configuration, parsing, hashing or splitting ends
                // here with Failed.
                status = Status.Failed;
                errordescription = "Invalid access or hacking attempt, transaction cannot be validated in database";
                Logger.Log(InputData.Logging, "Error Description: " + errordescription);
            }
            #endregion

            // The transaction id and signUpUUId are empty unless the notification was approved.
            ThirdPartyGatewayResponseModel responseModel = new ThirdPartyGatewayResponseModel
            {
                WaitForNotification = true,
                TransactionId = transactionId,
                SignUpUUId = signUpUUId
            };

            // Unlike ConstructRequestUrl, Status here is one of the Status constants, and
            // StatusDetail is empty on approval.
            ResponseDto response = new ResponseDto
            {
                GatewayResponse = Helper.ConvertToXml(responseModel),
                Status = status,
                StatusDetail = errordescription,
                RedirectionUrl = null
            };
            string hook_response = JsonConvert.SerializeObject(response);

            Logger.Log(InputData.Logging, "Hook Response: " + hook_response);

            return hook_response;
        }

        #endregion
    }
}
