namespace Lorralor.Assemble.Model.ViewList
{
	/// <summary>
	/// Key prefixes of stored dimmer/cascade state (Cascade2PortMfc appends its FBAddress).
	/// </summary>
	public static class DimDataConstsBase
	{
		public const string DimStrCascadeState = "CascadeState";
	}
}
