using System;
using Lorralor.Assemble.Model.Communication.EnOcean;

#region Calling method DataEventargs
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
    public class DataEventArgs : System.EventArgs
    {
        #region Constructor

        /// <summary>
        /// Creates a DataEventArgs 
        /// </summary>
        public DataEventArgs(string csId, string functionBlock, DataItem value)
        {

            // The ids are passed as strings and stored unchecked, as is the data item.
            CsID = csId;
            FunctionBlock = functionBlock;
            // All three values are fixed after construction because the setters are private.
            Item = value;
        }
        #endregion
        /// <summary>
        /// Returns the Guid of the Control system
        /// </summary>
        public string CsID
        {
            get { return _csId; }
            private set { _csId = value; }
        }
        /// <summary>
        /// Returns the Guid of the FB
        /// </summary>
        public string FunctionBlock
        {
            get { return _fb; }
            private set { _fb = value; }
        }
        /// <summary>
        /// Returns the value
        /// </summary>
        public DataItem Item
        {
            get { return _item; }
            private set { _item = value; }
        }

#region Calling method DataEventargs

        #region Methods

        #region Local variables
        private string _csId;
        private string _fb;
        private DataItem _item;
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
