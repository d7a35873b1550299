namespace Lorralor.Assemble.Model.Ports
{
  /// <summary>
  /// Marks a port that writes to a hardware output.
  /// </summary>
  public interface IOutputPort
  {
  }
}
