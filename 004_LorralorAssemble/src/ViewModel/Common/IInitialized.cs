/*
 * Lets an object be initialized on demand and report whether it is.
 */
namespace Lorralor.Assemble.ViewModel.Common
{
	public interface IInitialized
	{
		bool IsInitialized { get; }
		void Initialize();
	}
}
