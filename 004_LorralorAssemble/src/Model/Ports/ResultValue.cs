namespace Lorralor.Assemble.Model.Ports
{
  /// <summary>
  /// Texts of the messages AbsBaseMfc sends when it cannot be (de)activated.
  /// </summary>
  public static class ResultValue
  {
    public const string PortActivationFailed = "Port activation failed";
    public const string PortDeactivationFailed = "Port deactivation failed";
  }
}
