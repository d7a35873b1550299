using System;
using Lorralor.Assemble.Model.Communication.EnOcean;

#region Calling method Configeventargs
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
    public class ConfigEventArgs : System.EventArgs
    {
        #region Constructor

        /// <summary>
        /// Creates a ConfigEventArgs 
        /// </summary>
        public ConfigEventArgs(ConfigItem value)
        {
            // The item is stored as given, and the property cannot be changed after construction.
            Item = value;
        }
        #endregion

        /// <summary>
        /// Returns the value of the item
        /// </summary>
        public ConfigItem Item
        {
            get { return _item; }
            private set { _item = value; }
        }

#region Calling method ConfigEventArgs
        #region Methods

        #region Local variables
        private ConfigItem _item;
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
