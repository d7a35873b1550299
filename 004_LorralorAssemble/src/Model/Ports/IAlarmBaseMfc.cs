namespace Lorralor.Assemble.Model.Ports
{
  /// <summary>
  /// Marks a port that carries alarm connectors (AlarmBaseMfc).
  /// </summary>
  public interface IAlarmBaseMfc
  {
  }
}
