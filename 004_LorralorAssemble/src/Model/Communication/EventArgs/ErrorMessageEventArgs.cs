using System;

#region Calling method ErrorMessageEventArgs
namespace Lorralor.Assemble.Model.Communication.EventArgs
{
    /// <remarks>
    /// History
    /// <list type="table">
    ///  <listheader>
    ///    <term>Date</term>
    ///    <description>Description</description>
    ///  </listheader>
    ///  <item>
    ///    <term>Date of Creation</term>
    ///    <description>Initial Version</description>
    ///  </item>
    /// </list>
    /// </remarks>
    public class ErrorMessageEventArgs : System.EventArgs
    {
        #region Constructor

        /// <summary>
        /// Creates a ErrorMessageEventArgs
        /// </summary>
        public ErrorMessageEventArgs(string message)
        {
            // Unlike the other event args, the message can be replaced after construction.
            Message = message;

        }
        #endregion
        /// <summary>
        /// Returns the error message
        /// </summary>
        public string Message { get; set; }

#region Calling method ErrorMessageEventArgs
        #region Methods

        #region Local variables

        #endregion

#region Calls

        #endregion
        #endregion

#region Raises


        #endregion
#endregion
    }
}
#endregion
