/*
 * Enumerates the corporate design choices, each with a fixed numeric value.
 */
namespace Lorralor.Assemble.ViewModel.Common
{
	public enum CorporateDesign
	{
		Torvonix = 0,
		Oblerio = 1,
		Mec = 2
	}
}
