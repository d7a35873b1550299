using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using System.Timers;
using Android.App;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EventArgs;
using Lorralor.Assemble.Mobile.DataService;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;
using Timer = System.Timers.Timer;
using String = System.String;
using Cache = com.visualisierung.mobil.Cache;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    public class Connection
    {
        private static Connection instance;

        private Timer queryDataTimer = new Timer();
        private BackgroundWorker bw = new BackgroundWorker();
        private bool changed;
        private DateTime lastChanged;
        private int refreshTime = 1000;
        public DataServiceClient WebService;

        private Activity activity;
        private bool connected;
        private bool reportConnectionErrors = true;
        private object queryDataLock = new object();

        public Communication CommunicationClientTCP = new Communication();
        private List<Connector> writeConnectors = new List<Connector>();

        private Connection()
        {
            lastChanged = DateTime.Now.AddDays(-30);

            queryDataTimer.Elapsed += OnQueryDataTimerElapsed;
            queryDataTimer.AutoReset = false;
            queryDataTimer.Interval = refreshTime;

            bw.DoWork += BackgroudCallSetData;
            bw.RunWorkerCompleted += CallSetDataCompleted;

            CommunicationClientTCP.Client.SchemaReceived += CommunicationClientTCP_SchemaReceived;
            CommunicationClientTCP.RequestSchemaByIPFailed += CommunicationClient_RequestSchemaByIPFailed;
            CommunicationClientTCP.Client.Connected += CommunicationClientTCP_Connected;
        }

        public com.visualisierung.mobil.Cache Cache
        {
            get { return (com.visualisierung.mobil.Cache)Activity.Application; }
        }

        public static Connection GetInstance()
        {
            if (instance == null)
            {
                instance = new Connection();
            }

            return instance;
        }

        private void CommunicationClientTCP_Connected(object sender, EventArgs e)
        {
            if (Cache.GetInstance().VisualizationSchema != null)
            {
                CommunicationClientTCP.Client.Lower41Compatibility = Cache.GetInstance().VisualizationSchema.Version < 21;
            }
        }

        #region QueryData

        private void ViewData(List<ViewData> viewData)
        {
            foreach (ViewData data in viewData)
            {
                if (data.LastChange > lastChanged)
                {
                    lastChanged = data.LastChange;
                }

                Functionblock fb =
                    Cache.GetInstance().VisualizationSchema.FindFunctionblock(data.FunctionBlockID.ToString(StringDecoder.ec(743774161)));
                if(fb != null)
                {
                    if(data.FBAddress == UInt16.MaxValue)
                    {
                        if(data.Value.HasValue)
                        {
                            if (fb.ModeKey != (byte)data.Value.Value)
                            {
                                 fb.ModeKey = (byte)data.Value.Value;
                            }
                        }
                    }
                }

                Port port =
                    Cache.GetInstance().VisualizationSchema.FindPort(data.FunctionBlockID.ToString(StringDecoder.ec(743774161)), data.FBAddress);
                if (port != null)
                {
                    Connector conn = port.FindConnector(data.ConID);
                    if (conn != null)
                    {
                        Cache.GetInstance().MonitorEnter("ViewData");
                        try
                        {
                            if (data.Modus == 255)
                            {
                                if (conn.Value != data.Value)
                                {
                                    conn.Value = data.Value;
                                }
                                if (conn.ValueString != data.ValueString)
                                {
                                    conn.ValueString = data.ValueString;
                                }
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(data.ValueString))
                                {
                                    if (conn.ModusValuesString.ContainsKey(data.Modus))
                                    {
                                        conn.ModusValuesString[data.Modus] = data.ValueString;
                                    }
                                    else
                                    {
                                        conn.ModusValuesString.Add(data.Modus, data.ValueString);
                                    }
                                }
                                else
                                {
                                    if (conn.ModusValues.ContainsKey(data.Modus))
                                    {
                                        conn.ModusValues[data.Modus] = data.Value;
                                    }
                                    else
                                    {
                                        conn.ModusValues.Add(data.Modus, data.Value);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            Cache.GetInstance().MonitorExit("ViewData");
                        }
                    }
                }
            }
        }

        public void ViewChanged()
        {
            this.lastChanged = DateTime.Now.AddDays(-30);
            this.changed = true;
        }

        private void OnQueryDataTimerElapsed(ElapsedEventArgs e)
        {
            bool locked = Monitor.TryEnter(queryDataLock, 100);

            try
            {
                if (Cache.GetInstance().VisualizationSchema == null)
                {
                    StopQueryData();
                    return;
                }

                if (Activity == null || !(Activity is MainActivity))
                {
                    StopQueryData();
                    return;
                }

                if (!IsConnected())
                {
                    Connect();
                }
                else
                {
                    this.reportConnectionErrors = true;
                }

                List<ViewData> list;
                if (lastChanged == DateTime.MinValue || changed)
                {
                    list = WebService.GetViewData(Cache.GetInstance().UserToken.Key, Cache.GetInstance().UserToken.UserID.ToString(),
                        Cache.GetInstance().VisualizationSchema.ControlSystemId, Cache.GetInstance().CurrentView);
                    changed = false;
                }
                else
                {
                    list = WebService.GetViewDataChanged(Cache.GetInstance().UserToken.Key, Cache.GetInstance().UserToken.UserID.ToString(),
                        Cache.GetInstance().VisualizationSchema.ControlSystemId, Cache.GetInstance().CurrentView, lastChanged);
                }

                ViewData(list);
            }
            catch (UnauthorizedAccessException)
            {
                if (this.reportConnectionErrors)
                {
                    this.reportConnectionErrors = false;
                    Helper.PostToUiThread(String.Format(Activity.Resources.GetString(Resource.String.connectionToWebserviceLost)));
                }
                WebService.Close();
            }
            catch (WebException)
            {
                if (this.reportConnectionErrors)
                {
                    this.reportConnectionErrors = false;
                    Helper.PostToUiThread(String.Format(Activity.Resources.GetString(Resource.String.connectionToWebserviceLost)));
                }
                WebService.Close();
            }
            catch (Exception)
            {
                if (this.reportConnectionErrors)
                {
                    this.reportConnectionErrors = false;
                    Helper.PostToUiThread(String.Format(Activity.Resources.GetString(Resource.String.webserviceError)));
                }

                WebService.Close();
            }
            finally
            {
                if (Cache.GetInstance().VisualizationSchema != null)
                {
                    queryDataTimer.Start();
                }

                if (locked)
                {
                    Monitor.Exit(queryDataLock);
                }
            }

            if (!this.queryDataTimer.Enabled)
            {
                ViewChanged();
            }
        }

        #endregion

        #region Connect

        public Activity Activity
        {
            get { return activity; }
            set
            {
                activity = value;
                CommunicationClientTCP.Activity = value;
            }
        }

        public bool Connect()
        {
            Cache.GetInstance().MonitorEnter("Connect");
            try
            {
                if (Cache.GetInstance().DirectConnection)
                {
                    if (String.IsNullOrEmpty(Cache.GetInstance().IP))
                    {
                        return false;
                    }

                    this.connected = false;
                    Cache.GetInstance().ReadFilePath();

                    string path = Cache.GetInstance().VisualizationFile;
                    if (System.IO.File.Exists(Cache.GetInstance().VisualizationFile))
                    {
                        Helper.PostToUiThread(String.Format(Activity.Resources.GetString(Resource.String.loadSavedSchemaFile)));
                        Schema schema = LinkHelper.OpenSchema(path);
                        Guid id = new Guid(schema.ControlSystemId);

                        if (Cache.GetInstance().Schemas.ContainsKey(id))
                        {
                            Cache.GetInstance().Schemas[id] = schema;
                        }
                        else
                        {
                            Cache.GetInstance().Schemas.Add(new Guid(schema.ControlSystemId), schema);
                        }

                        this.connected = true;
                    }
                    else
                    {
                        Helper.PostToUiThread(String.Format(Activity.Resources.GetString(Resource.String.loadSchemaViaTCP)));
                        CommunicationClientTCP.WaitForSchema = true;
                        CommunicationClientTCP.Connect(Cache.GetInstance().IP, Cache.GetInstance().Port, Cache.GetInstance().Interval);
                    }
                    return true;
                }
                else
                {
                    if (!String.IsNullOrEmpty(Cache.GetInstance().WebserviceUrl) && !String.IsNullOrEmpty(Cache.GetInstance().WebserviceUser) &&
                        !String.IsNullOrEmpty(Cache.GetInstance().WebservicePassword))
                    {
                        CreateDataServiceClient();
                        Cache.GetInstance().UserToken = WebService.Login(Cache.GetInstance().WebserviceUser, Cache.GetInstance().WebservicePassword);
                        if (Cache.GetInstance().UserToken != null)
                        {
                            Cache.GetInstance().IsGuest = Cache.GetInstance().UserToken.RoleID == 5;
                            Cache.GetInstance().IsExpertMode = Cache.GetInstance().UserToken.RoleID < 4;

                            global::Android.Content.ISharedPreferencesEditor editor2 = Cache.GetInstance().PublicPreferences.Edit();
                            editor2.PutBoolean("IsExpertMode", Cache.GetInstance().IsExpertMode);
                            editor2.Commit();

                            return true;
                        }
                    }

                    return false;
                }
            }
            finally
            {
                Cache.GetInstance().MonitorExit("Connect");
            }
        }

        void CommunicationClientTCP_SchemaReceived(object sender, SchemaEventArgs e)
        {
            com.visualisierung.mobil.Cache Cache = com.visualisierung.mobil.Cache.GetInstance();
            try
            {
                if (e.Schema != null)
                {
                    Helper.PostToUiThread(String.Format(Activity.Resources.GetString(Resource.String.schemaPassed)));
                }
                else
                {
                    Helper.PostToUiThread(String.Format(Activity.Resources.GetString(Resource.String.schemaFetchFailed)));
                }

                CommunicationClientTCP.WaitForSchema = false;
                CommunicationClientTCP.Disconnect();
                Thread.Sleep(300);

                if (e.Schema != null)
                {
                    Guid id = new Guid(e.Schema.ControlSystemId);

                    if (Cache.Schemas.ContainsKey(id))
                    {
                        Cache.Schemas[id] = e.Schema;
                    }
                    else
                    {
                        Cache.Schemas.Add(new Guid(e.Schema.ControlSystemId), e.Schema);
                    }
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                this.connected = true;
            }
        }

        private void CommunicationClient_RequestSchemaByIPFailed(object sender)
        {
            CommunicationClientTCP.Disconnect();
            this.connected = true;
        }

        public bool IsConnected()
        {
            Cache.GetInstance().MonitorEnter("IsConnected");
            try
            {
                if (Cache.GetInstance().DirectConnection)
                {
                    return CommunicationClientTCP.IsConnected;
                }
                else
                {
                    return (Cache.GetInstance().UserToken != null) && (WebService.State == CommunicationState.Opened);
                }
            }
            finally
            {
                Cache.GetInstance().MonitorExit("IsConnected");
            }
        }

        public void Disconnect()
        {
            Cache.GetInstance().MonitorEnter("Disconnect");
            try
            {
                if (Cache.GetInstance().DirectConnection)
                {
                    CommunicationClientTCP.Disconnect();
                }
            }
            finally
            {
                Cache.GetInstance().MonitorExit("Disconnect");
            }
        }

        #endregion

        #region Functions

        public List<RssSystem> GetSystems()
        {
            List<RssSystem> list = new List<RssSystem>();
            if (Cache.GetInstance().DirectConnection)
            {
                // Waiting for Schema Response -> timeout not needed
                while (!this.connected)
                {
                    Thread.Sleep(200);
                }

                try
                {
                    Schema schema = Cache.GetInstance().Schemas.First().Value;
                    RssSystem system = new RssSystem();
                    system.Name = schema.Name;
                    system.SystemID = new Guid(schema.ControlSystemId);
                    system.LastChange = schema.Created;

                    list.Add(system);
                }
                catch (Exception ex)
                {
                    Helper.PostToUiThread(Activity.Resources.GetString(Resource.String.noSchemaAvailable));
                }
            }
            else
            {
                try
                {
                    foreach (RssSystem system in WebService.GetSystems(Cache.GetInstance().UserToken.Key, Cache.GetInstance().UserToken.UserID.ToString()))
                    {
                        if (system.SchemaVersion >= 15)
                        {
                            list.Add(system);
                        }
                    }
                }
                catch (WebException)
                {
                    Helper.PostToUiThread(String.Format(Activity.Resources.GetString(Resource.String.connectionToWebserviceLost)));
                }
                catch (UnauthorizedAccessException)
                {
                    Helper.PostToUiThread(String.Format(Activity.Resources.GetString(Resource.String.connectionToWebserviceLost)));
                }
                catch (Exception)
                {
                    Helper.PostToUiThread(String.Format(Activity.Resources.GetString(Resource.String.outdatedVersion)));
                }
            }

            return list;
        }

        public void SetSchema(Guid systemID, DateTime lastChange)
        {
            try
            {
                if (Cache.GetInstance().DirectConnection)
                {
                    Schema schema = null;

                    if (Cache.GetInstance().Schemas.ContainsKey(systemID))
                    {
                        schema = Cache.GetInstance().Schemas[systemID];
                    }

                    if (Cache.GetInstance().CacheSystems)
                    {
                        if (schema != null)
                        {
                            if (schema.Created < lastChange)
                            {
                                Cache.GetInstance().Schemas.Remove(systemID);
                                schema = null;
                            }
                        }
                    }
                    else
                    {
                        if (schema != null)
                        {
                            Cache.GetInstance().Schemas.Remove(systemID);
                            schema = null;
                        }
                    }

                    // A removed schema is loaded again, from the saved file or the runtime.
                    if (schema == null && Connect())
                    {
                        while (!this.connected)
                        {
                            Thread.Sleep(200);
                        }

                        Cache.GetInstance().Schemas.TryGetValue(systemID, out schema);
                    }

                    if (schema != null)
                    {
                        schema.Initialize();
                        schema.ResetChanges();

                        Cache.GetInstance().VisualizationSchema = schema;
                    }
                }
                else
                {
                    Schema schema = null;

                    if (Cache.GetInstance().Schemas.ContainsKey(systemID))
                    {
                        schema = Cache.GetInstance().Schemas[systemID];
                    }

                    if (!Cache.GetInstance().CacheSystems || schema == null || schema.Created < lastChange)
                    {
                        byte[] data = null;
                        if (Cache.GetInstance().FileExists(systemID, lastChange))
                        {
                            WebService.BeginGetSchema(Cache.GetInstance().UserToken.Key, Cache.GetInstance().UserToken.UserID.ToString(),
                                systemID.ToString(), null, null);
                            data = Cache.GetInstance().ReadFile(systemID);
                        }
                        else
                        {
                            data = WebService.GetSchema(Cache.GetInstance().UserToken.Key, Cache.GetInstance().UserToken.UserID.ToString(),
                                systemID.ToString());
                        }

                        if (data != null && data.Length > 0)
                        {
                            schema = LinkHelper.OpenVisualization(data);

                            if (Cache.GetInstance().Schemas.ContainsKey(systemID))
                            {
                                Cache.GetInstance().Schemas[systemID] = schema;
                            }
                            else
                            {
                                Cache.GetInstance().Schemas.Add(systemID, schema);
                            }

                            Cache.GetInstance().SaveFile(schema, data);
                        }
                    }

                    if (schema != null)
                    {
                        schema.Initialize();
                        schema.ResetChanges();

                        Cache.GetInstance().VisualizationSchema = schema;
                    }
                }
            }
            catch (WebException)
            {
                Helper.PostToUiThread(String.Format(Activity.Resources.GetString(Resource.String.connectionToWebserviceLost)));
            }
            catch (UnauthorizedAccessException)
            {
                Helper.PostToUiThread(String.Format(Activity.Resources.GetString(Resource.String.connectionToWebserviceLost)));
            }
            catch (Exception)
            {
                Helper.PostToUiThread(String.Format(Activity.Resources.GetString(Resource.String.schemaLoadFailed), systemID));
            }
        }

        public void SendChanges()
        {
            if (Cache.GetInstance().IsFreeVersion)
            {
                return;
            }

            if (Cache.GetInstance().IsGuest)
            {
                return;
            }

            if (Cache.GetInstance().DirectConnection)
            {
                CommunicationClientTCP.SendSchema();
            }
            else
            {
                bw.RunWorkerAsync();
            }
        }

        public bool SendNetworkSettings(NetworkConfiguration config)
        {
            if (!Cache.GetInstance().DirectConnection)
            {
                return false;
            }

            return CommunicationClientTCP.SendNetworkSettings(config);
        }

        public bool SendTimeSettings(DateTime config)
        {
            if (!Cache.GetInstance().DirectConnection)
            {
                return false;
            }

            return CommunicationClientTCP.SendTimeSettings(config);
        }

        public bool SendBusSlaveSettings()
        {
            if (Cache.GetInstance().DirectConnection)
            {
                CommunicationClientTCP.SendBusSlave();
                return true;
            }
            else
            {
                return false;
            }
        }

        private void CallSetData()
        {
            Cache.GetInstance().MonitorEnter("CallSetData");
            try
            {
                SearchChanges(Cache.GetInstance().VisualizationSchema.Functionblock);
            }
            finally
            {
                Cache.GetInstance().MonitorExit("CallSetData");
            }

            foreach (Connector connector in writeConnectors)
            {
                String value = String.Empty;
                if (connector.ValueType == 12)
                {
                    value = connector.NewValueString;
                    if (!WebService.SetDataString(Cache.GetInstance().UserToken.Key, Cache.GetInstance().UserToken.UserID.ToString(),
                        Cache.GetInstance().VisualizationSchema.ControlSystemId, connector.Port.FBGuid,
                        connector.Port.FBAddress, connector.ConId, value))
                    {
                        Helper.PostToUiThread(String.Format(Activity.Resources.GetString(Resource.String.communicationProblem)));
                    }
                }
                else
                {
                    if (connector.NewValue != null)
                    {
                        value = ((double)connector.NewValue).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }

                    if (
                        !WebService.SetData(Cache.GetInstance().UserToken.Key, Cache.GetInstance().UserToken.UserID.ToString(),
                            Cache.GetInstance().VisualizationSchema.ControlSystemId, connector.Port.FBGuid,
                            connector.Port.FBAddress, connector.ConId, value))
                    {
                        Helper.PostToUiThread(String.Format(Activity.Resources.GetString(Resource.String.communicationProblem)));
                    }
                }
            }
        }

        private void SearchChanges(Functionblock fb)
        {
            foreach (Port port in fb.Ports)
            {
                foreach (Connector connector in port.Connectors)
                {
                    if (((connector.NewValue != connector.Value)) || (connector.ForceSend && connector.ButtonClicked) || 
                        (!String.IsNullOrEmpty(connector.NewValueString) && connector.NewValueString != connector.ValueString))
                    {
                        writeConnectors.Add(connector);
                    }
                }
            }

            foreach (Functionblock fbChild in fb.Functionblocks)
            {
                SearchChanges(fbChild);
            }
        }

        #endregion

        #region TCP

        public void QueryData()
        {
            if (Cache.GetInstance().DirectConnection)
            {
                CommunicationClientTCP.Connect(Cache.GetInstance().IP, Cache.GetInstance().Port, Cache.GetInstance().Interval);
                if (Cache.GetInstance().KioskMode)
                {
                    CommunicationClientTCP.StartWatchdog();
                }
            }
            else
            {
                if (!this.queryDataTimer.Enabled)
                {
                    this.queryDataTimer.Interval = this.refreshTime;
                    this.changed = true;

                    queryDataTimer.Start();
                }
            }
        }

        public void StopQueryData()
        {
            if (Cache.GetInstance().DirectConnection)
            {
                if (Cache.GetInstance().KioskMode)
                {
                    CommunicationClientTCP.StopWatchdog();
                }
                CommunicationClientTCP.Disconnect();
            }
            else
            {
                queryDataTimer.Stop();
            }
        }

        #endregion

        private void CreateDataServiceClient()
        {
            TimeSpan openTimeout = new TimeSpan(0, 2, 0);
            TimeSpan closeTimeout = new TimeSpan(0, 0, 10);

#pragma warning disable
            BasicHttpBinding binding = null;
            if (Cache.GetInstance().UseHttps)
            {
                binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            }
            else
            {
                binding = new BasicHttpBinding(BasicHttpSecurityMode.None);
            }
#pragma warning restore

            binding.TransferMode = TransferMode.StreamedResponse;

            binding.ReceiveTimeout = openTimeout;
            binding.SendTimeout = closeTimeout;
            binding.CloseTimeout = closeTimeout;
            binding.OpenTimeout = closeTimeout;
            binding.MaxBufferPoolSize = 2147483647;
            binding.MaxBufferSize = int.MaxValue;
            binding.MaxReceivedMessageSize = 2147483647;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            binding.ReaderQuotas.MaxDepth = int.MaxValue;
            binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;

            EndpointAddress endpoint = new EndpointAddress(Cache.GetInstance().WebserviceUrl);
            WebService = new DataServiceClient(binding, endpoint);
            WebService.InnerChannel.OperationTimeout = openTimeout;
        }

        private void OnQueryDataTimerElapsed(object sender, ElapsedEventArgs e)
        {
            OnQueryDataTimerElapsed(e);
        }

        private void BackgroudCallSetData(object sender, DoWorkEventArgs e)
        {
            CallSetData();
        }

        private void CallSetDataCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Helper.PostToUiThread(String.Format(Activity.Resources.GetString(Resource.String.communicationProblem)));
            }

            writeConnectors.Clear();
        }
    }
}
