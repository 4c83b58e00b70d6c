using System;
using System.Linq;
using System.Web;
using Marketplace.Hooks.Interfaces.PaymentGateways;
using Marketplace.Hooks.PaymentGateways.DTOs;
using Marketplace.Hooks.PaymentGateways.Common;
using Marketplace.Hooks.PaymentGateways.Common.Constants;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using System.Globalization;

namespace Marketplace.Hooks.PaymentGateways.Gateways
{
	public class PayPal : IThirdPartyGateway
	{
		#region Variable role(s) in customization

		private const string GatewayUrl = "https://www.sandbox.paypal.com/cgi-bin/webscr";

		// Specify "CustomerId" as the dynamic username of Mentioned account at payment gateway.
		private const string CustomerId = "on0";

		// Customer variables specified below:
		private const string FirstName = "";
		private const string LastName = "";
		private const string CreditCardNo = "";
		private const string CreditCardType = "";
		private const string ExpDateFormat = "MMYY";
		private const string ExpDate = "";
		private const string CVV2 = "";
		private const string BillingAddress = "";
		private const string BillingCity = "";
		private const string BillingState = "";
		private const string BillingCountry = "";
		private const string ZipCode = "";
		private const string BillingPhone = "";
		private const string BillingFax = "";
		private const string BillingEmail = "";

		// Specify "DecimalPosition" as how many decimal digits should be embedded in "Amount" (entity in HTTP Header).
		private const string DecimalPosition = "2";

		// Specify "Amount" that has to be deposited for bill payment.
		private const string Amount = "amount";

		// Specify "TransactionId" as the dynamic entity that has to store per transaction version instance and
		//return back by payment gateway.
		private const string TransactionId = "os0";
		private const string ItemName = "";
		private const string ExpiryMonth = "";
		private const string ExpiryYear = "";

		// Specify "IsHtml" as true in case where gateway's "GatewayUrl" is an Html form; otherwise, will specify
		// as false if such thrid-party has its APIs and Query String.
		private const bool IsHtml = true;

		// Specify the gateway name:
		private const string GatewayName = "PayPal";

		// Specify "ItemNumber" as the dynamic entity that has to store per transaction version instance and return back by payment gateway.
		private const string ItemNumber= "";
		private const string CurrencyCode = "currency_code";

		#endregion

		#region IThirdPartyGateway Members

		/// <summary>
		/// Construct request URL strictly typed from input/argument to IThirdPartyGateway's ConstructRequestUrl. This
		/// method is the implementor of IThirdPartyGateway's ConstructRequestUrl where all the input entities will
		/// be initialized based on third-party payment gateway specific URL/Query Strings.
		/// </summary>
		/// <param name="jsonInput">Input parameter as JSON string that will
		/// be de-serialized and formed as URL to Third-party Payment Gateway. </param>
		/// <returns>String (JSON), consisting of the Gateway URL formed in
		/// accordance with Third-party Payment Gateway's criteria.</returns>
		public string ConstructRequestUrl(string jsonInput)
		{
			RequestDto jsonInputDto = JsonConvert.DeserializeObject<RequestDto>(jsonInput);
			string status = "73500260";
			string statusDetail = "Error occurred in constructing Post request";
			string constUrl = string.Empty;
			try
			{
				#region URL Construction

				#region Account details

				if (!string.IsNullOrEmpty(CustomerId))
					if (jsonInputDto.UserProfile.UserName != null)
						constUrl += CustomerId + "=" + HttpUtility.UrlEncode(jsonInputDto.UserProfile.UserName);

				#endregion

				#region Customer details

				if (!string.IsNullOrEmpty(FirstName))
					if (jsonInputDto.UserProfile.FirstName != null)
						constUrl += "&" + FirstName + "=" + HttpUtility.UrlEncode(jsonInputDto.UserProfile.FirstName);

				if (!string.IsNullOrEmpty(LastName))
					if (jsonInputDto.UserProfile.LastName != null)
						constUrl += "&" + LastName + "=" + HttpUtility.UrlEncode(jsonInputDto.UserProfile.LastName);

				if (!string.IsNullOrEmpty(CreditCardNo))
					if (jsonInputDto.UserProfile.CreditCardNo != null)
						constUrl += "&" + CreditCardNo + "=" + jsonInputDto.UserProfile.CreditCardNo;

				if (!string.IsNullOrEmpty(ExpDate) && !string.IsNullOrEmpty(ExpDateFormat) && jsonInputDto.UserProfile.ExpiryMonth != null &&
					jsonInputDto.UserProfile.ExpiryYear != null)
				{
					string formattedDate = Helper.FormatDate(ExpDateFormat,
															 jsonInputDto.UserProfile.ExpiryMonth.ToString(), jsonInputDto.UserProfile.ExpiryYear.ToString());
					constUrl += "&" + ExpDate + "=" + formattedDate;
				}

				if (!string.IsNullOrEmpty(CVV2))
					if (jsonInputDto.UserProfile.Cvv2 != null)
						constUrl += "&" + CVV2 + "=" + jsonInputDto.UserProfile.Cvv2.ToString();

				if (!string.IsNullOrEmpty(BillingAddress))
					if (jsonInputDto.UserProfile.AddressLine1 != null)
						constUrl += "&" + BillingAddress + "=" + HttpUtility.UrlEncode(jsonInputDto.UserProfile.AddressLine1.ToString());

				if (!string.IsNullOrEmpty(BillingCity))
					if (jsonInputDto.UserProfile.City != null)
						constUrl += "&" + BillingCity + "=" + HttpUtility.UrlEncode(jsonInputDto.UserProfile.City.ToString());

				if (!string.IsNullOrEmpty(BillingState))
					if (jsonInputDto.UserProfile.State != null)
						constUrl += "&" + BillingState + "=" + HttpUtility.UrlEncode(jsonInputDto.UserProfile.State.ToString());

				if (!string.IsNullOrEmpty(BillingCountry))
					if (jsonInputDto.UserProfile.Country != null)
						constUrl += "&" + BillingCountry + "=" + HttpUtility.UrlEncode(jsonInputDto.UserProfile.Country.ToString());

				if (!string.IsNullOrEmpty(ZipCode))
					if (jsonInputDto.UserProfile.ZipCode != null)
						constUrl += "&" + ZipCode + "=" + jsonInputDto.UserProfile.ZipCode.ToString();

				if (!string.IsNullOrEmpty(BillingPhone))
					if (jsonInputDto.UserProfile.PhoneNo != null)
						constUrl += "&" + BillingPhone + "=" + jsonInputDto.UserProfile.PhoneNo.ToString();

				if (!string.IsNullOrEmpty(BillingFax))
					if (jsonInputDto.UserProfile.FaxNo != null)
						constUrl += "&" + BillingFax + "=" + jsonInputDto.UserProfile.FaxNo.ToString();

				if (!string.IsNullOrEmpty(BillingEmail))
					if (jsonInputDto.UserProfile.EmailAddress != null)
						constUrl += "&" + BillingEmail + "=" + jsonInputDto.UserProfile.EmailAddress.ToString();

				#endregion

				#region Transaction details

				if (!string.IsNullOrEmpty(Amount))
				{
					if (!string.IsNullOrEmpty(DecimalPosition) && int.Parse(DecimalPosition) > 0)
					{
						decimal newAmount = Math.Round(jsonInputDto.Transaction.GatewayAmount,
												int.Parse(DecimalPosition), MidpointRounding.AwayFromZero);
						jsonInputDto.Transaction.GatewayAmount = newAmount;
						constUrl += "&" + Amount + "=" + newAmount.ToString(CultureInfo.InvariantCulture);
					}
					else
					{
						constUrl += "&" + Amount + "=" + jsonInputDto.Transaction.GatewayAmount.ToString(CultureInfo.InvariantCulture);
					}
				}

				if (!string.IsNullOrEmpty(TransactionId))
					constUrl += "&" + TransactionId + "=" + jsonInputDto.Transaction.TransactionId;

				if (!string.IsNullOrEmpty(ItemName))
					constUrl += "&" + ItemName + "=";

				if (!string.IsNullOrEmpty(ItemNumber))
					constUrl += "&" + ItemNumber + "=";

				if (!string.IsNullOrEmpty(ExpiryMonth) && jsonInputDto.UserProfile.ExpiryMonth != null)
				{
					constUrl += "&" + ExpiryMonth + "=" + jsonInputDto.UserProfile.ExpiryMonth.ToString();
				}

				if (!string.IsNullOrEmpty(ExpiryYear) && jsonInputDto.UserProfile.ExpiryYear != null)
				{
					string formattedYear = Helper.FormatDate(ExpDateFormat,
															 jsonInputDto.UserProfile.ExpiryYear.ToString());
					constUrl += "&" + ExpiryYear + "=" + formattedYear;
				}

				if (!string.IsNullOrEmpty(CurrencyCode))
					if (jsonInputDto.Transaction.CurrencyCode != null)
						constUrl += "&" + CurrencyCode + "=" + jsonInputDto.Transaction.CurrencyCode;

				#endregion

				#region Return URL

				if (!string.IsNullOrEmpty(jsonInputDto.Gateway.ReturnUrl))
					constUrl += "&return=" + HttpUtility.UrlEncode(jsonInputDto.Gateway.ReturnUrl);

				#endregion

				#region Custom Variables

				#region Config Variables

				var confVariables = jsonInputDto.Gateway.ConfVariables;
				if (confVariables != null)
				{
					constUrl = confVariables.Where(
						item => !string.IsNullOrEmpty(item.VariableName.ToString()) && !string.IsNullOrEmpty(item.Value.ToString())).Aggregate(constUrl,
						(current, item) => current + "&" + item.VariableName.ToString() + "=" + item.Value.ToString());
				}

				#endregion

				#region Item_Number/Custom
				var custom_var = string.Empty;
				if (jsonInputDto.Gateway.CustomFields != null)
				{
					foreach (var filteredVariable in jsonInputDto.Gateway.CustomFields)
					{
						//custom and item_number for PayPal
						if (filteredVariable.Value.Contains(","))
						{
							var filteredValue = filteredVariable.Value.Split(",".ToCharArray());
							custom_var = filteredValue.Aggregate(custom_var, (current, itr) => current + "&" + filteredVariable.FieldName + "=" + HttpUtility.UrlEncode(itr));
						}
						else
						{
							custom_var += "&" + filteredVariable.FieldName + "=" + HttpUtility.UrlEncode(filteredVariable.Value);
						}
					}
				}

				if (!string.IsNullOrEmpty(custom_var))
					constUrl += custom_var;
				#endregion

				#endregion

				#endregion

				constUrl = jsonInputDto.Gateway.GatewayUrl + "?" + constUrl;

				status = "73500261";
				statusDetail = "Post request construct successfully.";
			}
			catch (Exception ex)
			{
				status = "-73500200";
				statusDetail =
					"An unknown exception has occurred while constructing post request. Exception: " + ex.Message;
			}

			var responseDto = new ResponseDto
			{
				GatewayResponse = string.Empty,
				Status = status,
				StatusDetail = statusDetail,
				RedirectionUrl = constUrl
			};
			var responseJson = JsonConvert.SerializeObject(responseDto);
			Logger.Log(jsonInputDto.Logging, "Hook Response: " + responseJson);
			return responseJson;
		}

		/// <summary>
		/// Parse Response Strictly typed from input/argument to IThirdPartyGateway's ParseResponse to encompass success
		/// and integrity based on any logic or rule to ensure validity between both payment gateway (internal's)
		/// and third-party's. This	method is the implementor
		/// of IThirdPartyGateway's ParseResponse.
		/// </summary>
		/// <param name="gatewayResponse">Response of Gateway as a string data type.</param>
		/// <param name="jsonInput">Input parameter as JSON string that will
		/// be de-serialized and validated against Third-party Gateway's requirement. </param>
		/// <returns>String (JSON), consisting of the check implementation or certified gateway response text that
		/// will be validated against Third-party Payment Gateway criteria.</returns>
		public string ParseResponse(string gatewayResponse, string jsonInput)
		{
			var jsonInputDto = JsonConvert.DeserializeObject<RequestDto>(jsonInput);
			string status = Status.Failed;
			string statusDetail = "";
			try
			{
				#region Return Code

				#region Implementing Instant Payment Notification (IPN) code

				if (!string.IsNullOrEmpty(jsonInputDto.Gateway.GatewayUrl))
				{
					string notifiedResponse = gatewayResponse + "&cmd=_notify-validate";
					Logger.Log(jsonInputDto.Logging, "Validate Response Request: " + notifiedResponse);

					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
														   SecurityProtocolType.Tls12;

					HttpWebRequest req = (HttpWebRequest)WebRequest.Create(jsonInputDto.Gateway.GatewayUrl);
					req.ContentType = "application/x-www-form-urlencoded";
					req.Method = "POST";
					req.ContentLength = notifiedResponse.Length;
					req.UserAgent = "CYDARO";

					ServicePointManager.Expect100Continue = true;

					StreamWriter sw = null;
					try
					{
						sw = new StreamWriter(req.GetRequestStream());
						sw.Write(notifiedResponse);
					}
					catch (Exception ex)
					{
						status = Status.Failed;
						statusDetail = "Exception occurred while sending Post request back to the Gateway. Exception = " + ex.Message;
					}
					finally
					{
						if (sw != null) sw.Close();
					}

					HttpWebResponse res = (HttpWebResponse)req.GetResponse();

					using (var sr = new StreamReader(res.GetResponseStream()))
					{
						status = sr.ReadToEnd();
						sr.Close();
					}
				}
				else
				{
					statusDetail = "GatewayUrl is not specified.";
				}
				#endregion

				#endregion
			}
			catch (Exception ex)
			{
				status = Status.Failed;
				statusDetail = "Exception occurred while sending Post request back to the Gateway. Exception = " + ex.Message;

			}

			Logger.Log(jsonInputDto.Logging, "Error Description: " + statusDetail);
			Logger.Log(jsonInputDto.Logging, "Response: " + status);

			var mappedStatus = status.ToLowerInvariant() == "verified" ? "approved" : status;

			if (string.IsNullOrEmpty(statusDetail))
				statusDetail = mappedStatus;

			// A verified notification counts only for a completed payment of the amount sent, to the "business" account.
			var notification = mappedStatus == "approved" ? HttpUtility.ParseQueryString(gatewayResponse) : null;
			decimal notifiedAmount;
			if (jsonInputDto.Transaction.AmountToPay != jsonInputDto.Transaction.GatewayAmount || (notification != null &&
				(notification.Get("payment_status") != "Completed" ||
				 !string.Equals(notification.Get("business"), jsonInputDto.Gateway.ConfVariables?.FirstOrDefault(a => a.VariableName == "business")?.Value, StringComparison.OrdinalIgnoreCase) ||
				 !decimal.TryParse(notification.Get("mc_gross"), NumberStyles.Number, CultureInfo.InvariantCulture, out notifiedAmount) ||
				 notifiedAmount != jsonInputDto.Transaction.GatewayAmount)))
			{
				mappedStatus = Status.Failed;
				statusDetail = "Invalid access or hacking attempt, transaction cannot be validated in database";
				Logger.Log(jsonInputDto.Logging, "Error Description: " + statusDetail);
			}

			var responseDto = new ResponseDto
			{
				GatewayResponse = status,
				Status = mappedStatus,
				StatusDetail = statusDetail,
				RedirectionUrl = null
			};
			var responseJson = JsonConvert.SerializeObject(responseDto);
			Logger.Log(jsonInputDto.Logging, "Hook Response: " + responseJson);
			return responseJson;
		}

		#endregion

	}
}
