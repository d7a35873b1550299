using System;

#region Calling method FlagEvnetArgs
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
    public class FlagEventArgs : System.EventArgs
    {
        #region Constructor

        /// <summary>
        /// Creates a FlagEventArgs
        /// </summary>
        public FlagEventArgs(bool value)
        {
            // The flag is fixed after construction because the setter is private.
            Flag = value;
        }
        #endregion
        /// <summary>
        /// Returns the flag
        /// </summary>
        public bool Flag
        {
            get { return _flag; }
            private set { _flag = value; }
        }

#region Calling method FlagEvnetArgs
        #region Methods

        #region Local variables
        private bool _flag;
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
