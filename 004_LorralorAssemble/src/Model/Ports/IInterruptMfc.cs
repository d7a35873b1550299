using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports
{
  /// <summary>
  /// Port whose module raises an interrupt; InterruptActive shows it.
  /// </summary>
  public interface IInterruptMfc
  {
    PortConnector InterruptActive { get; }
  }
}
