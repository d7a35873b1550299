using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Communication.Interfaces;

namespace Lorralor.Assemble.Model.Communication.OpcXml
{
    /// <summary>
    /// OPC XML-DA client of the OpcXml ports: the interface's IP setting holds the server URL.
    /// A port reads its items on each poll, or, with Subscribe set, through a subscription whose
    /// poll thread hands changes to the connectors.
    /// </summary>
    public class OpcXmlComPort : IComPortMfc
    {
        private CommunicationInterface _connectInfo;
        private OpcXmlServerMgr _sm;
        private bool _trace;
        private readonly Dictionary<OpcXmlPortMfc, OpcXmlSubscriptionMgr> _subscriptions = new Dictionary<OpcXmlPortMfc, OpcXmlSubscriptionMgr>();

        public bool Trace
        {
            get { return _trace; }
            set
            {
                _trace = value;
                if (_sm != null)
                    _sm.Trace = value;
            }
        }

        public CommunicationInterface ConnectInfo { get { return _connectInfo; } set { _connectInfo = value; } }

        #region Connect
        public ResultInfo Connect()
        {
            return Connect(ConnectInfo);
        }

        public ResultInfo Connect(CommunicationInterface oConnectInfo)
        {
            _connectInfo = oConnectInfo;
            if (_connectInfo == null)
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "Connection" }, true);
            Disconnect();
            int timeout = _connectInfo.GetIntSetting(InterfaceSettingIndex.ReceiveTimeout, 5000);
            _sm = new OpcXmlServerMgr(_connectInfo.GetStringSetting(InterfaceSettingIndex.IP), timeout > 0 ? timeout : 5000);
            _sm.Trace = _trace;
            return _sm.Connect();
        }

        public ResultInfo Disconnect()
        {
            lock (_subscriptions)
            {
                foreach (OpcXmlSubscriptionMgr s in _subscriptions.Values)
                    s.CancelSubscription(_sm.Timeout);
                _subscriptions.Clear();
            }
            if (_sm != null)
            {
                _sm.Dispose();
                _sm = null;
            }
            return ResultInfo.OK;
        }

        public ResultInfo ReConnect()
        {
            if (_sm != null && _sm.IsConnected)
                return ResultInfo.OK;
            if (_sm != null)
                return _sm.Connect();
            return Connect(_connectInfo);
        }

        public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
        {
            return Connect(oConnectInfo);
        }
        #endregion

        #region Modul
        public ResultInfo Initialize(SchemaMfc schema)
        {
            return ResultInfo.OK;
        }

        /// <summary>
        /// Ends the subscriptions of the module's ports; the next poll starts them anew with the
        /// current settings.
        /// </summary>
        public ResultInfo InitializeModul(AnyModulMfc modul)
        {
            lock (_subscriptions)
            {
                foreach (OpcXmlPortMfc p in new List<OpcXmlPortMfc>(_subscriptions.Keys))
                {
                    if (p.Modul == modul)
                    {
                        _subscriptions[p].CancelSubscription(_sm.Timeout);
                        _subscriptions.Remove(p);
                    }
                }
            }
            return ResultInfo.OK;
        }

        public ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            return InitializeModul(modul);
        }

        public ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
        {
            throw new NotSupportedException();
        }

        public ResultInfo GetModulType(int timeout, ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            throw new NotSupportedException();
        }

        public ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            throw new NotSupportedException();
        }

        public ResultInfo ResetModul(ulong iAddress)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region Port
        public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            return GetPortValue(port);
        }

        public ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            OpcXmlPortMfc p = port as OpcXmlPortMfc;
            if (p == null)
                return new ResultInfo(SystemMessageId.InvalidPortType);
            ResultInfo ri = ReConnect();
            if (!ri.CanContinue)
                return ri;
            IOpcXmlItem[] items = p.Config.GetAllReadConnectors(p.MultiInputs).ToArray();
            if (items.Length == 0)
                return ResultInfo.OK;

            if (p.Subscribe.Value.HasValueGT0)
            {
                lock (_subscriptions)
                {
                    OpcXmlSubscriptionMgr s;
                    if (_subscriptions.TryGetValue(p, out s) && s.Subscribed)
                        return ResultInfo.OK;
                    s = new OpcXmlSubscriptionMgr(_sm, p.FBAddress + "||" + p.MAddress, items, p);
                    _subscriptions[p] = s;
                    int hold = p.HoldTime.Value.HasValue ? (int)p.HoldTime.Value.Value : 0;
                    int sampling = p.SamplingRate.Value.HasValue ? (int)p.SamplingRate.Value.Value : 0;
                    return s.Subscribe(hold, hold, sampling);
                }
            }
            return new OpcXmlReadMgr(_sm, p.FBAddress + "||" + p.MAddress, items).Read();
        }

        public ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            OpcXmlPortMfc p = port as OpcXmlPortMfc;
            if (p == null)
                return new ResultInfo(SystemMessageId.InvalidPortType);
            ResultInfo ri = ResultInfo.OK;
            foreach (PortConnector c in p.MultiInputs)
            {
                OpcXmlPortMfc.OpcXmlPortConnector oc = c as OpcXmlPortMfc.OpcXmlPortConnector;
                if (oc != null && oc.IsInput && oc.SubIndex == 0)
                    ri = ResultInfo.Add(ri, SetPortValue(port, c));
            }
            return ri;
        }

        /// <summary>
        /// Writes the item of the connector with all its connectors.
        /// </summary>
        public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            OpcXmlPortMfc p = port as OpcXmlPortMfc;
            OpcXmlPortMfc.OpcXmlPortConnector c = connector as OpcXmlPortMfc.OpcXmlPortConnector;
            if (p == null || c == null)
                return new ResultInfo(SystemMessageId.InvalidPortType);
            ResultInfo ri = ReConnect();
            if (!ri.CanContinue)
                return ri;
            int first = c.ConID - (byte)OpcXmlPortMfc.Connectors.MultiInputs - c.SubIndex;
            PortConnector[] connectors = new PortConnector[c.Config.ItemCount];
            Array.Copy(p.MultiInputs, first, connectors, 0, connectors.Length);
            return new OpcXmlWriteMgr(_sm, c.GetClientId(), new IOpcXmlItem[] { new OpcItemConnector(c.Config, connectors) }).Write();
        }

        public ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        public ResultInfo GetPortConfig(BasicPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        public ResultInfo SetPortMode(KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        public ResultInfo GetPortMode(KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }
        #endregion

        /// <summary>
        /// One Read of the given items; client handles are the item indexes.
        /// </summary>
        private class OpcXmlReadMgr : OpcXmlItemMgr
        {
            private OpcXmlServerMgr m_opcSM;
            private RequestOptions m_requestOption = new RequestOptions();
            private ReadRequestItemList m_requestItems = new ReadRequestItemList();

            public OpcXmlReadMgr(OpcXmlServerMgr opcSM, string clientId, IOpcXmlItem[] theItems)
            {
                m_opcSM = opcSM;
                m_requestOption.ClientRequestHandle = clientId;
                m_requestOption.ReturnItemTime = true;
                m_requestOption.ReturnItemName = true;
                m_requestOption.ReturnItemPath = true;
                SetItems(theItems);
                m_requestItems.Items = new ReadRequestItem[theItems.Length];
                for (int i = 0; i < theItems.Length; i++)
                {
                    m_requestItems.Items[i] = new ReadRequestItem();
                    m_requestItems.Items[i].ItemName = theItems[i].ItemName;
                    m_requestItems.Items[i].ItemPath = theItems[i].ItemPath;
                    m_requestItems.Items[i].ClientItemHandle = i.ToString();
                }
            }

            public ResultInfo Read()
            {
                try
                {
                    ReplyItemList values;
                    OPCError[] errors;
                    ReplyBase result = m_opcSM.OpcService.Read(m_requestOption, m_requestItems, m_opcSM.Timeout, out values, out errors);
                    if (m_opcSM.CheckReplyResult(result, errors))
                    {
                        ValueChanges(values.Items);
                        return ResultInfo.OK;
                    }
                    CommunicationError();
                    return m_opcSM.GetResultInfo(result, errors);
                }
                catch (Exception exc)
                {
                    CommunicationError();
                    m_opcSM.CheckErrorType(exc);
                    return new ResultInfo(exc);
                }
            }
        }
    }
}
