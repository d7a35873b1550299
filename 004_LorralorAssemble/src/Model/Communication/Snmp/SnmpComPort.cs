using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Communication.Interfaces;

namespace Lorralor.Assemble.Model.Communication.Snmp
{
    /// <summary>
    /// SNMP v2c manager: Get/Set of the port's variables at the agent named by the interface
    /// (IP, Port, default 161; community in Custom1, default "public").
    /// </summary>
    public class SnmpComPort : IComPortMfc
    {
        private const byte PDU_GET = 0xA0;
        private const byte PDU_RESPONSE = 0xA2;
        private const byte PDU_SET = 0xA3;

        private CommunicationInterface _connectInfo;
        private UdpClient _udp;
        private IPEndPoint _agent;
        private string _community = "public";
        private int _requestId = Environment.TickCount & 0x7FFF;
        private bool _trace;
        private readonly object _lock = new object();

        public bool Trace { get { return _trace; } set { _trace = value; } }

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
            try
            {
                lock (_lock)
                {
                    Disconnect();
                    int port = _connectInfo.GetIntSetting(InterfaceSettingIndex.Port, 161);
                    int timeout = _connectInfo.GetIntSetting(InterfaceSettingIndex.ReceiveTimeout, 2000);
                    string community = _connectInfo.GetStringSetting(InterfaceSettingIndex.Custom1);
                    if (!String.IsNullOrEmpty(community))
                        _community = community;
                    _agent = new IPEndPoint(Dns.GetHostAddresses(_connectInfo.GetStringSetting(InterfaceSettingIndex.IP))[0], port > 0 ? port : 161);
                    _udp = new UdpClient(_agent.AddressFamily);
                    _udp.Client.ReceiveTimeout = timeout > 0 ? timeout : 2000;
                }
                return ResultInfo.OK;
            }
            catch (Exception e)
            {
                return new ResultInfo(e, new string[] { "SnmpComPort.Connect" });
            }
        }

        public ResultInfo Disconnect()
        {
            lock (_lock)
            {
                if (_udp != null)
                {
                    _udp.Close();
                    _udp = null;
                }
            }
            return ResultInfo.OK;
        }

        public ResultInfo ReConnect()
        {
            if (_udp != null)
                return ResultInfo.OK;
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

        public ResultInfo InitializeModul(AnyModulMfc modul)
        {
            return ResultInfo.OK;
        }

        public ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            return ResultInfo.OK;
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
        public ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            SnmpPortMfc p = port as SnmpPortMfc;
            if (p == null)
                return new ResultInfo(SystemMessageId.InvalidPortType);
            ResultInfo ri = ResultInfo.OK;
            for (int i = 0; i < p.MultiInputs.Length && i < p.Config.Items.Length; i++)
                if (p.Config.Items[i].IsOutput)
                    ri = ResultInfo.Add(ri, GetPortValue(port, p.MultiInputs[i]));
            return ri;
        }

        public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            SnmpPortMfc p = port as SnmpPortMfc;
            if (p == null)
                return new ResultInfo(SystemMessageId.InvalidPortType);
            if (_udp == null)
                return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { "Connection not initialized" });
            SnmpPortConfigItem item = p.Config.Items[connector.ConID - (byte)SnmpPortMfc.Connectors.MultiInputs];
            try
            {
                byte[] value;
                if (Request(PDU_GET, item.ItemPath, null, port.Trace, out value) != AsyncRequestResult.NoError)
                {
                    connector.SetValueFromPin(NullReasons.ComError, true);
                    return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "SNMP get timeout: " + item.ItemPath }, true);
                }
                double d;
                if (value == null || !DecodeNumber(value, out d))
                    return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "SNMP get failed: " + item.ItemPath }, true);
                if (item.IsBoolean)
                    connector.Value = d != 0 ? 100 : 0;
                else
                    connector.Value = item.Divisor > 1 ? d / item.Divisor : d;
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, new string[] { "SnmpComPort.GetPortValue" });
            }
        }

        public ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            SnmpPortMfc p = port as SnmpPortMfc;
            if (p == null)
                return new ResultInfo(SystemMessageId.InvalidPortType);
            ResultInfo ri = ResultInfo.OK;
            for (int i = 0; i < p.MultiInputs.Length && i < p.Config.Items.Length; i++)
                if (p.Config.Items[i].IsInput)
                    ri = ResultInfo.Add(ri, SetPortValue(port, p.MultiInputs[i]));
            return ri;
        }

        public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            SnmpPortMfc p = port as SnmpPortMfc;
            if (p == null)
                return new ResultInfo(SystemMessageId.InvalidPortType);
            if (_udp == null)
                return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { "Connection not initialized" });
            if (!connector.Value.HasValue)
                return ResultInfo.OK;
            SnmpPortConfigItem item = p.Config.Items[connector.ConID - (byte)SnmpPortMfc.Connectors.MultiInputs];
            try
            {
                double v = (double)connector.Value.Value;
                if (item.IsBoolean)
                    v = v != 0 ? 1 : 0;
                else if (item.Divisor > 1)
                    v = v * item.Divisor;
                byte[] answer;
                if (Request(PDU_SET, item.ItemPath, EncodeValue(item.ItemType, v), port.Trace, out answer) == AsyncRequestResult.NoError && answer != null)
                    return ResultInfo.OK;
                return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "SNMP set failed: " + item.ItemPath }, true);
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, new string[] { "SnmpComPort.SetPortValue" });
            }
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

        #region BER
        /// <summary>
        /// Sends one Get or Set of a single variable and waits for the response with the same
        /// request id; value is the encoded value of the answer, null on an SNMP error.
        /// </summary>
        private AsyncRequestResult Request(byte pduType, string oid, byte[] setValue, bool trace, out byte[] value)
        {
            value = null;
            lock (_lock)
            {
                int id = ++_requestId;
                byte[] varbind = Tlv((byte)SnmpInternTypes.SMI_SEQUENCE, Tlv((byte)SnmpDataTypes.SMI_OBJECTID, EncodeOid(oid)), setValue ?? new byte[] { (byte)SnmpInternTypes.SMI_NULL, 0 });
                byte[] pdu = Tlv(pduType, EncodeInteger(id), EncodeInteger(0), EncodeInteger(0), Tlv((byte)SnmpInternTypes.SMI_SEQUENCE, varbind));
                byte[] msg = Tlv((byte)SnmpInternTypes.SMI_SEQUENCE, EncodeInteger(1), Tlv((byte)SnmpDataTypes.SMI_STRING, Encoding.ASCII.GetBytes(_community)), pdu);
                if (trace)
                    LogMfc.Debug("SNMP TX " + _agent + ": " + BitConverter.ToString(msg));
                _udp.Send(msg, msg.Length, _agent);
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] rx;
                    try
                    {
                        rx = _udp.Receive(ref from);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                    {
                        return AsyncRequestResult.Timeout;
                    }
                    if (trace)
                        LogMfc.Debug("SNMP RX " + from + ": " + BitConverter.ToString(rx));
                    // message: sequence { version, community, response { id, status, index, varbinds } }
                    List<byte[]> m = Children(rx, 0);
                    if (m.Count < 3 || rx.Length < 2)
                        continue;
                    byte[] r = m[2];
                    if (r[0] != PDU_RESPONSE)
                        continue;
                    List<byte[]> fields = Children(r, 0);
                    if (fields.Count < 4 || DecodeInteger(fields[0]) != id)
                        continue;
                    if (DecodeInteger(fields[1]) == 0)
                    {
                        List<byte[]> vbs = Children(fields[3], 0);
                        if (vbs.Count > 0)
                        {
                            List<byte[]> vb = Children(vbs[0], 0);
                            if (vb.Count > 1)
                                value = vb[1];
                        }
                    }
                    return AsyncRequestResult.NoError;
                }
            }
        }

        private static byte[] Tlv(byte tag, params byte[][] parts)
        {
            int len = 0;
            foreach (byte[] p in parts)
                len += p.Length;
            List<byte> r = new List<byte>(len + 6) { tag };
            if (len < 0x80)
                r.Add((byte)len);
            else if (len < 0x100)
                r.AddRange(new byte[] { 0x81, (byte)len });
            else
                r.AddRange(new byte[] { 0x82, (byte)(len >> 8), (byte)len });
            foreach (byte[] p in parts)
                r.AddRange(p);
            return r.ToArray();
        }

        private static byte[] EncodeInteger(long v)
        {
            List<byte> b = new List<byte>();
            do
            {
                b.Insert(0, (byte)v);
                v >>= 8;
            } while (!((v == 0 && (b[0] & 0x80) == 0) || (v == -1 && (b[0] & 0x80) != 0)));
            return Tlv((byte)SnmpDataTypes.SMI_INTEGER, b.ToArray());
        }

        private static byte[] EncodeOid(string oid)
        {
            string[] parts = oid.Trim('.').Split('.');
            uint[] n = Array.ConvertAll(parts, s => uint.Parse(s, CultureInfo.InvariantCulture));
            List<byte> b = new List<byte> { (byte)(n[0] * 40 + (n.Length > 1 ? n[1] : 0)) };
            for (int i = 2; i < n.Length; i++)
            {
                uint v = n[i];
                List<byte> sub = new List<byte> { (byte)(v & 0x7F) };
                while ((v >>= 7) > 0)
                    sub.Insert(0, (byte)(0x80 | (v & 0x7F)));
                b.AddRange(sub);
            }
            return b.ToArray();
        }

        private static byte[] EncodeValue(SnmpDataTypes type, double v)
        {
            switch (type)
            {
                case SnmpDataTypes.SMI_STRING:
                    return Tlv((byte)type, Encoding.ASCII.GetBytes(v.ToString(CultureInfo.InvariantCulture)));
                case SnmpDataTypes.SMI_BOOLEAN:
                case SnmpDataTypes.SMI_INTEGER:
                    return EncodeInteger((long)Math.Round(v));
                default:
                    // unsigned application types: integer body, own tag
                    byte[] i = EncodeInteger((long)Math.Round(v));
                    i[0] = (byte)type;
                    return i;
            }
        }

        /// <summary>
        /// Content bytes of the TLV at pos and the position after it.
        /// </summary>
        private static byte[] Content(byte[] b, int pos, out int next)
        {
            int len = b[pos + 1];
            int start = pos + 2;
            if ((len & 0x80) != 0)
            {
                int n = len & 0x7F;
                len = 0;
                for (int i = 0; i < n; i++)
                    len = (len << 8) | b[start + i];
                start += n;
            }
            next = start + len;
            byte[] r = new byte[len];
            Array.Copy(b, start, r, 0, len);
            return r;
        }

        /// <summary>
        /// The TLVs inside the constructed TLV at pos, each with its tag and length.
        /// </summary>
        private static List<byte[]> Children(byte[] b, int pos)
        {
            List<byte[]> r = new List<byte[]>();
            int next;
            byte[] c = Content(b, pos, out next);
            int p = 0;
            while (p + 1 < c.Length)
            {
                int n;
                Content(c, p, out n);
                byte[] t = new byte[n - p];
                Array.Copy(c, p, t, 0, t.Length);
                r.Add(t);
                p = n;
            }
            return r;
        }

        private static long DecodeInteger(byte[] tlv)
        {
            int next;
            byte[] c = Content(tlv, 0, out next);
            long v = c.Length > 0 && (c[0] & 0x80) != 0 && tlv[0] == (byte)SnmpDataTypes.SMI_INTEGER ? -1 : 0;
            foreach (byte x in c)
                v = (v << 8) | x;
            return v;
        }

        private static bool DecodeNumber(byte[] tlv, out double d)
        {
            d = 0;
            switch (tlv[0])
            {
                case (byte)SnmpDataTypes.SMI_BOOLEAN:
                case (byte)SnmpDataTypes.SMI_INTEGER:
                case (byte)SnmpDataTypes.SMI_COUNTER32:
                case (byte)SnmpDataTypes.SMI_GAUGE32:
                case (byte)SnmpDataTypes.SMI_TIMETICKS:
                    d = DecodeInteger(tlv);
                    return true;
                case (byte)SnmpDataTypes.SMI_COUNTER64:
                    int n;
                    ulong u = 0;
                    foreach (byte x in Content(tlv, 0, out n))
                        u = (u << 8) | x;
                    d = u;
                    return true;
                case (byte)SnmpDataTypes.SMI_STRING:
                    return double.TryParse(Encoding.ASCII.GetString(Content(tlv, 0, out n)), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            }
            return false;
        }
        #endregion
    }
}
