namespace Lorralor.Assemble.Model.Ports
{
  /// <summary>
  /// Marks a port whose value is read by time (GetValueInterval, TimedGetValue).
  /// </summary>
  public interface ITimedGetValue
  {
  }
}
