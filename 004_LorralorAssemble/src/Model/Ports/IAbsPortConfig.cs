namespace Lorralor.Assemble.Model.Ports
{
  /// <summary>
  /// Marks a port with on/off delay and run-time settings (AbsBaseMfc).
  /// </summary>
  public interface IAbsPortConfig
  {
  }
}
