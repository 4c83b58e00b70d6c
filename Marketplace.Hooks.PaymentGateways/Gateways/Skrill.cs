using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Marketplace.Hooks.Interfaces.PaymentGateways;
using Marketplace.Hooks.PaymentGateways.DTOs;
using Marketplace.Hooks.PaymentGateways.Common;
using Marketplace.Hooks.PaymentGateways.Common.Constants;
using Newtonsoft.Json;

namespace Marketplace.Hooks.PaymentGateways.Gateways
{
	public class Skrill : IThirdPartyGateway
	{
		#region Variable role(s) in customization

		// Specify payment gateway's "Gatewayurl" that has to be merchant specific.
		// If passed in "jsonInput.Gateway.Gatewayurl" then it would ovverride its assigned value from here.
		private const string GatewayUrl = "https://pay.skrill.com";

		// Specify "BillingEmail" as the email address that Customer is registered by their gateway account.
		private const string BillingEmail = "pay_from_email";

		// Specify "DecimalPosition" as how many decimal digits should be embedded in "Amount" (entity in HTTP Header).
		private const string DecimalPosition = "2";

		// Specify "Amount" that has to be deposited for bill payment.
		private const string Amount = "amount";

		// Specify "Currency" as the format in which "amount" has to be charged.
		private const string Currency = "currency";

		// Specify "IsHtml" as true in case where gateway's "GatewayUrl" is an Html form; otherwise, will specify
		// as false if such thrid-party has its APIs and Query String.
		private const bool IsHtml = true;

		// Specify the gateway name:
		private const string GatewayName = "Skrill";

		// Customer variables specified below:
		private const string CustomerId = "";
		private const string FirstName = "";
		private const string LastName = "";
		private const string CreditCardNo = "";
		private const string CreditCardType = "";
		private const string ExpDateFormat = "";
		private const string ExpDate = "";
		private const string CVV2 = "";
		private const string BillingAddress = "";
		private const string BillingCity = "";
		private const string BillingState = "";
		private const string BillingCountry = "";
		private const string ZipCode = "";
		private const string BillingPhone = "";
		private const string BillingFax = "";

		// Specify "TransactionId" as the dynamic entity that has to store per transaction version instance and return back by payment gateway.
		private const string TransactionId = "";
		private const string ItemName = "";
		private const string ExpiryMonth = "";
		private const string ExpiryYear = "";
		private const string ItemNumber = "";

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
			string redirectUrl = string.Empty;
			try
			{
				#region Initialize Gateway GatewayUrl if not provided

				if (jsonInputDto.Gateway.GatewayUrl == null && !string.IsNullOrEmpty(GatewayUrl))
					jsonInputDto.Gateway.GatewayUrl = GatewayUrl;

				#endregion

				#region Account details

				if (!string.IsNullOrEmpty(BillingEmail))
					if (jsonInputDto.UserProfile.EmailAddress != null)
						redirectUrl += "&" + BillingEmail + "=" + HttpUtility.UrlEncode(jsonInputDto.UserProfile.EmailAddress.ToString());

				#endregion

				#region Transaction details

				if (!string.IsNullOrEmpty(Currency))
					if (jsonInputDto.Transaction.CurrencyCode != null)
						redirectUrl += "&" + Currency + "=" + jsonInputDto.Transaction.CurrencyCode.ToString();

				if (!string.IsNullOrEmpty(Amount))
				{
					if (!string.IsNullOrEmpty(DecimalPosition) && int.Parse(DecimalPosition) > 0)
					{
						jsonInputDto.Transaction.AmountToPay = Math.Round(
							jsonInputDto.Transaction.AmountToPay,
							int.Parse(DecimalPosition), MidpointRounding.AwayFromZero);
						jsonInputDto.Transaction.GatewayAmount = Math.Round(
							jsonInputDto.Transaction.GatewayAmount,
							int.Parse(DecimalPosition), MidpointRounding.AwayFromZero);
						redirectUrl += "&" + Amount + "=" + jsonInputDto.Transaction.GatewayAmount.ToString(CultureInfo.InvariantCulture);
					}
					else
						redirectUrl += "&" + Amount + "=" + jsonInputDto.Transaction.GatewayAmount.ToString(CultureInfo.InvariantCulture);
				}

				#endregion

				#region Custom Variables

				// The secret word only checks the status post's signature and is never sent.
				var confVariables = jsonInputDto.Gateway.ConfVariables;
				if (confVariables != null)
				{
					redirectUrl = confVariables.Where(
						item => !string.IsNullOrEmpty(item.VariableName.ToString()) && !string.IsNullOrEmpty(item.Value.ToString()) && item.VariableName != "secret_word").Aggregate(redirectUrl, (current,
						item) => current + "&" + item.VariableName.ToString() + "=" + item.Value.ToString());
				}

				#endregion

				#region Return URL

				if (jsonInputDto.Gateway.ReturnUrl != null && jsonInputDto.Gateway.Name != null)
				{
					redirectUrl += "&return_url=" + HttpUtility.UrlEncode(jsonInputDto.Gateway.ReturnUrl);
				}

				#endregion

				redirectUrl = jsonInputDto.Gateway.GatewayUrl + "?" + redirectUrl;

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
				RedirectionUrl = redirectUrl
			};
			var responseJson = JsonConvert.SerializeObject(responseDto);
			Logger.Log(jsonInputDto.Logging, "Hook Response: " + responseJson);
			return responseJson;
		}

		/// <summary>
		/// Parse Response Strictly typed from input/argument to IThirdPartyGateway's ParseResponse to ensure success
		/// and integrity based on any logic or rule to ensure validity between both payment gateway (internal's)
		/// and third-party's. This	method is the implementor of IThirdPartyGateway's ParseResponse.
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
				NameValueCollection httpRequestReturned = HttpUtility.ParseQueryString(gatewayResponse);

				var returnedTransactionId = httpRequestReturned.Get("mb_transaction_id");
				var holdTransactionId = httpRequestReturned.Get("transaction_id");

				// The status post is signed: md5sig is the upper-case hex MD5 of merchant_id, transaction_id, the MD5 of
				// the "secret_word", mb_amount, mb_currency and status. Status 2 is a processed payment.
				var secretWord = jsonInputDto.Gateway.ConfVariables.FirstOrDefault(a => a.VariableName == "secret_word")?.Value;
				string signature;
				using (var md5 = MD5.Create())
				{
					var secretHash = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(secretWord))).Replace("-", "");
					signature = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(httpRequestReturned.Get("merchant_id") + holdTransactionId + secretHash +
						httpRequestReturned.Get("mb_amount") + httpRequestReturned.Get("mb_currency") + httpRequestReturned.Get("status")))).Replace("-", "");
				}

				if (returnedTransactionId.Equals(holdTransactionId) && httpRequestReturned.Get("status") == "2" && signature == httpRequestReturned.Get("md5sig"))
				{
					status = Status.Approved;
				}
				else
				{
					status = Status.Failed;
					statusDetail = "Invalid access or hacking attempt, transaction cannot be validated in database";
					Logger.Log(jsonInputDto.Logging, "Error Description: " + statusDetail);
				}
			}
			catch
			{
				status = Status.Failed;
				statusDetail = "Invalid access or hacking attempt, transaction cannot be validated in database";
				Logger.Log(jsonInputDto.Logging, "Error Description: " + statusDetail);
			}

			var responseDto = new ResponseDto
			{
				GatewayResponse = gatewayResponse,
				Status = status,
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
