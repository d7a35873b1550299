namespace Lorralor.Assemble.Model.Resources
{
  /// <summary>
  /// Message texts of the runtime model.
  /// </summary>
  public static class TextResourcesMfc
  {
    public const string ks_error_portType = "Unknown port type: ";
  }
}
