/*
 * Delegate shapes for reading a double and for writing one.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public delegate double GetDouble();
    public delegate void SetDouble(double value);
}
