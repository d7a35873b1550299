using System;
using Lorralor.Assemble.Model.Communication.EnOcean;

#region Calling method FullConfigEventArgs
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
    public class FullConfigEventArgs : System.EventArgs
    {
        #region Constructor

        /// <summary>
        /// Creates a FullConfigEventArgs 
        /// </summary>
        public FullConfigEventArgs(ConfigPack value)
        {
            // The whole configuration pack is carried unchanged, and it cannot be replaced after
            // construction.
            Item = value;
        }
        #endregion
        /// <summary>
        /// Returns the value of the item
        /// </summary>
        public ConfigPack Item
        {
            get { return _item; }
            private set { _item = value; }
        }

#region Calling method FullConfigEventArgs

        #region Methods

        #region Local variables
        private ConfigPack _item;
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
