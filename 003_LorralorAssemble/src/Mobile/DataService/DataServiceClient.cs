using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Lorralor.Assemble.Mobile.DataService
{
    /// <summary>
    /// Client of the visualization web service (contract IDataService). The view data come back as
    /// lists, as the app's client was generated with List collections.
    /// </summary>
    public partial class DataServiceClient : ClientBase<IDataService>
    {
        public DataServiceClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public User Login(string username, string password)
        {
            return Channel.Login(username, password);
        }

        public RssSystem[] GetSystems(string key, string userid)
        {
            return Channel.GetSystems(key, userid);
        }

        public byte[] GetSchema(string key, string userid, string csid)
        {
            return Channel.GetSchema(key, userid, csid);
        }

        public IAsyncResult BeginGetSchema(string key, string userid, string csid, AsyncCallback callback, object asyncState)
        {
            return Channel.BeginGetSchema(key, userid, csid, callback, asyncState);
        }

        public List<ViewData> GetViewData(string key, string userid, string csid, string viewid)
        {
            return new List<ViewData>(Channel.GetViewData(key, userid, csid, viewid));
        }

        public List<ViewData> GetViewDataChanged(string key, string userid, string csid, string viewid, DateTime lastchange)
        {
            return new List<ViewData>(Channel.GetViewDataChanged(key, userid, csid, viewid, lastchange));
        }

        public bool SetData(string key, string userid, string csid, string fbguid, ushort fbaddress, byte conId, string value)
        {
            return Channel.SetData(key, userid, csid, fbguid, fbaddress, conId, value);
        }

        public bool SetDataString(string key, string userid, string csid, string fbguid, ushort fbaddress, byte conId, string value)
        {
            return Channel.SetDataString(key, userid, csid, fbguid, fbaddress, conId, value);
        }
    }

    [DataContract]
    public class User
    {
        [DataMember] public string Key { get; set; }
        [DataMember] public Guid UserID { get; set; }
        [DataMember] public int RoleID { get; set; }
    }

    [DataContract]
    public class ViewData
    {
        [DataMember] public DateTime LastChange { get; set; }
        [DataMember] public Guid FunctionBlockID { get; set; }
        [DataMember] public ushort FBAddress { get; set; }
        [DataMember] public byte ConID { get; set; }
        [DataMember] public byte Modus { get; set; }
        [DataMember] public double? Value { get; set; }
        [DataMember] public string ValueString { get; set; }
    }

    [DataContract]
    public class Message
    {
    }
}
