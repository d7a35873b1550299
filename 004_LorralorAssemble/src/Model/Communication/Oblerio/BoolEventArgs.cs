using System;

namespace Lorralor.Assemble.Model.Communication.Oblerio
{
  /// <summary>
  /// Notification for the Boolean Value.
  /// </summary>
  public class BoolEventArgs : System.EventArgs {

    /// <summary>
    /// Returns the Boolean Value.
    /// </summary>
    public bool Value {
      // Read-only: the value is fixed when the argument is constructed.
      get {
        return this.booleanValue;
      }
    }
    /// <summary>
    /// Store the actual Boolean Value.
    /// </summary>
    private bool booleanValue;
    /// <summary>
    /// Save the Boolean Value to the internal Variable.
    /// </summary>
    /// <param name="value">Boolean value.</param>
    public BoolEventArgs( bool value ) {
      // Only the constructor sets the value, so a handler always sees the state at the moment the
      // event was raised.
      this.setBoolean( value );
    }
    /// <summary>
    /// Save the Boolean Value to the internal Variable.
    /// </summary>
    /// <param name="value">Boolean value.</param>
    private void setBoolean( bool value ) {
      this.booleanValue = value;
    }
  }
}
