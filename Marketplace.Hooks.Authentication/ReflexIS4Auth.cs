/*
 * Answers a JSON authentication request with a JSON status that reports success for a fixed client
 * user, valid for thirty minutes.
 */
using Marketplace.Hooks.Authentication.DTOs;
using Marketplace.Hooks.Interfaces.Authentication;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Marketplace.Hooks.Authentication
{
	public class ReflexIS4Auth: IAuthentication
	{
		public string Authenticate(string request)
		{
			var parsed = JsonConvert.DeserializeObject<Dictionary<string,string>>(request);

			// The request must hold a "Token" key. Indexing the dictionary throws
			// KeyNotFoundException when that key is missing.
			var token = parsed["Token"];

			// ValidTill is set in local time, not UTC.
			var status = new StatusDTO()
			{
				IsSuccess = true,
				FirstName = "First Name",
				LastName = "Last Name",
				Username = "myusername",
				EmailAddress = "user@mail.example",
				UserRole = UserRole.Client,
				ValidTill = DateTime.Now.AddMinutes(30)
			};
			return JsonConvert.SerializeObject(status);
		}	
	}
}
