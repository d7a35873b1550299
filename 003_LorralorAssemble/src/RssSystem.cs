using System;
using System.Runtime.Serialization;

namespace Lorralor.Assemble.Mobile.DataService
{
    /// <summary>
    /// A plant as the data service lists it (IDataService.GetSystems); the app also builds one for
    /// a schema it loaded directly.
    /// </summary>
    [DataContract]
    public class RssSystem
    {
        [DataMember]
        public Guid SystemID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public int SchemaVersion { get; set; }
        [DataMember]
        public DateTime LastChange { get; set; }
        [DataMember]
        public bool IsOnline { get; set; }
    }
}
