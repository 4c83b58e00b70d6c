/*
 * Three user roles. Admin is zero, Client is one and Subadmin is two.
 */
namespace Marketplace.Hooks.Authentication.DTOs
{
	enum UserRole
	{
		Admin,
		Client,
		Subadmin
	}
}
