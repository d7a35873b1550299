namespace Lorralor.Assemble.Model.Ports
{
  /// <summary>
  /// Port with a manual (hand) mode set at the module.
  /// </summary>
  public interface IManualModeMfc
  {
    bool ManualModeIsActive { get; set; }
    bool ManualModeStatus { get; set; }
  }
}
