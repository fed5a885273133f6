/*
 * Names three assembly kinds: FullNet, NetCF and Silverlight.
 */
namespace DALRORO.AssemblyInjector.Engine.Common
{
	public enum AssemblyType
	{
		FullNet, NetCF, Silverlight
	}
}
