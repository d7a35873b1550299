/*
 * Cannot be instantiated; its only value, null, converts implicitly to DoubleN as Initial.
 */
namespace Lorralor.Assemble.Model.Common
{
	public sealed class DummyClass
	{
		private DummyClass()
		{
		}
	}
}
