using System;

#region Calling method paramEvnetargs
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
    public class ParameterEventArgs : System.EventArgs
    {
        #region Constructor

        /// <summary>
        /// Creates a ParametereventArgs 
        /// </summary>
        public ParameterEventArgs(object parameter)
        {
            // The parameter is untyped and has a public setter, so handlers can replace it.
            Parameter = parameter;
        }
        #endregion
        /// <summary>
        /// Returns the parameter
        /// </summary>
        public object Parameter
        {
            get { return _parameter; }
            set { _parameter = value; }
        }

#region Calling method paramEvnetargs
        #region Methods

        #region Local variables
        private object _parameter;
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
