/*
 * Server states ranging from None through Offline and NotRegistered to Online.
 */
namespace Lorralor.Assemble.ViewModel.Common
{
	public enum ServerStatus
	{
		None = 0,
		Offline = 1,
		NotRegistered = 2,
		Online = 3
	}
}
