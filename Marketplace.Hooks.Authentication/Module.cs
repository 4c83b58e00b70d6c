/*
 * Registers ReflexIS4Auth with Autofac as the IAuthentication implementation, resolved by the name
 * "reflex-is4".
 */
using Autofac;
using System.Reflection;

namespace Marketplace.Hooks.Authentication
{
	[Obfuscation(Exclude = true, ApplyToMembers = true)]
	public class Module : Autofac.Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<ReflexIS4Auth>().Named<Interfaces.Authentication.IAuthentication>("reflex-is4");
		}
	}
}
