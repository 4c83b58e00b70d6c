/*
 * Carries an authentication hook's verdict: whether it succeeded, who the user is, their role and
 * when the result expires.
 */
using System;

namespace Marketplace.Hooks.Authentication.DTOs
{
	class StatusDTO
	{
		public bool IsSuccess { get; set; }

		public string FirstName { get; set; }

		public string LastName { get; set; }

		public string Username { get; set; }

		public string EmailAddress { get; set; }

		public UserRole UserRole { get; set; }

		public DateTime ValidTill { get; set; }
	}
}
