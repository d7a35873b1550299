using System;
using Lorralor.Assemble.Model.Points;

#region Calling method PointsEventArgs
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
    public class PointsEventArgs : System.EventArgs
    {
        #region Constructor

        /// <summary>
        /// Creates a PointsEventArgs 
        /// </summary>
        public PointsEventArgs(PointsInformation points)
        {
            // The points are stored as given and cannot be replaced after construction.
            Points = points;
        }
        #endregion
        /// <summary>
        /// Returns the points from the schema file
        /// </summary>
        public PointsInformation Points
        {
            get { return _points; }
            private set { _points = value; }
        }

#region Calling method PointsEventArgs
        #region Methods

        #region Local variables
        private PointsInformation _points;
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
