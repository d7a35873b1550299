namespace Lorralor.Assemble.Model.Connect
{
	/// <summary>
	/// Preset connector values; imported with "using static" by DundHPortMfc and
	/// EnoceanPortConnector, which use none of them yet.
	/// </summary>
	public static class PortConnectorValuePresets
	{
	}
}
