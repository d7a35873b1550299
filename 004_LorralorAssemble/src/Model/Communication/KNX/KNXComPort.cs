/*
 * Connects the program to a KNX bus through the native kdrive access point library. Initialize
 * binds the telegram handler into a delegate field; connect then creates an access point,
 * registers that delegate and opens an IP, USB or tiny serial link according to ConnectionType, so
 * Initialize has to run first. Writes encode the port's current value by its data point type and
 * send a group write to the module address. Reads only send a group read: the answer arrives
 * through the callback, which decodes it into the first port of the module matched by address. The
 * access point handle, callback key and connection settings are shared by all these paths.
 */
using System;
using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions.KNX;
using System.Runtime.InteropServices;

namespace Lorralor.Assemble.Model.Communication.KNX
{
    /// <summary>
    /// Implements IComPortMfc for KNX. Module setup, port config and port mode calls return OK
    /// without touching the bus, and module addressing and typing calls throw
    /// NotSupportedException. Only connecting, group writes, group reads and incoming telegrams use
    /// the native library.
    /// </summary>
    public class KNXComPort : IComPortMfc
    {
        //http://stackoverflow.com/questions/408212/c-sharp-cdecl-callbacks-corrupting-stack
        [UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
        public delegate void kdrive_ap_telegram_callback(IntPtr telegram, UInt32 telegram_len);

        /// <summary>
        /// Chooses which open call connect uses. It is set through ConnectionType separately from
        /// connectInfo, so both must be set before connecting.
        /// </summary>
        private ConnectionTypes type;
        /// <summary>
        /// Settings for the current link. connect reads the IP or COM setting from it, and
        /// _callback uses its ID and Schema to find modules, so replacing it also changes how
        /// incoming telegrams are matched.
        /// </summary>
        private CommunicationInterface connectInfo;
        private bool trace;
        /// <summary>
        /// Key returned when the telegram callback is registered; Disconnect passes it back to
        /// remove the callback before closing.
        /// </summary>
        private UInt32 callbackKey;
        /// <summary>
        /// Holds the delegate handed to native code. As a field it stays reachable as long as this
        /// object does, so the garbage collector cannot reclaim a delegate the native library may
        /// still call. It is assigned in Initialize.
        /// </summary>
        private kdrive_ap_telegram_callback onevent;


        /// <summary>
        /// Native entry points, all using cdecl. The access point calls take the integer handle
        /// from kdrive_ap_create. connect treats a zero status as success, while setPortValue and
        /// GetPortValue treat only a positive status as failure.
        /// </summary>
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_ap_create();
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool kdrive_ap_release(int accesspoint);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_ap_open_ip(int accesspoint, string ip);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern uint kdrive_ap_enum_usb(int accesspoint);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_ap_open_usb(int accesspoint, uint usbID);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_ap_open_tiny_serial(int accesspoint, string com);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_ap_close(int accesspoint);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool kdrive_ap_is_open(int accesspoint);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_ap_group_write(int accesspoint, UInt16 address, Byte[] value, UInt32 bits);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_ap_group_read(int accesspoint, UInt16 address);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_ap_enable_queue(int accesspoint, bool enabled);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern Int32 kdrive_ap_register_telegram_callback(int accesspoint, kdrive_ap_telegram_callback callback, out UInt32 key);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern Int32 kdrive_ap_remove_telegram_callback(int accesspoint, UInt32 key);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool kdrive_ap_is_group_write(IntPtr telegramm, UInt32 len);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool kdrive_ap_is_group_response(IntPtr telegramm, UInt32 len);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_ap_get_group_data(IntPtr telegramm, UInt32 len, Byte[] data, out UInt32 datalen);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_ap_get_dest(IntPtr telegramm, UInt32 len, out UInt32 adress);
        /// <summary>
        /// Each encoder fills a caller-supplied buffer and reports the encoded length. Each decoder
        /// reads the length it is given. The number in each name is the KNX data point type main
        /// number it handles.
        /// </summary>
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_encode_dpt1(Byte[] data, out UInt32 len, bool value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_decode_dpt1(Byte[] data, UInt32 len, out bool value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_encode_dpt5(Byte[] data, out UInt32 len, Byte value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_decode_dpt5(Byte[] data, UInt32 len, out Byte value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_encode_dpt6(Byte[] data, out UInt32 len, sbyte value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_decode_dpt6(Byte[] data, UInt32 len, out sbyte value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_encode_dpt7(Byte[] data, out UInt32 len, UInt16 value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_decode_dpt7(Byte[] data, UInt32 len, out UInt16 value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_encode_dpt8(Byte[] data, out UInt32 len, Int16 value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_decode_dpt8(Byte[] data, UInt32 len, out Int16 value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_encode_dpt9(Byte[] data, out UInt32 len, float value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_decode_dpt9(Byte[] data, UInt32 len, out float value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_encode_dpt10(Byte[] data, out UInt32 len, int day, int hour, int minute, int second);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_encode_dpt11(Byte[] data, out UInt32 len, int year, int month, int day);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_encode_dpt12(Byte[] data, out UInt32 len, UInt32 value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_decode_dpt12(Byte[] data, UInt32 len, out UInt32 value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_encode_dpt13(Byte[] data, out UInt32 len, Int32 value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_decode_dpt13(Byte[] data, UInt32 len, out Int32 value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_encode_dpt14(Byte[] data, out UInt32 len, float value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_decode_dpt14(Byte[] data, UInt32 len, out float value);
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_encode_dpt16(Byte[] data, out UInt32 len, Char[] value);
        /// <summary>
        /// The decoded text is written into memory the caller provides; _callback allocates 64
        /// unmanaged bytes for it.
        /// </summary>
        [DllImport("libkdriveExpress.so", CallingConvention=CallingConvention.Cdecl)]
        public static extern int kdrive_dpt_decode_dpt16(Byte[] data, UInt32 len, IntPtr value);

        /// <summary>
        /// Does nothing; the callback delegate is bound only in Initialize.
        /// </summary>
        public KNXComPort()
        {
        }

        /// <summary>
        /// Gets / Sets the connection type
        /// </summary>
        public ConnectionTypes ConnectionType
        {
            get { return type; }
            set { this.type = value; }
        }

        /// <summary>
        /// Only stored and returned here. Every logging check in this class uses each port's own
        /// Trace flag instead.
        /// </summary>
        public bool Trace
        {
            get { return trace; }
            set { this.trace = value; }
        }

        /// <summary>
        /// Native access point handle; -1 means none is held. Disconnect releases only a handle
        /// that is zero or greater and then resets it to -1, so a second call does nothing.
        /// </summary>
        private Int32 cAccesspoint = -1;

        #region IComPortMfc Members

        /// <summary>
        /// Init the connection by the settings
        /// </summary>
        /// <returns></returns>
        public ResultInfo Connect()
        {
            // Uses whatever ConnectInfo holds. When it is null, connect returns ComPortMissing
            // without creating an access point.
            return this.Connect(ConnectInfo);
        }

        /// <summary>
        /// Init the connection by the settings
        /// </summary>
        /// <param name="oConnectInfo"></param>
        /// <returns></returns>
        public ResultInfo Connect(CommunicationInterface oConnectInfo)
        {
            // Stores the settings first, so ReConnect and the telegram callback later work from
            // the same settings.
            this.connectInfo = oConnectInfo;
            return connect();
        }

        /// <summary>
        /// Builds a new link from connectInfo and ConnectionType. It does not close an access point
        /// left from an earlier call: ReConnect and CanConnect call Disconnect first, but the
        /// public Connect overloads do not. Failures come back as ResultInfo rather than
        /// exceptions. Null settings or an unknown type give ComPortMissing, and a non-zero open
        /// status gives CantConnect. Any exception, such as DllNotFoundException when the native
        /// library cannot be loaded, is reported and turned into ComPortMissing.
        /// </summary>
        private ResultInfo connect()
        {
            try
            {
                if (connectInfo != null)
                {
                    // Creates the handle and registers onevent before any open call, so the
                    // handler is already attached when the link comes up.
                    cAccesspoint = kdrive_ap_create();
                    kdrive_ap_register_telegram_callback(cAccesspoint, this.onevent, out callbackKey);

                    int result;
                    result = 0;

                    switch (ConnectionType)
                    {
                        case ConnectionTypes.IP:
                            // The IP setting is passed unchanged as the target of
                            // kdrive_ap_open_ip.
                            string ip = connectInfo.GetStringSetting(InterfaceSettingIndex.IP);
                            LogMfc.Debug(element.zs(1204874269) + ip);

                            result = kdrive_ap_open_ip(cAccesspoint, ip);
                            break;
                        case ConnectionTypes.USB:
                            // Enumerates the attached USB interfaces and logs how many were found.
                            // The open call that follows always uses index 0, whatever count came
                            // back.
                            uint usbNum = kdrive_ap_enum_usb(cAccesspoint);

                            LogMfc.Debug(element.zs(1204874290) + usbNum.ToString());

                            result = kdrive_ap_open_usb(cAccesspoint, 0);
                            break;
                        case ConnectionTypes.TinySerial:
                            // The COM setting names the serial device passed to the tiny serial
                            // open call.
                            string com = connectInfo.GetStringSetting(InterfaceSettingIndex.COM);
                            LogMfc.Debug(element.zs(1204874716) + com);
                            result = kdrive_ap_open_tiny_serial(cAccesspoint, com);
                            break;
                        // An unsupported type returns before opening. The handle and callback
                        // registration from above stay in cAccesspoint, so a later Disconnect
                        // still releases them.
                        default:
                            return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { element.zs(1204874743) }, true);
                    }

                    // Zero from the open call means success. Any other value is logged with its
                    // text from kdriveErrorCodeDescription and reported as CantConnect.
                    if (result == 0)
                    {
                        LogMfc.Debug(element.zs(1204874726));
                        return ResultInfo.OK;
                    }
                    else
                    {
                        LogMfc.Debug(element.zs(1204874629) + kdriveErrorCodeDescription(result));
                        return new ResultInfo(SystemMessageId.CantConnect, new string[] { element.zs(1204874743) }, true);
                    }
                }
                else
                {
                    return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { element.zs(1204874743) }, true);
                }
            }
            catch (Exception ex)
            {
                // Reports the exception with the connection type and the settings' DetailName,
                // then returns ComPortMissing, so callers see one failure code for every thrown
                // error.
                MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, element.zs(1204874662) + ConnectionType.ToString() + element.zs(1204837367) + ConnectInfo.DetailName.ToString() + element.zs(1204840356) + ex.Message, ex);
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { element.zs(1204874743) }, true);
            }
        }

        /// <summary>
        /// Release the connection
        /// </summary>
        /// <returns></returns>
        public ResultInfo Disconnect()
        {
            // Tears the link down in reverse order of connect: remove the callback with its key,
            // close the link, release the handle. The method returns OK whatever the native calls
            // report.
            if (cAccesspoint >= 0)
            {
                kdrive_ap_remove_telegram_callback(cAccesspoint, callbackKey);
                kdrive_ap_close(cAccesspoint);
                kdrive_ap_release(cAccesspoint);

                // Resetting the sentinel means that a repeated Disconnect, including the one
                // ReConnect or CanConnect issues, does nothing when no handle is held.
                cAccesspoint = -1;

                LogMfc.Debug(element.zs(1204874570));
            }

            return ResultInfo.OK;
        }

        /// <summary>
        /// ReInit the connection by the settings lately
        /// </summary>
        /// <returns></returns>
        public ResultInfo ReConnect()
        {
            // Starts from null so that ResultInfo.Add can gather the results of Disconnect and
            // connect into one value.
            ResultInfo resultInfo = null;

            try
            {
                // Asks the library whether the current handle is open; the question goes to the
                // native side even when cAccesspoint is -1. A closed or missing link is torn down
                // and rebuilt from the stored settings. An open one is left alone and OK is
                // returned.
                if (!kdrive_ap_is_open(cAccesspoint)) {
                    resultInfo = ResultInfo.Add(resultInfo, this.Disconnect());
                    resultInfo = ResultInfo.Add(resultInfo, this.connect());
                }
                else {
                    resultInfo = ResultInfo.OK;
                }
            }
            catch (Exception ex)
            {
                // The null-conditional keeps this report from throwing when ConnectInfo is null.
                resultInfo = ResultInfo.Add(resultInfo, new ResultInfo(ex, new string[] { element.zs(1204840276) + ConnectInfo?.ToString() }));
            }

            return resultInfo;
        }

        /// <summary>
        /// Connect setting
        /// </summary>
        public CommunicationInterface ConnectInfo
        {
            get
            {
                return connectInfo;
            }
            set
            {
                connectInfo = value;
            }
        }

        /// <summary>
        /// Test a connection
        /// </summary>
        /// <param name="oConnectInfo"></param>
        /// <returns></returns>
        public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
        {
            // This is not a dry run. The given settings replace connectInfo for good, any current
            // link is dropped and a new one opened, and on success the port stays connected with
            // those settings.
            ResultInfo resultInfo = ResultInfo.OK;

            try
            {
                if (oConnectInfo != null)
                {
                    connectInfo = oConnectInfo;
                    resultInfo = ResultInfo.Add(resultInfo, this.Disconnect());
                    resultInfo = ResultInfo.Add(resultInfo, this.connect());
                }
                else
                {
                    // Without settings nothing is torn down, and the current link and connectInfo
                    // are kept.
                    resultInfo = new ResultInfo(SystemMessageId.CantConnect, new string[] { element.zs(1204835101) }, true);
                }
            }
            catch (Exception ex)
            {
                // The exception is merged with ResultInfo.Add into the result gathered so far
                // instead of replacing it.
                resultInfo = ResultInfo.Add(resultInfo, new ResultInfo(ex, new string[] { element.zs(1204840315) + oConnectInfo.DetailName }));
            }

            return resultInfo;
        }


        /// <summary>
        /// Init a modul for the communication
        /// </summary>
        /// <param name="modul"></param>
        /// <returns></returns>
        public ResultInfo InitializeModul(AnyModulMfc modul)
        {
            // Does no per-module setup and returns OK without touching the bus.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Changing module addresses and querying module types are not offered on this link. These
        /// four methods throw NotSupportedException instead of returning a ResultInfo, so callers
        /// must catch it.
        /// </summary>
        public ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
        {
            throw new System.NotSupportedException();
        }

        public ResultInfo GetModulType(int timeout, ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            throw new System.NotSupportedException();
        }

        public ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            throw new System.NotSupportedException();
        }

        public ResultInfo ResetModul(ulong iAddress)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Uninit a modul
        /// </summary>
        /// <param name="modul"></param>
        /// <returns></returns>
        public ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            // Counterpart of InitializeModul; it likewise returns OK without touching the bus.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Set the current port value
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            // Forwards port.Current as the connector. The value that gets sent is always read from
            // port.Current.
            return this.SetPortValue(port, port.Current);
        }

        /// <summary>
        /// Set a port value from the current port value
        /// </summary>
        /// <param name="port"></param>
        /// <param name="connector"></param>
        /// <returns></returns>
        public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            // Every encoder gets this fourteen-byte buffer and overwrites size with the length it
            // actually produced. setPortValue then passes that length to the group write.
            Byte[] buffer = new Byte[14];
            UInt32 size = 14;
            ResultInfo resultInfo = ResultInfo.OK;

            // With no current value, nothing is encoded or sent and OK is returned.
            if (port.Current.Value.HasValue)
            {
                // ConfigType picks the encoder. Data point types without a case fall to default
                // and return OK without sending anything. Every case follows the same pattern:
                // optional trace, encode into the buffer, send through setPortValue.
                switch ((DataPointTypes)port.ConfigType)
                {
                    case DataPointTypes.DPT1:
                        if (port.Trace)
                        {
                            LogMfc.Debug(element.zs(1204874612) + port.ConfigType.ToString() + element.zs(1204874527) + port.Modul.Address.ToString());
                        }

                        // DPT1 is a single bit; the boolean comes from HasValueGT0 on the current
                        // value.
                        kdrive_dpt_encode_dpt1(buffer, out size, port.Current.Value.HasValueGT0);

                        resultInfo = this.setPortValue(port, buffer, size);
                        break;
                    case DataPointTypes.DPT5:
                        if (port.Trace)
                        {
                            LogMfc.Debug(element.zs(1204874612) + port.ConfigType.ToString() + element.zs(1204874527) + port.Modul.Address.ToString());
                        }

                        // Convert.ToByte rounds a fractional number to the nearest integer, with
                        // ties going to the even one, and throws OverflowException outside 0 to
                        // 255. For example, 127.5 becomes 128 and 300 throws. Nothing here catches
                        // it, so the exception reaches the caller.
                        kdrive_dpt_encode_dpt5(buffer, out size, Convert.ToByte(port.Current.Value.Value));

                        resultInfo = this.setPortValue(port, buffer, size);
                        break;
                    case DataPointTypes.DPT6:
                        if (port.Trace)
                        {
                            LogMfc.Debug(element.zs(1204874612) + port.ConfigType.ToString() + element.zs(1204874527) + port.Modul.Address.ToString());
                        }

                        // Convert.ToSByte accepts -128 to 127 with the same rounding: -3.6 becomes
                        // -4, and 200 throws OverflowException.
                        kdrive_dpt_encode_dpt6(buffer, out size, Convert.ToSByte(port.Current.Value.Value));

                        resultInfo = this.setPortValue(port, buffer, size);
                        break;
                    case DataPointTypes.DPT7:
                        if (port.Trace)
                        {
                            LogMfc.Debug(element.zs(1204874612) + port.ConfigType.ToString() + element.zs(1204874527) + port.Modul.Address.ToString());
                        }

                        // Convert.ToUInt16 covers 0 to 65535; negative values throw
                        // OverflowException.
                        kdrive_dpt_encode_dpt7(buffer, out size, Convert.ToUInt16(port.Current.Value.Value));

                        resultInfo = this.setPortValue(port, buffer, size);
                        break;
                    case DataPointTypes.DPT8:
                        if (port.Trace)
                        {
                            LogMfc.Debug(element.zs(1204874612) + port.ConfigType.ToString() + element.zs(1204874527) + port.Modul.Address.ToString());
                        }

                        // Convert.ToInt16 covers -32768 to 32767; anything outside throws
                        // OverflowException.
                        kdrive_dpt_encode_dpt8(buffer, out size, Convert.ToInt16(port.Current.Value.Value));

                        resultInfo = this.setPortValue(port, buffer, size);
                        break;
                    case DataPointTypes.DPT9:
                        if (port.Trace)
                        {
                            LogMfc.Debug(element.zs(1204874612) + port.ConfigType.ToString() + element.zs(1204874527) + port.Modul.Address.ToString());
                        }

                        // Convert.ToSingle narrows the value to a float without throwing;
                        // precision beyond float's is lost before encoding.
                        kdrive_dpt_encode_dpt9(buffer, out size, Convert.ToSingle(port.Current.Value.Value));

                        resultInfo = this.setPortValue(port, buffer, size);
                        break;
                    case DataPointTypes.DPT10:
                        if (port.Trace)
                        {
                            LogMfc.Debug(element.zs(1204874612) + port.ConfigType.ToString() + element.zs(1204874527) + port.Modul.Address.ToString());
                        }

                        // DPT10 ignores the port's value and sends the local clock time read here.
                        DateTime dateTime = DateTime.Now;
                        if (port.Trace)
                        {
                            LogMfc.Debug(element.zs(1204874508) + dateTime.ToString());
                        }

                        // DayOfWeek numbers Sunday as 0. The encoder gets Monday through Saturday
                        // unchanged as 1 to 6, and Sunday as 7. A Sunday at 14:05:09 is sent as
                        // day 7, hour 14, minute 5, second 9.
                        kdrive_dpt_encode_dpt10(buffer, out size, dateTime.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)dateTime.DayOfWeek, dateTime.Hour, dateTime.Minute, dateTime.Second);

                        resultInfo = this.setPortValue(port, buffer, size);
                        break;
                    case DataPointTypes.DPT11:
                        if (port.Trace)
                        {
                            LogMfc.Debug(element.zs(1204874612) + port.ConfigType.ToString() + element.zs(1204874527) + port.Modul.Address.ToString());
                        }

                        // DPT11 also ignores the value and sends the local year, month and day.
                        // All three come from this single DateTime.Now reading, so they cannot
                        // straddle midnight.
                        DateTime dateTime1 = DateTime.Now;
                        if (port.Trace)
                        {
                            LogMfc.Debug(element.zs(1204874550) + dateTime1.ToString());
                        }

                        kdrive_dpt_encode_dpt11(buffer, out size, dateTime1.Year, dateTime1.Month, dateTime1.Day);

                        resultInfo = this.setPortValue(port, buffer, size);
                        break;
                    case DataPointTypes.DPT12:
                        if (port.Trace)
                        {
                            LogMfc.Debug(element.zs(1204874612) + port.ConfigType.ToString() + element.zs(1204874527) + port.Modul.Address.ToString());
                        }

                        // Convert.ToUInt32 covers 0 to 4294967295; negative values throw
                        // OverflowException.
                        kdrive_dpt_encode_dpt12(buffer, out size, Convert.ToUInt32(port.Current.Value.Value));

                        resultInfo = this.setPortValue(port, buffer, size);
                        break;
                    case DataPointTypes.DPT13:
                        if (port.Trace)
                        {
                            LogMfc.Debug(element.zs(1204874612) + port.ConfigType.ToString() + element.zs(1204874527) + port.Modul.Address.ToString());
                        }

                        // Convert.ToInt32 covers -2147483648 to 2147483647; anything outside
                        // throws OverflowException.
                        kdrive_dpt_encode_dpt13(buffer, out size, Convert.ToInt32(port.Current.Value.Value));

                        resultInfo = this.setPortValue(port, buffer, size);
                        break;
                    case DataPointTypes.DPT14:
                        if (port.Trace)
                        {
                            LogMfc.Debug(element.zs(1204874612) + port.ConfigType.ToString() + element.zs(1204874527) + port.Modul.Address.ToString());
                        }

                        // DPT14 is also a float, but it is encoded by its own native routine.
                        kdrive_dpt_encode_dpt14(buffer, out size, Convert.ToSingle(port.Current.Value.Value));

                        resultInfo = this.setPortValue(port, buffer, size);
                        break;
                    case DataPointTypes.DPT16:
                        if (port.Trace)
                        {
                            LogMfc.Debug(element.zs(1204874612) + port.ConfigType.ToString() + element.zs(1204874527) + port.Modul.Address.ToString() + element.zs(1204873944) + port.Current.Value.ToString());
                        }

                        // The text form of the current value gets an explicit terminating NUL so
                        // the native side can see where it ends. A value whose ToString gives abc
                        // is passed as four chars: a, b, c and NUL.
                        kdrive_dpt_encode_dpt16(buffer, out size, (port.Current.Value.ToString() + "\0").ToCharArray());

                        resultInfo = this.setPortValue(port, buffer, size);
                        break;
                    default:
                        break;
                }
            }

            return resultInfo;
        }

        /// <summary>
        /// Sends the encoded bytes as a group write to the port's module address, narrowed to 16
        /// bits by the cast. When tracing, it logs the length before sending and the status after.
        /// </summary>
        private ResultInfo setPortValue(BasicPortBaseMfc port, Byte[] buffer, UInt32 size)
        {
            int result = 0;

            if (port.Trace)
            {
                LogMfc.Debug(element.zs(1204873935) + port.ConfigType.ToString() + element.zs(1204874527) + port.Modul.Address.ToString() + element.zs(1204873971) + size.ToString());
            }
            result = kdrive_ap_group_write(cAccesspoint, (UInt16)port.Modul.Address, buffer, size);
            if (port.Trace)
            {
                LogMfc.Debug(element.zs(1204873935) + port.ConfigType.ToString() + element.zs(1204874527) + port.Modul.Address.ToString() + element.zs(1204873966) + result.ToString());
            }

            // Only a positive status counts as failure. It is logged with its description and
            // reported as ComPortCommandError; any other status returns OK.
            if (result > 0)
            {
                LogMfc.Debug(element.zs(1204873886) + kdriveErrorCodeDescription(result));

                return new ResultInfo(SystemMessageId.ComPortCommandError);
            }

            return ResultInfo.OK;
        }

        /// <summary>
        /// Get a port value and set the result into an element
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            // Forwards port.Current as the connector, the same way SetPortValue does.
            return this.GetPortValue(port, port.Current);
        }

        /// <summary>
        /// Request a port value, the result arrives by the telegram callback
        /// </summary>
        /// <param name="port"></param>
        /// <param name="connector"></param>
        /// <returns></returns>
        public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            int result = 0;

            if (port.Trace)
            {
                LogMfc.Debug(element.zs(1204873863) + port.ConfigType.ToString() + element.zs(1204874527) + port.Modul.Address.ToString());
            }
            // This only sends the group read request. A zero or negative status returns OK at
            // once, before any value arrives. The value comes later as a group response through
            // onKnxTelegramReceived and _callback, which store it in the module's first port.
            result = kdrive_ap_group_read(cAccesspoint, (UInt16)port.Modul.Address);
            if (port.Trace)
            {
                LogMfc.Debug(element.zs(1204873863) + port.ConfigType.ToString() + element.zs(1204874527) + port.Modul.Address.ToString() + element.zs(1204873966) + result.ToString());
            }

            if (result > 0)
            {
                LogMfc.Debug(element.zs(1204873902) + kdriveErrorCodeDescription(result));

                return new ResultInfo(SystemMessageId.ComPortCommandError);
            }

            return ResultInfo.OK;
        }

        #endregion

        /// <summary>
        /// Initialize the communication port.
        /// </summary>
        /// <param name="schema"></param>
        /// <returns></returns>
        public ResultInfo Initialize(Connect.SchemaMfc schema)
        {
            // Must run before Connect or CanConnect, because connect registers whatever onevent
            // holds at that moment.
            this.onevent = onKnxTelegramReceived;

            LogMfc.Debug(String.Format(element.zs(1204873815), element.zs(1204873852)));
            LogMfc.Debug(String.Format(element.zs(1204873754)));

            return ResultInfo.OK;
        }

        /// <summary>
        /// Native entry point for each received telegram. Only group writes and group responses are
        /// decoded; other telegram kinds, such as group reads, are dropped. All exceptions are
        /// caught and reported here, so none unwinds back into the native caller.
        /// </summary>
        private void onKnxTelegramReceived(IntPtr telegram, UInt32 tele_len)
        {
            try
            {
                if (kdrive_ap_is_group_write(telegram, tele_len) || kdrive_ap_is_group_response(telegram, tele_len))
                {
                    _callback(telegram, tele_len);
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, element.zs(1204873781) + ConnectionType.ToString() + element.zs(1204837367) + ConnectInfo.ToString() + element.zs(1204840356) + ex.Message, ex);
            }
        }

        /// <summary>
        /// Decodes one group telegram into a port. It reads the destination group address and the
        /// payload, finds the module for that address on this interface, and writes the decoded
        /// value into that module's first port. The decoder is chosen by the port's ConfigType.
        /// </summary>
        private unsafe void _callback(IntPtr telegram, UInt32 tele_len)
        {
            UInt32 address;
            // The destination group address becomes part of the module lookup key below.
            kdrive_ap_get_dest(telegram, tele_len, out address);

            // Same fourteen-byte size as on the sending side. get_group_data reports the real
            // payload length in size, and the decoders use that length.
            Byte[] buffer = new Byte[14];
            UInt32 size = 14;
            int result = kdrive_ap_get_group_data(telegram, tele_len, buffer, out size);

            // A non-zero status is only logged here; the method still goes on to the module
            // lookup.
            if (result != 0)
            {
                LogMfc.Debug(element.zs(1204873761) + kdriveErrorCodeDescription(result));
            }

            BasicPortBaseMfc port = null;

            // The module key is the group address times 100000 plus the interface ID. Because
            // 100000UL is a ulong, the product is computed in 64 bits and cannot wrap at 32 bits.
            // Example: group address 2305 on interface 3 gives 230500000 + 3 = 230500003.
            UInt64 cAddress = address * 100000UL + connectInfo.ID;

            AnyModulMfc cModul;
            // If no module has that key, or the module has no ports, the telegram is dropped
            // without notice.
            cModul = connectInfo.Schema.FindModul(cAddress);
            if (cModul != null)
            {
                if ((cModul.PortListMfc.Count > 0))
                {
                    // Only the first entry in PortListMfc.Values gets the value; no other port of
                    // the module is updated from this telegram.
                    port = (BasicPortBaseMfc)cModul.PortListMfc.Values[0];

                    if (port != null)
                    {
                        try
                        {
                            // Marks the port as being updated from the bus for the whole decode.
                            // The finally block clears the flag even if a decoder or
                            // SetValueFromPin throws.
                            port._isReading = true;

                            // A positive status first marks the value ReadNotPossible. The
                            // matching case below still decodes the buffer and may replace that
                            // mark.
                            if (result > 0)
                            {
                                port.Current.Value = Common.NullReasons.ReadNotPossible;
                            }

                            DataPointTypes dataPointType = (DataPointTypes)port.ConfigType;

                            if (port.Trace)
                            {
                                LogMfc.Debug(element.zs(1204874188) + port.Modul.Address.ToString() + element.zs(1204874140) + dataPointType.ToString());
                            }

                            // Types with no case, including DPT10 and DPT11, leave the port
                            // unchanged.
                            switch (dataPointType)
                            {
                                case DataPointTypes.DPT1:
                                    bool cValue;
                                    kdrive_dpt_decode_dpt1(buffer, size, out cValue);

                                    // A received bit becomes 100 for true and 0 for false, so a
                                    // DPT1 port holds either 0 or 100.
                                    double cValue1 = cValue ? 100 : 0;
                                    // A KNXOut port is written only when it has no value yet or
                                    // the received value differs. Every other port type takes each
                                    // telegram, even one repeating the current value.
                                    // SetValueFromPin always gets the port's ReadBeforeWrite flag
                                    // and true.
                                    if (port.PortType == PortTypes.KNXOut)
                                    {
                                        if (!port.Current.Value.HasValue || port.Current.Value.Value != cValue1)
                                        {
                                            if(cValue)
                                            {
                                                port.Current.SetValueFromPin(cValue1, port.ReadBeforeWrite, true);
                                            }
                                            else
                                            {
                                                port.Current.SetValueFromPin(0, port.ReadBeforeWrite, true);
                                            }
                                        }
                                        break;
                                    }

                                    if(cValue)
                                    {
                                        port.Current.SetValueFromPin(cValue1, port.ReadBeforeWrite, true);
                                    }
                                    else
                                    {
                                        port.Current.SetValueFromPin(0, port.ReadBeforeWrite, true);
                                    }
                                    break;
                                case DataPointTypes.DPT5:
                                    Byte cValue5;
                                    kdrive_dpt_decode_dpt5(buffer, size, out cValue5);

                                    if (port.PortType == PortTypes.KNXOut)
                                    {
                                        if (!port.Current.Value.HasValue || port.Current.Value.Value != cValue5)
                                        {
                                            // Values outside the port's Min and Max are stored as
                                            // the BadValues null reason instead of the number.
                                            // With Min 0 and Max 100, a received 200 gives
                                            // BadValues, while a received 100 is stored as 100
                                            // because both bounds are inclusive.
                                            if (cValue5 > port.Current.Max || cValue5 < port.Current.Min)
                                            {
                                                port.Current.SetValueFromPin(NullReasons.BadValues, port.ReadBeforeWrite, true);
                                            }
                                            else
                                            {
                                                port.Current.SetValueFromPin(cValue5, port.ReadBeforeWrite, true);
                                            }
                                        }
                                        break;
                                    }

                                    if (cValue5 > port.Current.Max || cValue5 < port.Current.Min)
                                    {
                                        port.Current.SetValueFromPin(NullReasons.BadValues, port.ReadBeforeWrite, true);
                                    }
                                    else
                                    {
                                        port.Current.SetValueFromPin(cValue5, port.ReadBeforeWrite, true);
                                    }
                                    break;
                                // The value is a signed byte, so negative numbers can reach the
                                // range check; with Min 0, a received -5 becomes BadValues.
                                case DataPointTypes.DPT6:
                                    sbyte cValue6;
                                    kdrive_dpt_decode_dpt6(buffer, size, out cValue6);

                                    if (port.PortType == PortTypes.KNXOut)
                                    {
                                        if (!port.Current.Value.HasValue || port.Current.Value.Value != cValue6)
                                        {
                                            if (cValue6 > port.Current.Max || cValue6 < port.Current.Min)
                                            {
                                                port.Current.SetValueFromPin(NullReasons.BadValues, port.ReadBeforeWrite, true);
                                            }
                                            else
                                            {
                                                port.Current.SetValueFromPin(cValue6, port.ReadBeforeWrite, true);
                                            }
                                        }
                                        break;
                                    }


                                    if (cValue6 > port.Current.Max || cValue6 < port.Current.Min)
                                    {
                                        port.Current.SetValueFromPin(NullReasons.BadValues, port.ReadBeforeWrite, true);
                                    }
                                    else
                                    {
                                        port.Current.SetValueFromPin(cValue6, port.ReadBeforeWrite, true);
                                    }
                                    break;
                                // Same pattern as DPT5, with an unsigned 16-bit value.
                                case DataPointTypes.DPT7:
                                    UInt16 cValue7;
                                    kdrive_dpt_decode_dpt7(buffer, size, out cValue7);

                                    if (port.PortType == PortTypes.KNXOut)
                                    {
                                        if (!port.Current.Value.HasValue || port.Current.Value.Value != cValue7)
                                        {
                                            if (cValue7 > port.Current.Max || cValue7 < port.Current.Min)
                                            {
                                                port.Current.SetValueFromPin(NullReasons.BadValues, port.ReadBeforeWrite, true);
                                            }
                                            else
                                            {
                                                port.Current.SetValueFromPin(cValue7, port.ReadBeforeWrite, true);
                                            }
                                        }
                                        break;
                                    }

                                    if (cValue7 > port.Current.Max || cValue7 < port.Current.Min)
                                    {
                                        port.Current.SetValueFromPin(NullReasons.BadValues, port.ReadBeforeWrite, true);
                                    }
                                    else
                                    {
                                        port.Current.SetValueFromPin(cValue7, port.ReadBeforeWrite, true);
                                    }
                                    break;
                                // Same pattern, with a signed 16-bit value.
                                case DataPointTypes.DPT8:
                                    Int16 cValue8;
                                    kdrive_dpt_decode_dpt8(buffer, size, out cValue8);

                                    if (port.PortType == PortTypes.KNXOut)
                                    {
                                        if (!port.Current.Value.HasValue || port.Current.Value.Value != cValue8)
                                        {
                                            if (cValue8 > port.Current.Max || cValue8 < port.Current.Min)
                                            {
                                                port.Current.SetValueFromPin(NullReasons.BadValues, port.ReadBeforeWrite, true);
                                            }
                                            else
                                            {
                                                port.Current.SetValueFromPin(cValue8, port.ReadBeforeWrite, true);
                                            }
                                        }
                                        break;
                                    }

                                    if (cValue8 > port.Current.Max || cValue8 < port.Current.Min)
                                    {
                                        port.Current.SetValueFromPin(NullReasons.BadValues, port.ReadBeforeWrite, true);
                                    }
                                    else
                                    {
                                        port.Current.SetValueFromPin(cValue8, port.ReadBeforeWrite, true);
                                    }
                                    break;
                                // The decoded float is compared to the stored value and the bounds
                                // with exact equality, so for KNXOut any difference in the float
                                // counts as a change.
                                case DataPointTypes.DPT9:
                                    float cValue9;
                                    kdrive_dpt_decode_dpt9(buffer, size, out cValue9);

                                    if (port.PortType == PortTypes.KNXOut)
                                    {
                                        if (!port.Current.Value.HasValue || port.Current.Value.Value != cValue9)
                                        {
                                            if (cValue9 > port.Current.Max || cValue9 < port.Current.Min)
                                            {
                                                port.Current.SetValueFromPin(NullReasons.BadValues, port.ReadBeforeWrite, true);
                                            }
                                            else
                                            {
                                                port.Current.SetValueFromPin(cValue9, port.ReadBeforeWrite, true);
                                            }
                                        }
                                        break;
                                    }

                                    if (cValue9 > port.Current.Max || cValue9 < port.Current.Min)
                                    {
                                        port.Current.SetValueFromPin(NullReasons.BadValues, port.ReadBeforeWrite, true);
                                    }
                                    else
                                    {
                                        port.Current.SetValueFromPin(cValue9, port.ReadBeforeWrite, true);
                                    }
                                    break;
                                // Unsigned 32-bit value; the Min and Max check still applies.
                                case DataPointTypes.DPT12:
                                    UInt32 cValue12;
                                    kdrive_dpt_decode_dpt12(buffer, size, out cValue12);

                                    if (port.PortType == PortTypes.KNXOut)
                                    {
                                        if (!port.Current.Value.HasValue || port.Current.Value.Value != cValue12)
                                        {
                                            if (cValue12 > port.Current.Max || cValue12 < port.Current.Min)
                                            {
                                                port.Current.SetValueFromPin(NullReasons.BadValues, port.ReadBeforeWrite, true);
                                            }
                                            else
                                            {
                                                port.Current.SetValueFromPin(cValue12, port.ReadBeforeWrite, true);
                                            }
                                        }
                                        break;
                                    }

                                    if (cValue12 > port.Current.Max || cValue12 < port.Current.Min)
                                    {
                                        port.Current.SetValueFromPin(NullReasons.BadValues, port.ReadBeforeWrite, true);
                                    }
                                    else
                                    {
                                        port.Current.SetValueFromPin(cValue12, port.ReadBeforeWrite, true);
                                    }
                                    break;
                                // Signed 32-bit value, with the same change and range checks.
                                case DataPointTypes.DPT13:
                                    Int32 cValue13;
                                    kdrive_dpt_decode_dpt13(buffer, size, out cValue13);

                                    if (port.PortType == PortTypes.KNXOut)
                                    {
                                        if (!port.Current.Value.HasValue || port.Current.Value.Value != cValue13)
                                        {
                                            if (cValue13 > port.Current.Max || cValue13 < port.Current.Min)
                                            {
                                                port.Current.SetValueFromPin(NullReasons.BadValues, port.ReadBeforeWrite, true);
                                            }
                                            else
                                            {
                                                port.Current.SetValueFromPin(cValue13, port.ReadBeforeWrite, true);
                                            }
                                        }
                                        break;
                                    }

                                    if (cValue13 > port.Current.Max || cValue13 < port.Current.Min)
                                    {
                                        port.Current.SetValueFromPin(NullReasons.BadValues, port.ReadBeforeWrite, true);
                                    }
                                    else
                                    {
                                        port.Current.SetValueFromPin(cValue13, port.ReadBeforeWrite, true);
                                    }
                                    break;
                                // A second float type, handled the same way as DPT9.
                                case DataPointTypes.DPT14:
                                    float cValue14;
                                    kdrive_dpt_decode_dpt14(buffer, size, out cValue14);

                                    if (port.PortType == PortTypes.KNXOut)
                                    {
                                        if (!port.Current.Value.HasValue || port.Current.Value.Value != cValue14)
                                        {
                                            if (cValue14 > port.Current.Max || cValue14 < port.Current.Min)
                                            {
                                                port.Current.SetValueFromPin(NullReasons.BadValues, port.ReadBeforeWrite, true);
                                            }
                                            else
                                            {
                                                port.Current.SetValueFromPin(cValue14, port.ReadBeforeWrite, true);
                                            }
                                        }
                                        break;
                                    }


                                    if (cValue14 > port.Current.Max || cValue14 < port.Current.Min)
                                    {
                                        port.Current.SetValueFromPin(NullReasons.BadValues, port.ReadBeforeWrite, true);
                                    }
                                    else
                                    {
                                        port.Current.SetValueFromPin(cValue14, port.ReadBeforeWrite, true);
                                    }
                                    break;
                                // The text is decoded into 64 bytes of unmanaged memory and copied
                                // out as a managed string, read up to the first NUL. The memory is
                                // freed before the port is touched. When the payload length is
                                // zero, the string stays empty. Text gets no Min or Max check.
                                case DataPointTypes.DPT16:
                                    string cValue16 = string.Empty;
                                    IntPtr ptr = Marshal.AllocHGlobal(64);
                                    kdrive_dpt_decode_dpt16(buffer, size, ptr);
                                    if (size > 0)
                                    {
                                        cValue16 = Marshal.PtrToStringAuto(ptr);
                                    }

                                    Marshal.FreeHGlobal(ptr);

                                    if (port.Trace)
                                    {
                                        LogMfc.Debug(element.zs(1204874115) + cValue16 + element.zs(1204874146) + port.Modul.Address.ToString() + element.zs(1204874140) + dataPointType.ToString());
                                    }

                                    // For a KNXOut port, the text is compared with the current
                                    // value's ToString and stored only when it differs or no value
                                    // exists. Either way, the text is stored as a DoubleN built
                                    // from the string.
                                    if (port.PortType == PortTypes.KNXOut)
                                    {
                                        if (!port.Current.Value.HasValue || !cValue16.Equals(port.Current.Value.ToString()))
                                        {
                                            port.Current.Value = new DoubleN(cValue16);
                                        }
                                        break;
                                    }

                                    port.Current.Value = new DoubleN(cValue16);
                                    break;
                            }
                        }
                        finally
                        {
                            port._isReading = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds log text for a native status: fixed text around the number, then the
        /// KdriveErrorCodes member name if Enum.IsDefined finds the code in that enum. A code
        /// without a member still yields the number, so any status can be logged.
        /// </summary>
        private string kdriveErrorCodeDescription(int code)
        {
            string strerror = element.zs(1204874051) + code.ToString() + element.zs(1204836056);

            if (Enum.IsDefined(typeof(KdriveErrorCodes), code))
            {
                strerror = strerror + Enum.GetName(typeof(KdriveErrorCodes), code);
            }

            return strerror;
        }

        /// <summary>
        /// Config the port
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            // Nothing is sent to the bus for port configuration; this returns OK.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Get the config of the port
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public ResultInfo GetPortConfig(BasicPortBaseMfc port)
        {
            // Nothing is read from the bus; the port is left as it is and OK is returned.
            return ResultInfo.OK;
        }



        /// <summary>
        /// Config the Input / Output Port mode
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public ResultInfo SetPortMode(KombiPortBaseMfc port)
        {
            // Input/output mode is not sent to the bus either; this returns OK.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Get the config of the Input / Output Port mode
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public ResultInfo GetPortMode(KombiPortBaseMfc port)
        {
            // Returns OK without querying the bus or changing the port.
            return ResultInfo.OK;
        }
    }
}
