using System;
using Lorralor.Assemble.Model.Communication.EnOcean;

#region Calling method MessageEventArgs
namespace Lorralor.Assemble.Model.Communication.EventArgs
{
    /// <summary>
    /// Class for Messages
    /// </summary>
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
    public class MessageEventArgs : System.EventArgs
    {
        #region Constructor

        /// <summary>
        /// Creates a MessageEventArgs 
        /// </summary>
        public MessageEventArgs(Guid functionBlock, MessageItem item)
        {
            // The function block is identified by Guid here, while DataEventArgs uses a string.
            FunctionBlock = functionBlock;
            // Both values are fixed after construction because the setters are private.
            Item = item;
        }
        #endregion
        /// <summary>
        /// Returns the Guid of the functionBlock
        /// </summary>
        public Guid FunctionBlock
        {
            get { return _fb; }
            private set { _fb = value; }
        }
        /// <summary>
        /// Returns the message item
        /// </summary>
        public MessageItem Item
        {
            get { return _item; }
            private set { _item = value; }
        }

#region Calling method MessageEventArgs
        #region Methods

        #region Local variables
        private Guid _fb;
        private MessageItem _item;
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
