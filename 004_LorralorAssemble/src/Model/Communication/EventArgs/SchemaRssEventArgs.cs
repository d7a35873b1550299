using System;
using Lorralor.Assemble.ViewModel.Visualization;

#region Calling method SchemaRssEventArgs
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
    public class SchemaRssEventArgs : System.EventArgs
    {
        #region Constructor

        /// <summary>
        /// Creates a SchemaRssEventArgs 
        /// </summary>
        public SchemaRssEventArgs()
        {

        }
        #endregion


    }
}
#endregion
