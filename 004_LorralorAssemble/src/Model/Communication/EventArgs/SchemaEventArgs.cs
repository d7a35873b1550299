using System;
using Lorralor.Assemble.ViewModel.Visualization;

#region Calling method SchemaEventArgs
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
    public class SchemaEventArgs : System.EventArgs
    {
        #region Constructor

        /// <summary>
        /// Creates a SchemaEventArgs 
        /// </summary>
        public SchemaEventArgs(Schema schema)
        {
            // The schema is stored as given and cannot be replaced after construction.
            Schema = schema;
        }
        #endregion
        /// <summary>
        /// Returns the schema
        /// </summary>
        public Schema Schema
        {
            get { return _schema; }
            private set { _schema = value; }
        }

#region Calling method SchemaEventArgs
        #region Methods

        #region Local variables
        private Schema _schema;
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
