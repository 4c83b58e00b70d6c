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
    class PsiGate : IMerchantGateway
    {
        private const string GatewayUrl = "https://staging.psigate.com:7989/Messenger/XMLMessenger";

        public string PayNow(string jsonInput)
        {
            RequestDto request = JsonConvert.DeserializeObject<RequestDto>(jsonInput);
            string errorCode = "73500260";
            string errorDescription = "Payment not registered successfully.";
            string responseJson = "";
            string processorStatus = Status.Failed;
            string orderId = string.Empty;
            string blockString = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Order>";

            try
            {
                if (string.IsNullOrWhiteSpace(request.Gateway.GatewayUrl) && !string.IsNullOrEmpty(GatewayUrl))
                    request.Gateway.GatewayUrl = GatewayUrl;

                blockString += "<Subtotal>" + HttpUtility.HtmlEncode(request.Transaction.GatewayAmount.ToString(CultureInfo.InvariantCulture)) + "</Subtotal>";
                blockString += "<PaymentType>CC</PaymentType>";

                if (request.Transaction.PaymentTypeName != null)
                {
                    if (request.Transaction.PaymentTypeName == "AUTH")
                        blockString += "<CardAction>1</CardAction>";
                    else if (request.Transaction.PaymentTypeName == "CAPTURE")
                        blockString += "<CardAction>0</CardAction>";
                    else if (request.Transaction.PaymentTypeName == "AUTHCAPTURE")
                    {
                        blockString += "<CardAction>2</CardAction>";

                        if (request.Transaction.GatewayTransactionId != null)
                            blockString += "<OrderID>" + HttpUtility.HtmlEncode(request.Transaction.GatewayTransactionId) + "</OrderID>";
                    }
                }
                else
                {
                    blockString += "<CardAction>0</CardAction>";
                }

                if (request.UserProfile.CreditCardNo != null)
                    blockString += "<CardNumber>" + HttpUtility.HtmlEncode(request.UserProfile.CreditCardNo) + "</CardNumber>";

                if (request.UserProfile.ExpiryMonth != null)
                    blockString += "<CardExpMonth>" + HttpUtility.HtmlEncode(request.UserProfile.ExpiryMonth) + "</CardExpMonth>";

                if (request.UserProfile.ExpiryYear != null)
                    blockString += "<CardExpYear>" + HttpUtility.HtmlEncode(Helper.FormatDate("YY", request.UserProfile.ExpiryYear.ToString())) + "</CardExpYear>";

                if (request.UserProfile.Cvv2 != null)
                    blockString += "<CardIDNumber>" + HttpUtility.HtmlEncode(request.UserProfile.Cvv2.ToString()) + "</CardIDNumber>";

                if (request.UserProfile.FirstName != null && request.UserProfile.LastName != null)
                {
                    blockString += "<Bname>" + HttpUtility.HtmlEncode(request.UserProfile.FirstName.ToString()) + " " + HttpUtility.HtmlEncode(request.UserProfile.LastName.ToString()) + "</Bname>";
                    blockString += "<Sname>" + HttpUtility.HtmlEncode(request.UserProfile.FirstName.ToString()) + " " + HttpUtility.HtmlEncode(request.UserProfile.LastName.ToString()) + "</Sname>";
                }

                if (request.UserProfile.AddressLine1 != null)
                {
                    blockString += "<Baddress1>" + HttpUtility.HtmlEncode(request.UserProfile.AddressLine1.ToString()) + "</Baddress1>";
                    blockString += "<Saddress1>" + HttpUtility.HtmlEncode(request.UserProfile.AddressLine1.ToString()) + "</Saddress1>";
                }

                if (request.UserProfile.State != null)
                {
                    blockString += "<Bprovince>" + HttpUtility.HtmlEncode(request.UserProfile.State.ToString()) + "</Bprovince>";
                    blockString += "<Sprovince>" + HttpUtility.HtmlEncode(request.UserProfile.State.ToString()) + "</Sprovince>";
                }

                if (request.UserProfile.Country != null)
                {
                    blockString += "<Bcountry>" + HttpUtility.HtmlEncode(request.UserProfile.Country.ToString()) + "</Bcountry>";
                    blockString += "<Scountry>" + HttpUtility.HtmlEncode(request.UserProfile.Country.ToString()) + "</Scountry>";
                }

                if (request.UserProfile.ZipCode != null)
                {
                    blockString += "<Bpostalcode>" + HttpUtility.HtmlEncode(request.UserProfile.ZipCode.ToString()) + "</Bpostalcode>";
                    blockString += "<Spostalcode>" + HttpUtility.HtmlEncode(request.UserProfile.ZipCode.ToString()) + "</Spostalcode>";
                }

                if (request.UserProfile.PhoneNo != null)
                    blockString += "<Phone>" + HttpUtility.HtmlEncode(request.UserProfile.PhoneNo.ToString()) + "</Phone>";

                if (request.UserProfile.EmailAddress != null)
                    blockString += "<Email>" + HttpUtility.HtmlEncode(request.UserProfile.EmailAddress.ToString()) + "</Email>";

                dynamic confVariables = request.Gateway.ConfVariables;
                if (confVariables != null)
                {
                    foreach (var item in confVariables)
                    {
                        if (item.VariableName != null && item.VariableName == "Passphrase")
                            blockString += "<Passphrase>" + HttpUtility.HtmlEncode(item.Value.ToString()) + "</Passphrase>";
                        if (item.VariableName != null && item.VariableName == "StoreID")
                            blockString += "<StoreID>" + HttpUtility.HtmlEncode(item.Value.ToString()) + "</StoreID>";
                    }
                }

                blockString += "</Order>";

                errorCode = "73500201";
            }
            catch (Exception ex)
            {
                errorCode = "-73500200";
                errorDescription = "An unknown exception has occurred while sending post request. Exception: " + ex.Message;
            }

            Logger.Log(request.Logging, "Request: " + Helper.RemoveSensitiveDataFromLogStr(blockString, request.UserProfile));
            if (errorCode.EndsWith("1"))
            {
                try
                {
                    if (!string.IsNullOrEmpty(request.Gateway.GatewayUrl))
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(request.Gateway.GatewayUrl);
                        req.ContentType = "application/x-www-form-urlencoded";
                        req.Method = "POST";
                        req.ContentLength = Encoding.UTF8.GetByteCount(blockString);
                        StreamWriter stOut = null;
                        try
                        {
                            stOut = new StreamWriter(req.GetRequestStream());
                            stOut.Write(blockString);
                        }
                        catch (Exception)
                        {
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
                            responseJson = reader.ReadToEnd();
                            reader.Close();
                            errorCode = "73500261";
                            errorDescription = "Response Parse successfully.";
                        }
                    }
                }
                catch (Exception ex)
                {
                    errorCode = "-73500200";
                    responseJson = "-73500200";
                    errorDescription = "An unknown exception has occurred while sending post request. Exception: " + ex.Message;
                }

                if (!string.IsNullOrEmpty(responseJson) && errorCode.EndsWith("1"))
                {
                    XDocument xml = XDocument.Parse(responseJson);
                    XElement transactionElement = xml.XPathSelectElement("//Result");
                    if (transactionElement != null)
                    {
                        errorDescription = transactionElement.XPathSelectElement("//ErrMsg").Value;
                        processorStatus = transactionElement.XPathSelectElement("//Approved").Value;
                        orderId = transactionElement.XPathSelectElement("//OrderID").Value;
                    }
                } 
            }
            Logger.Log(request.Logging, "ErrorCode: " + errorCode);
            Logger.Log(request.Logging, "Response: " + responseJson);
            ResponseDto objresponse = new ResponseDto()
            {
                GatewayResponse = responseJson,
                Status = processorStatus,
                StatusDetail = errorDescription,
                GatewayTransactionId = orderId,
                RedirectionUrl = null
            };

            string jsonResponse = JsonConvert.SerializeObject(objresponse);
            Logger.Log(request.Logging, "Hook Response: " + jsonResponse);

            return jsonResponse;
        }
    }
}
