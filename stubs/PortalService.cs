// Stands in for the portal's data service (WCF contract IDataService, 003 src/IDataService.cs) that the app reaches in
// connection type 4: a ServiceHost over BasicHttpBinding on 127.0.0.1 serving the users, plants, schema files and values
// it is given. Login hands out a session key the other calls must bring; a value set through SetData/SetDataString is
// stored with the time it arrived, so GetViewDataChanged hands it to every client.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Lorralor.Assemble.Mobile.DataService;

namespace Lorralor.Assemble.Stubs
{
    /// <summary>The operations of IDataService the app calls, as the service side of the same SOAP actions.</summary>
    [ServiceContract(Name = "IDataService")]
    public interface IPortal
    {
        [OperationContract] User Login(string username, string password);
        [OperationContract] RssSystem[] GetSystems(string key, string userid);
        [OperationContract] byte[] GetSchema(string key, string userid, string csid);
        [OperationContract] ViewData[] GetViewData(string key, string userid, string csid, string viewid);
        [OperationContract] ViewData[] GetViewDataChanged(string key, string userid, string csid, string viewid, DateTime lastchange);
        [OperationContract] bool SetData(string key, string userid, string csid, string fbguid, ushort fbaddress, byte conId, string value);
        [OperationContract] bool SetDataString(string key, string userid, string csid, string fbguid, ushort fbaddress, byte conId, string value);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class PortalService : IPortal, IDisposable
    {
        private readonly ServiceHost host;
        private readonly Dictionary<string, KeyValuePair<string, User>> accounts = new Dictionary<string, KeyValuePair<string, User>>();
        private readonly List<User> sessions = new List<User>();
        private readonly Dictionary<Guid, RssSystem> systems = new Dictionary<Guid, RssSystem>();
        private readonly Dictionary<Guid, byte[]> schemas = new Dictionary<Guid, byte[]>();
        private readonly Dictionary<Guid, List<ViewData>> values = new Dictionary<Guid, List<ViewData>>();

        public string Url { get; }

        public PortalService()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/DataService.svc";
            free.Stop();
            host = new ServiceHost(this, new Uri(Url));
            host.AddServiceEndpoint(typeof(IPortal), new BasicHttpBinding(), "");
            host.Open();
        }

        public void Dispose() => host.Close();

        public void AddUser(string name, string password, int roleId)
        {
            lock (accounts) accounts[name] = new KeyValuePair<string, User>(password, new User { UserID = Guid.NewGuid(), RoleID = roleId });
        }

        /// <summary>Adds a plant, or gives it a new schema file keeping its values.</summary>
        public void AddSystem(RssSystem system, byte[] schema)
        {
            lock (values)
            {
                systems[system.SystemID] = system;
                schemas[system.SystemID] = schema;
                if (!values.ContainsKey(system.SystemID)) values[system.SystemID] = new List<ViewData>();
            }
        }

        /// <summary>A value of the plant's connector (modus 255: the value itself) as it reaches the portal.</summary>
        public void SetValue(Guid csid, Guid fb, ushort fbAddress, byte conId, byte modus, double? value, string text)
        {
            lock (values)
            {
                ViewData data = values[csid].FirstOrDefault(v => v.FunctionBlockID == fb && v.FBAddress == fbAddress && v.ConID == conId && v.Modus == modus);
                if (data == null) values[csid].Add(data = new ViewData { FunctionBlockID = fb, FBAddress = fbAddress, ConID = conId, Modus = modus });
                data.Value = value;
                data.ValueString = text;
                data.LastChange = DateTime.Now;
            }
        }

        public ViewData[] Values(Guid csid)
        {
            lock (values) return values[csid].ToArray();
        }

        private void Session(string key, string userid)
        {
            lock (accounts)
                if (!sessions.Any(u => u.Key == key && u.UserID.ToString() == userid))
                    throw new FaultException("unknown session");
        }

        public User Login(string username, string password)
        {
            lock (accounts)
            {
                KeyValuePair<string, User> account;
                if (username == null || !accounts.TryGetValue(username, out account) || account.Key != password) return null;
                var user = new User { Key = Guid.NewGuid().ToString("N"), UserID = account.Value.UserID, RoleID = account.Value.RoleID };
                sessions.Add(user);
                return user;
            }
        }

        public RssSystem[] GetSystems(string key, string userid)
        {
            Session(key, userid);
            lock (values) return systems.Values.ToArray();
        }

        public byte[] GetSchema(string key, string userid, string csid)
        {
            Session(key, userid);
            lock (values) return schemas[new Guid(csid)];
        }

        public ViewData[] GetViewData(string key, string userid, string csid, string viewid)
        {
            Session(key, userid);
            return Values(new Guid(csid));
        }

        public ViewData[] GetViewDataChanged(string key, string userid, string csid, string viewid, DateTime lastchange)
        {
            Session(key, userid);
            return Values(new Guid(csid)).Where(v => v.LastChange > lastchange).ToArray();
        }

        public bool SetData(string key, string userid, string csid, string fbguid, ushort fbaddress, byte conId, string value)
        {
            Session(key, userid);
            SetValue(new Guid(csid), new Guid(fbguid), fbaddress, conId, 255, string.IsNullOrEmpty(value) ? (double?)null : double.Parse(value, CultureInfo.InvariantCulture), null);
            return true;
        }

        public bool SetDataString(string key, string userid, string csid, string fbguid, ushort fbaddress, byte conId, string value)
        {
            Session(key, userid);
            SetValue(new Guid(csid), new Guid(fbguid), fbaddress, conId, 255, null, value);
            return true;
        }
    }
}
