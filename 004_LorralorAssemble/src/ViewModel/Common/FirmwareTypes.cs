/*
 * Enumerates firmware types as byte values: two Linux variants and Windows.
 */
namespace Lorralor.Assemble.ViewModel.Common
{
	public enum FirmwareTypes : byte
	{
		Linux = 0,
		LinuxTouch = 1,
		Windows = 2
	}
}
