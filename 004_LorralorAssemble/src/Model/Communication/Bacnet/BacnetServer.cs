/*
 * Exposes the ports of a function-block schema as BACnet/IP objects by driving a native BACnet API
 * library over UDP. Start takes the thread lock, registers managed callbacks with the library,
 * binds the UDP socket, registers the device and one object per visible port, and then launches a
 * receive thread. That thread hands each datagram to the library, which reads and writes port
 * values through the Get/Set callbacks and sends replies through SendUDPMessage on the same
 * socket. The static id counters are shared by every instance and by the static CreateObjectList,
 * so ids handed out keep rising until ResetIds runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Communication.Bacnet
{
    /// <summary>
    /// Instance state ties one schema, one UDP client and one receive thread together; callers must
    /// call Start before the library can reach any port, and Stop only clears the run flag, leaving
    /// socket cleanup to the receive thread.
    /// </summary>
    public class BacnetServer
    {        
        protected const UInt16 MAXIMUM_BACNET_MESSAGE = 1528;
        /// <summary>
        /// Used both to bind the local UdpClient and as the port of the receive endpoint, so
        /// replies sent through the same client leave from this port.
        /// </summary>
        public const UInt16 DEFAULT_PORT = 47808;
        /// <summary>
        /// Status value the native registration and update calls return on success; every result
        /// check in this class compares against it.
        /// </summary>
        protected const UInt16 API_SUCCESS = 1;

        /// <summary>
        /// The imports below are resolved from the native library at first call, using the C
        /// calling convention; each registration or processing entry point returns a UInt32 status
        /// checked against API_SUCCESS.
        /// </summary>
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_GetAPIMajorVersion();
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_GetAPIMinorVersion();
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_GetAPIBuildVersion();
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_RegisterSendUDPMessage([MarshalAs(UnmanagedType.FunctionPtr)] delegateSendMessage sendMessage);
        /// <summary>
        /// Hands one received datagram plus a 6-byte connection string (4 IPv4 address bytes, then
        /// 2 port bytes) to the library, which may call SendUDPMessage and the property callbacks
        /// while it runs.
        /// </summary>
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_BACnetProcessMessage(byte[] payload, UInt16 payloadLength, byte[] connectionString, byte connectionStringLength);
        /// <summary>
        /// Decodes the same datagram into XML text written to out_message, returning the number of
        /// bytes written (0 when nothing is produced).
        /// </summary>
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_ProcessMessageAsXML(byte[] in_message, UInt16 in_message_length, byte[] out_message, UInt16 out_message_max_length);
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_SetBACNetNetwork(UInt32 network);
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_RegisterBACnetDevice(UInt32 device_instance);
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_RegisterBACnetObject(UInt32 device_instance, UInt32 object_type, UInt32 object_instnace);
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_UpdatePropertyOption(UInt32 device_instance, UInt32 object_type, UInt32 propertyIdentifer, UInt16 propertyOption);

        /// <summary>
        /// Setter registrations: the library calls these delegates when a client writes a property,
        /// and each passes the new value by value.
        /// </summary>
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_RegisterCallbackSetPropertyReal([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackSetPropertyReal callbackSetPropertyReal);
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_RegisterCallbackSetPropertyDouble([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackSetPropertyDouble callbackSetPropertyDouble);
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_RegisterCallbackSetPropertyBool([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackSetPropertyBool callbackSetPropertyBool);
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_RegisterCallbackSetPropertyEnum([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackSetPropertyEnum callbackSetPropertyEnum);

        /// <summary>
        /// Getter registrations: the library calls these delegates when a client reads a property,
        /// and each writes its result through a pointer supplied by the library.
        /// </summary>
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_RegisterCallbackGetPropertyReal([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackGetPropertyReal callbackGetPropertyReal);
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_RegisterCallbackGetPropertyDouble([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackGetPropertyDouble callbackGetPropertyDouble);
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_RegisterCallbackGetPropertyBool([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackGetPropertyBool callbackGetPropertyBool);
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_RegisterCallbackGetPropertyEnum([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackGetPropertyEnum callbackGetPropertyEnum);
        [DllImport("CASBACnetAPIDLL_Win32_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 BACnetAPI_RegisterCallbackGetPropertyCharString([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackGetPropertyCharString callbackGetPropertyCharString);

        
        /// <summary>
        /// The delegate signatures must match the native callback prototypes exactly; the pointer
        /// parameters are library-owned buffers that the managed handlers write into, which is why
        /// they are declared unsafe.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate Boolean delegateSendMessage(IntPtr ingore, byte* connectionString, byte connectionStringLength, byte* payload, ushort iPayloadSize, bool broadcast);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate Boolean delegateCallbackGetPropertyReal(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, float *value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate Boolean delegateCallbackGetPropertyDouble(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, double* value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate Boolean delegateCallbackGetPropertyBool(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, bool* value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate Boolean delegateCallbackGetPropertyEnum(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, UInt32* value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate Boolean delegateCallbackGetPropertyCharString(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, IntPtr value, UInt16* length);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate bool delegateCallbackSetPropertyReal(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, byte priority, UInt32 errorCode, float value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate bool delegateCallbackSetPropertyDouble(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, byte priority, UInt32 errorCode, double value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate bool delegateCallbackSetPropertyBool(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, byte priority, UInt32 errorCode, bool value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate bool delegateCallbackSetPropertyEnum(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, byte priority, UInt32* errorCode, UInt32 value);

        private bool m_bTrace;

        public bool Trace
        {
            get { return m_bTrace; }
            set { m_bTrace = value; }
        }

        /// <summary>
        /// Schema set by Start; its device id filters every callback in GetPort, and its network id
        /// and function block drive registration.
        /// </summary>
        protected SchemaMfc _schema;

        /// <summary>
        /// Shared by the receive thread (Receive) and by SendUDPMessage, which the library calls
        /// while Receive is processing a packet, so both use one bound socket.
        /// </summary>
        private UdpClient m_bacnetClient = null; 
        /// <summary>
        /// Overwritten by every Receive call with the sender's address and port, which are then
        /// packed into the connection string.
        /// </summary>
        private IPEndPoint m_endPoint = null;
        
        /// <summary>
        /// Run flag: set true in Start before the thread is created and cleared by Stop; the
        /// receive loop checks it once per pass.
        /// </summary>
        private bool m_bStart = false;
        /// <summary>
        /// Set true when Receive begins and false when it ends, so Start can tell that a previous
        /// receive thread is still alive.
        /// </summary>
        private bool m_Thread_Exit = false;
        private Thread m_thread = null;
        /// <summary>
        /// Highest object id given out so far per BACnet object type; new configs take the next
        /// value, and ports that already hold a config raise the counter to their id.
        /// </summary>
        private static uint AIId;
        private static uint BIId;
        private static uint AVId;
        private static uint BVId;
        private static uint AOId;
        private static uint BOId;

        /// <summary>
        /// The delegates are kept in fields because the native library holds only raw function
        /// pointers; if nothing managed referenced them, the garbage collector could collect them
        /// and later callbacks would reach freed code.
        /// </summary>
        private delegateSendMessage m_sendMessageDelegate;
        private delegateCallbackGetPropertyReal m_callbackGetPropertyReal;
        private delegateCallbackGetPropertyDouble m_callbackGetPropertyDouble;
        private delegateCallbackGetPropertyBool m_callbackGetPropertyBool;
        private delegateCallbackGetPropertyEnum m_callbackGetPropertyEnum;
        private delegateCallbackGetPropertyCharString m_callbackGetPropertyCharString;

        private delegateCallbackSetPropertyReal m_callbackSetPropertyReal;
        private delegateCallbackSetPropertyDouble m_callbackSetPropertyDouble;
        private delegateCallbackSetPropertyBool m_callbackSetPropertyBool;
        private delegateCallbackSetPropertyEnum m_callbackSetPropertyEnum;

                
        /// <summary>
        /// Maps the composite key from getID (object id and object type) to the port exposed under
        /// that BACnet object; rebuilt on every Start.
        /// </summary>
        protected Dictionary<UInt64, PortBaseMfc> BacnetConfigs = new Dictionary<ulong, PortBaseMfc>();
        /// <summary>
        /// Serialises Start and Stop against each other; the receive thread and callbacks do not
        /// take it.
        /// </summary>
        TraceLockObject ThreadLock = new TraceLockObject("BacnetServerThreadLock");

        /// <summary>
        /// Counters start at zero, so the first object of each type allocated by this instance gets
        /// id 1.
        /// </summary>
        public BacnetServer()
        {
            ResetIds();
        }

        /// <summary>
        /// Setup callback function and start Thread to receive (on server end only)
        /// </summary>
        /// <param name="schema"> Schema whose function block ports are exposed as BACnet objects </param>
        public void Start(SchemaMfc schema)
        {
            // The lock is held for the whole start sequence, so a concurrent Stop waits until the
            // new thread has been launched.
            MonitorExt.Enter(ThreadLock);
            try
            {
                LogMfc.Debug(string.Format("Start {0}", "BacnetServer"));
                LogMfc.Debug(string.Format("BacnetServer Version: {0}.{1}.{2}", BACnetAPI_GetAPIMajorVersion(), BACnetAPI_GetAPIMinorVersion(), BACnetAPI_GetAPIBuildVersion()));

                // Stored before anything else because the callbacks and the registration calls
                // below all read the device id from it.
                _schema = schema;
                //stop thread if exist
                if (m_thread != null || m_Thread_Exit == true)
                {
                    LogMfc.Debug("Stop pre-thread in LoadBacnetInfo and restart");
                    try
                    {
                        // Restarting the thread is not reliable, so the old thread is aborted.
                        m_Thread_Exit = false;
                        // Aborting the old thread stops it before its loop clears m_thread, which
                        // is why the client is closed here instead of by the thread's own exit
                        // path; any exception from the abort is swallowed.
                        m_thread.Abort();
                        m_thread = null;
                    }
                    catch (Exception)
                    {
                    }
                    // The old socket still holds DEFAULT_PORT; closing it first lets the new
                    // UdpClient below bind the same port.
                    if (m_bacnetClient != null)
                    {
                        m_bacnetClient.Close();
                        m_bacnetClient = null;
                    }
                }

                // Callbacks are registered before the socket exists; if any registration fails,
                // Start returns with no socket bound, m_bStart unchanged and no thread started.
                if (SetupCallbacks() == false)
                {
                    Console.WriteLine("Error: Set up Callback function");
                    return;
                }
                // Binds the local UDP port; if it is already in use, the constructor throws and
                // the catch below logs it, so no thread starts.
                m_bacnetClient = new UdpClient(DEFAULT_PORT);
                m_endPoint = new IPEndPoint(IPAddress.Any, DEFAULT_PORT);
                // Network and device are set before objects are registered, since every later
                // registration and callback passes this device id.
                BACnetAPI_SetBACNetNetwork(_schema.BacnetNetworkId);
                if (BACnetAPI_RegisterBACnetDevice(_schema.BacnetDeviceId) == API_SUCCESS)
                {
                    LogMfc.Debug("Device Id is  " + schema.BacnetDeviceId.ToString() + " And NetworkId is " + _schema.BacnetNetworkId.ToString());
                }
                else
                {
                    LogMfc.Debug("Error Register Device with ID:" + _schema.BacnetDeviceId.ToString());
                }

                // Rebuilds the object table from the whole block tree; this assigns BacnetConfig
                // to ports that lack one, advancing the static counters.
                BacnetConfigs = CreateObjectList(_schema.FunctionBlock);

                //construct objects//
                
                foreach (PortBaseMfc port in BacnetConfigs.Values)
                {
                    // Each table entry is registered with the library under the schema's device; a
                    // failed registration is only logged and the port stays in the table, so
                    // GetPort can still return it.
                    BacnetObjectConfig config = port.BacnetConfig;
                    uint nStatus = BACnetAPI_RegisterBACnetObject(_schema.BacnetDeviceId, (uint)config.ObjectType, config.ObjectID);
                    if (nStatus != API_SUCCESS)
                    {
                        LogMfc.Debug(string.Format("Error: (Device_ID, Object_Type, Object_ID:{0}:{1}:{2})", schema.BacnetDeviceId, config.ObjectType, config.ObjectID));
                    }
                }

                //Options
                uint nResult = BACnetAPI_UpdatePropertyOption(_schema.BacnetDeviceId, (uint)BacnetObjectType.Analog_Value, 85, 4);
                // Property 85 (which the callbacks treat as Present_Value) of every Analog_Value
                // and Binary_Value object gets option 4; a failure is logged and start-up
                // continues.
                if (nResult != API_SUCCESS)
                {
                    LogMfc.Debug(String.Format("Error: (Device_ID, Object_Type:{0}:{1})", schema.BacnetDeviceId, BacnetObjectType.Analog_Value));
                }
                nResult = BACnetAPI_UpdatePropertyOption(_schema.BacnetDeviceId, (uint)BacnetObjectType.Binary_Value, 85, 4);
                if (nResult != API_SUCCESS)
                {
                    LogMfc.Debug(String.Format("Error: (Device_ID, Object_Type:{0}:{1})", schema.BacnetDeviceId, BacnetObjectType.Binary_Value));
                }

                // Must be true before StartThread, which only creates the thread when the flag is
                // set, and before Receive runs, whose loop exits at once when it is false.
                m_bStart = true;
                
                StartThread();
            }
            catch (Exception ex)
            {
                LogMfc.Debug("Start Error: " + ex.Message);
            }
            finally
            {
                Monitor.Exit(ThreadLock);
            }
        }

        /// <summary>
        /// Clearing the flag lets the receive loop end on its next pass (after the packets
        /// currently available are drained and the 20 ms sleep), and that thread then closes the
        /// socket and clears m_thread.
        /// </summary>
        public void Stop()
        {
            MonitorExt.Enter(ThreadLock);
            try
            {
                LogMfc.Debug("Stopping thread sending bacnet for MFC device id: " + _schema.BacnetDeviceId.ToString() + ", and Bacnet network id: " + _schema.BacnetNetworkId.ToString());
                m_bStart = false;
                // Counters go back to zero so the next Start allocates ids from 1 again, except
                // where existing configs raise them.
                ResetIds();
            }
            catch (Exception ex)
            {
                LogMfc.Debug("Stop Error: " + ex.Message);
            }
            finally
            {
                Monitor.Exit(ThreadLock);
            }
        }

        /// <summary>
        /// Static, so it resets the counters for every instance and for callers of the static
        /// CreateObjectList.
        /// </summary>
        public static void ResetIds()
        {
            AIId = 0;
            BIId = 0;
            AVId = 0;
            BVId = 0;
            AOId = 0;
            BOId = 0;
        }

        /// <summary>
        /// Runs Receive on a new named thread; if m_bStart is false, nothing is started and only a
        /// log line is written.
        /// </summary>
        private void StartThread()
        {
            try
            {
                if (m_bStart)
                {
                    m_thread = new Thread(new ThreadStart(Receive));
                    m_thread.Name = "BacnetServerMFC";
                    m_thread.Start();
                }
                else
                {
                    LogMfc.Debug("Schema does not start");
                }
            }
            catch (Exception e)
            {
                // An exception from creating or starting the thread is logged only while the
                // server is still meant to run.
                if (m_bStart)
                {
                    LogMfc.DebugExc("Run thread receive", e);
                }
            }
        }
        
        /// <summary>
        /// Main thread to handle receive bacnet packet and send respond infomation
        /// </summary>
        public void Receive()
        {
            // Runs until Stop clears m_bStart; each pass drains all queued datagrams, then sleeps
            // 20 ms, so a packet waits at most about one sleep interval before it is handled.
            LogMfc.Debug("Create thread");
            // Tells Start that this thread is live; cleared on the normal exit path below.
            m_Thread_Exit = true;
            while (m_bStart)
            {
                try
                {
                    // Guards against the client having been closed and nulled by Start while this
                    // thread was running; the thread then returns without its own cleanup.
                    if (m_bacnetClient == null)
                    {
                        LogMfc.Debug("m_bacnetClient is null");
                        return;
                    }
                    // Polling Available keeps Receive from blocking, so the loop can notice
                    // m_bStart turning false without any packet arriving.
                    while (m_bacnetClient.Available > 0)
                    {
                        /////////////////////////////////////////////////////////////////////////////
                        //Receive Data
                        byte[] data = m_bacnetClient.Receive(ref m_endPoint);
                        // After Receive, m_endPoint holds the sender's address and port, which
                        // identify where the library's reply must go.
                        LogMfc.Debug(String.Format("Handle data length: {0} from source {1}", data.Length, m_endPoint.ToString()));

                        // Builds the 6-byte connection string: 4 address bytes, then the port from
                        // BitConverter in host byte order; for example, port 47808 (0xBAC0) on a
                        // little-endian host gives bytes 0xC0, 0xBA at offsets 4 and 5, which
                        // SendUDPMessage decodes back as (0xBA << 8) + 0xC0 = 47808.
                        byte[] IPAddressBytes = m_endPoint.Address.GetAddressBytes();
                        byte[] portBytes = BitConverter.GetBytes((UInt16)m_endPoint.Port);
                        byte[] connString = new byte[6];
                        System.Buffer.BlockCopy(IPAddressBytes, 0, connString, 0, IPAddressBytes.Length);
                        // The library processes the packet synchronously and, through
                        // SendUDPMessage, can reply on this thread before the call returns.
                        System.Buffer.BlockCopy(portBytes, 0, connString, IPAddressBytes.Length, portBytes.Length);

                        //Send To APIDLL to process data//
                        uint nStatus = BACnetAPI_BACnetProcessMessage(data, (UInt16)data.Length, connString, 6);// Use to get callback on "SendUDPMessage"

                        // Write as XML ... don't truncate any data.
                        byte[] it = new byte[2048];
                        // The packet is decoded a second time into XML in a 2048-byte buffer; the
                        // returned length marks how much of that buffer holds text.
                        uint nOutMsgLength = BACnetAPI_ProcessMessageAsXML(data, (UInt16)data.Length, it, (UInt16)it.Length);
                        if (nOutMsgLength > 0)
                        {
                            // The whole buffer is decoded as UTF-8, and only the first
                            // nOutMsgLength characters are kept, dropping the unused tail of the
                            // buffer.
                            String outMessage = new string(Encoding.UTF8.GetString(it).ToCharArray(0, (int)nOutMsgLength));
                            ReadXmlReaderInStack(outMessage);
                        }
                    }

                    // Wait at least 20 milliseconds
                    Thread.Sleep(20);
                }
                catch (Exception e)
                {
                    // Any exception in one pass is logged and the loop continues, so a single bad
                    // packet does not end the thread.
                    LogMfc.DebugExc("Receive", e);
                }
            }
            // Reached only after m_bStart turns false; the socket is closed and released so a
            // later Start can bind the port again.
            try
            {
                m_bacnetClient.Close();
                m_bacnetClient = null;
            }
            catch (Exception)
            {
            }

            // Marks the thread as finished so the next Start does not try to abort it.
            m_Thread_Exit = false;
            m_thread = null;
            LogMfc.Debug("Stopping Thread ");
        }

        /// <summary>
        /// Parses the library's XML output and prints the first objectinstance found under the
        /// callback argument path to the console; parse errors from selection are swallowed, while
        /// errors from building the document propagate to the caller's catch.
        /// </summary>
        private void ReadXmlReaderInStack(string aValue)
        {
            TextReader textReaderObj = new StringReader(aValue);
            XPathDocument xpathdocObj = new XPathDocument(XmlReader.Create(textReaderObj));
            XPathNavigator xnavObj; xnavObj = xpathdocObj.CreateNavigator();
            try
            {
                // Absolute path from the bacnetapi root; if any element along it is missing,
                // MoveNext returns false and nothing is printed.
                XPathNodeIterator nodesNodeIterator = xnavObj.Select("/bacnetapi/bacnetobject/bacnetcallback/bacnetobjectproperty/callbackarguments/objectinstance");
                if (nodesNodeIterator.MoveNext())
                {
                    Console.WriteLine(": " + nodesNodeIterator.Current.Value);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// For schema versions above 19 the counters restart at zero before the tree is walked; for
        /// older versions they continue from their current values.
        /// </summary>
        private Dictionary<ulong, PortBaseMfc> CreateObjectList(FunctionBlockMfc fb)
        {
            if (fb.Schema.VersionNumber > 19)
            {
                ResetIds();
            }

            Dictionary<ulong, PortBaseMfc> objectList = new Dictionary<ulong, PortBaseMfc>();
            CreateObjectList(fb, objectList);
            return objectList;
        }

        /// <summary>
        /// Walks one block's ports, then recurses into each sub-block depth-first, so ids keep
        /// counting across the whole tree and all ports land in the one dictionary.
        /// </summary>
        public static void CreateObjectList(FunctionBlockMfc fb, Dictionary<ulong, PortBaseMfc> objectList)
        {
            // OrderBy on a bool sorts false first, so ports that already have a config are visited
            // before new ones; their ids raise the counters before any new id is allocated.
            // Example: existing Analog_Value ids 5 and 2, then a new numeric parameter: AVId
            // becomes 5, and the new port gets 6.
            IList<PortBaseMfc> allPorts = fb.PortListMfc.Values.OrderBy(p => p.BacnetConfig == null).ToList<PortBaseMfc>();
            // Versions below 20 keep the dictionary's own order, so new ids may be allocated
            // before existing ones raise the counters.
            if (fb.Schema.VersionNumber < 20)
            {
                allPorts = fb.PortListMfc.Values;
            }

            foreach (var port in allPorts)
            {
                // Ports not marked for BACnet are neither assigned an id nor added to the table.
                if (port.VisibleBacnet)
                {
                    // A config is built only once per port; on later Starts the stored config is
                    // reused and only raises the counters.
                    if (port.BacnetConfig == null)
                    {
                        // Parameters become Binary_Value or Analog_Value objects depending on
                        // whether their value type is Boolean.
                        if (port.PortType == PortTypes.Parameter)
                        {
                            port.BacnetConfig = CreatePortDefinition(port.Current);
                        }
                        else if (port is BasicPortBaseMfc)
                        {
                            // For basic ports, a connector that is an input gets an Output object
                            // and one that is an output gets an Input object; a basic port that is
                            // neither keeps a null config.
                            if (port.Current.IsInput == true)
                            {
                                port.BacnetConfig = GetDefinesBasicPortOutput(port.Current);
                            }
                            else if (port.Current.IsOutput == true)
                            {
                                port.BacnetConfig = GetDefinesBasicPortInput(port.Current);
                            }
                        }
                        else
                        {
                            // Non-basic ports that are both input and output become Value objects;
                            // one-directional ones follow the same swapped mapping as basic ports.
                            if (port.Current.IsOutput && port.Current.IsInput)
                            {
                                port.BacnetConfig = CreatePortDefinition(port.Current);
                            }
                            else if (port.Current.IsOutput)
                            {
                                port.BacnetConfig = GetDefinesBasicPortInput(port.Current);
                            }
                            else if (port.Current.IsInput)
                            {
                                port.BacnetConfig = GetDefinesBasicPortOutput(port.Current);
                            }
                        }
                    }
                    else
                    {
                        //Command Filter
                        switch (port.BacnetConfig.ObjectType)
                        {
                            // Each existing id raises its type's counter to the maximum seen, so
                            // the next allocated id of that type is one higher than any already in
                            // use.
                            case BacnetObjectType.Analog_Input:
                                AIId = (port.BacnetConfig.ObjectID > AIId) ? port.BacnetConfig.ObjectID : AIId;
                                break;
                            case BacnetObjectType.Analog_Output:
                                AOId = (port.BacnetConfig.ObjectID > AOId) ? port.BacnetConfig.ObjectID : AOId;
                                break;
                            case BacnetObjectType.Analog_Value:
                                AVId = (port.BacnetConfig.ObjectID > AVId) ? port.BacnetConfig.ObjectID : AVId;
                                break;
                            case BacnetObjectType.Binary_Input:
                                BIId = (port.BacnetConfig.ObjectID > BIId) ? port.BacnetConfig.ObjectID : BIId;
                                break;
                            case BacnetObjectType.Binary_Output:
                                BOId = (port.BacnetConfig.ObjectID > BOId) ? port.BacnetConfig.ObjectID : BOId;
                                break;
                            case BacnetObjectType.Binary_Value:
                                BVId = (port.BacnetConfig.ObjectID > BVId) ? port.BacnetConfig.ObjectID : BVId;
                                break;
                        }
                    }

                    // Called even when no branch above set a config; in that case
                    // AddPortToObjectList reads a null BacnetConfig and throws.
                    AddPortToObjectList(port, objectList);
                }
            }

            // Sub-blocks are processed after this block's ports, so their new ids follow the
            // parent's.
            foreach (FunctionBlockMfc sub in fb.FunctionBlockList.Values)
            {
                CreateObjectList(sub, objectList);
            }
        }

        /// <summary>
        /// Add Function Block (or port) to object list
        /// </summary>
        /// <param name="port"></param>
        private static void AddPortToObjectList(PortBaseMfc port, Dictionary<ulong, PortBaseMfc> objectList)
        {
            // A null dictionary makes this a no-op; when two ports map to the same key, the first
            // one added stays and the second is only logged.
            if (objectList != null)
            {
                ulong id = getID(port.BacnetConfig.ObjectID, (uint)port.BacnetConfig.ObjectType);
                if (objectList.ContainsKey(id) == false)
                {
                    LogMfc.Debug("Add object id: " + port.BacnetConfig.ObjectID.ToString() + " Type:" + port.BacnetConfig.ObjectType.ToString() + " PortName: " + port.Name);
                    objectList.Add(id, port);
                }
                else
                {
                    LogMfc.Debug("object id " + id.ToString() + " already exists " + port.Name);
                }
            }
        }

        /// <summary>
        /// Packs id and type into one key; for example, object id 3 with type 2 gives 3 × 1000 + 2
        /// = 3002, so keys are distinct only while the type stays below 1000.
        /// </summary>
        private static ulong getID(uint objectID, uint objectType)
        {
            return objectID * 1000u + objectType;
        }

        //This associates a port definition for Analog_Value, to a port identifier.  
        private static BacnetObjectConfig CreatePortDefinition(PortConnector portConnector)
        {
            // Copies the connector's display range and precision, then takes the next Value id;
            // for example, with BVId at 4, a Boolean connector becomes Binary_Value 5.
            BacnetObjectConfig config = new BacnetObjectConfig();
            config.DecimalPlaces = portConnector.DecimalPlaces;
            config.Max = portConnector.Max;
            config.Min = portConnector.Min;
            if (portConnector.ValueType == PortConnectorValueTypes.Boolean)
            {
                BVId += 1;
                config.ObjectType = BacnetObjectType.Binary_Value;
                config.ObjectID = BVId;
            }
            else
            {
                AVId += 1;
                config.ObjectType = BacnetObjectType.Analog_Value;
                config.ObjectID = AVId;
            }
            return config;
        }
        //This associates a port definition for Analog_Output, to a port identifier.  
        private static BacnetObjectConfig GetDefinesBasicPortOutput(PortConnector portConnector)
        {
            // Same allocation as CreatePortDefinition, but it produces Binary_Output or
            // Analog_Output objects from the BOId and AOId counters.
            BacnetObjectConfig config = new BacnetObjectConfig();
            config.DecimalPlaces = portConnector.DecimalPlaces;
            config.Max = portConnector.Max;
            config.Min = portConnector.Min;
            if (portConnector.ValueType == PortConnectorValueTypes.Boolean)
            {
                BOId += 1;
                config.ObjectType = BacnetObjectType.Binary_Output;
                config.ObjectID = BOId;
            }
            else
            {
                AOId += 1;
                config.ObjectType = BacnetObjectType.Analog_Output;
                config.ObjectID = AOId;
            }
            return config;
        }
        //This associates a port definition for Analog_Input, to a port identifier.
        private static BacnetObjectConfig GetDefinesBasicPortInput(PortConnector portConnector)
        {
            // Same allocation again, producing Binary_Input or Analog_Input objects from the BIId
            // and AIId counters.
            BacnetObjectConfig config = new BacnetObjectConfig();
            config.DecimalPlaces = portConnector.DecimalPlaces;
            config.Max = portConnector.Max;
            config.Min = portConnector.Min;
            if (portConnector.ValueType == PortConnectorValueTypes.Boolean)
            {
                BIId += 1;
                config.ObjectType = BacnetObjectType.Binary_Input;
                config.ObjectID = BIId;
            }
            else
            {
                AIId += 1;
                config.ObjectType = BacnetObjectType.Analog_Input;
                config.ObjectID = AIId;
            }
            return config;
        }

        //Bacnet option
        private unsafe bool SetupCallbacks()
        {
            // Registers the send hook first; the registrations stop at the first failure, leaving
            // the earlier ones in place with the library.
            m_sendMessageDelegate = SendUDPMessage;            
            if (BACnetAPI_RegisterSendUDPMessage (m_sendMessageDelegate) != API_SUCCESS)
            {
                LogMfc.Debug("Error 0x48c1f820:RegisterSendUDPMessage");
                return false;
            }
            
            //Return value
            m_callbackGetPropertyReal = GetPropertyReal;
            // Getters are registered for float, double, bool, enum and string, so the library can
            // ask for a property in whichever representation it needs.
            if (BACnetAPI_RegisterCallbackGetPropertyReal(m_callbackGetPropertyReal) != API_SUCCESS)
            {
                LogMfc.Debug("Error: RegisterCallbackGetPropertyReal");
                return false;
            }
            m_callbackGetPropertyDouble = GetPropertyDouble;
            if (BACnetAPI_RegisterCallbackGetPropertyDouble(m_callbackGetPropertyDouble) != API_SUCCESS)
            {
                LogMfc.Debug("Error: RegisterCallbackGetPropertyDouble");
                return false;
            }
            m_callbackGetPropertyBool = GetPropertyBool;
            if (BACnetAPI_RegisterCallbackGetPropertyBool(m_callbackGetPropertyBool) != API_SUCCESS)
            {
                LogMfc.Debug("Error: RegisterCallbackGetPropertyBool");
                return false;
            }
            m_callbackGetPropertyEnum = GetPropertyEnum;
            if (BACnetAPI_RegisterCallbackGetPropertyEnum(m_callbackGetPropertyEnum) != API_SUCCESS)
            {
                LogMfc.Debug("Error: RegisterCallbackGetPropertyEnum");
                return false;
            }
            m_callbackGetPropertyCharString = GetPropertyCharString;
            if (BACnetAPI_RegisterCallbackGetPropertyCharString(m_callbackGetPropertyCharString) != API_SUCCESS)
            {
                LogMfc.Debug("Error: RegisterCallbackGetPropertyCharString");
                return false;
            }
            //Set
            m_callbackSetPropertyReal = SetPropertyReal;
            // Setters follow the same pattern; each one writes into the port's current value.
            if (BACnetAPI_RegisterCallbackSetPropertyReal(m_callbackSetPropertyReal) != API_SUCCESS)
            {
                LogMfc.Debug("Error: RegisterCallbackSetPropertyReal");
                return false;
            }
            m_callbackSetPropertyDouble = SetPropertyDouble;
            if (BACnetAPI_RegisterCallbackSetPropertyDouble(m_callbackSetPropertyDouble) != API_SUCCESS)
            {
                LogMfc.Debug("Error: RegisterCallbackSetPropertyDouble");
                return false;
            }
            m_callbackSetPropertyBool = SetPropertyBool;
            if (BACnetAPI_RegisterCallbackSetPropertyBool(m_callbackSetPropertyBool) != API_SUCCESS)
            {
                LogMfc.Debug("Error: RegisterCallbackSetPropertyBool");
                return false;
            }
            m_callbackSetPropertyEnum = SetPropertyEnum;
            if (BACnetAPI_RegisterCallbackSetPropertyEnum(m_callbackSetPropertyEnum) != API_SUCCESS)
            {
                LogMfc.Debug("Error: RegisterCallbackSetPropertyEnum");
                return false;
            }

            // True only when all ten registrations reported success.
            return true;
        }

        /// <summary>
        /// Returns a port only when the request targets this schema's device and the type and
        /// instance pair was added by CreateObjectList; otherwise it returns null, and every
        /// callback then returns false.
        /// </summary>
        private PortBaseMfc GetPort(UInt32 deviceInstance, UInt32 objectType, UInt32 objectInstance)
        {
            // Requests for any other device instance are rejected here before the table lookup.
            if (deviceInstance == _schema.BacnetDeviceId)
            {
                ulong id = getID(objectInstance, objectType);
                if (BacnetConfigs.ContainsKey(id) == true)
                {
                    return BacnetConfigs[id];
                }
            }

            return null;
        }

        /// <summary>
        /// Send packet throw UDP connection
        /// </summary>
        /// <param name="ingore"></param>
        /// <param name="connectionString"></param>
        /// <param name="connectionStringLength"></param>
        /// <param name="payload"></param>
        /// <param name="iPayloadSize"></param>
        /// <param name="broadcast"></param>
        /// <returns></returns>
        public unsafe Boolean SendUDPMessage(IntPtr ingore, byte* connectionString, byte connectionStringLength, byte* payload, ushort iPayloadSize, bool broadcast)
        {
            // The first four connection-string bytes are read as dotted IPv4 text and parsed back
            // into an address.
            string bacnetConnectionStr = String.Format("{0}.{1}.{2}.{3}", connectionString[0], connectionString[1], connectionString[2], connectionString[3]);

            IPAddress m_ipAddress;
            IPAddress.TryParse(bacnetConnectionStr, out m_ipAddress);
            // The port is decoded from bytes 4 and 5 as little-endian, the layout Receive produces
            // with BitConverter on a little-endian host.
            UInt16 port = (UInt16)(((ushort)connectionString[5] << 8) + (ushort)connectionString[4]);
            IPEndPoint toendPoint = new IPEndPoint(m_ipAddress, port);

            // The library's buffer is copied into a managed array because UdpClient.Send takes a
            // byte array, not a raw pointer.
            byte[] managedPayload = new byte[iPayloadSize];
            Marshal.Copy((IntPtr)payload, managedPayload, 0, iPayloadSize);
            LogMfc.Debug(String.Format("Send number of bytes :{0} to destination: {1}", iPayloadSize, toendPoint.ToString()));

            // Reports success only when the socket accepted the full payload; this runs on the
            // receive thread during BACnetProcessMessage, using the socket bound in Start.
            if (m_bacnetClient.Send(managedPayload, managedPayload.Length, toendPoint) == iPayloadSize)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Answers reads of properties 85 and 87 for ports with a value: numbers are narrowed from
        /// the stored value to float, and Boolean ports give 1 when HasValueGT0 holds and 0
        /// otherwise.
        /// </summary>
        private unsafe bool GetPropertyReal(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, float* value)
        {
            PortBaseMfc port = GetPort(deviceIdentifier, objectType, objectInstance);
            if (port != null)
            {
                // Present_Value or Relinquish_Default
                if ((propertyIdentifer == 85) || (propertyIdentifer == 87))
                {
                    // A port without a current value gives false, so no value is written through
                    // the pointer.
                    if (port.Current.Value.HasValue)
                    {
                        if (port.Current.ValueType == PortConnectorValueTypes.Number)
                        {
                            *value = (float)port.Current.Value.Value;
                            return true;
                        }
                        else if (port.Current.ValueType == PortConnectorValueTypes.Boolean)
                        {
                            if (port.Current.Value.HasValueGT0)
                            {
                                *value = 1;
                            }
                            else
                            {
                                *value = 0;
                            }
                            return true;
                        }
                    }
                }
            }
            // Reached for unknown ports, other properties, missing values or value types other
            // than Number and Boolean.
            return false;
        }

        /// <summary>
        /// Same rules as GetPropertyReal but written as double, so numeric values are passed
        /// through without narrowing.
        /// </summary>
        private unsafe bool GetPropertyDouble(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, double* value)
        {
            PortBaseMfc port = GetPort(deviceIdentifier, objectType, objectInstance);
            if (port != null)
            {
                // Present_Value or Relinquish_Default
                if ((propertyIdentifer == 85) || (propertyIdentifer == 87))
                {
                    if (port.Current.Value.HasValue)
                    {
                        if (port.Current.ValueType == PortConnectorValueTypes.Number)
                        {
                            *value = port.Current.Value.Value;
                            return true;
                        }
                        else if (port.Current.ValueType == PortConnectorValueTypes.Boolean)
                        {
                            if (port.Current.Value.HasValueGT0)
                            {
                                *value = 1;
                            }
                            else
                            {
                                *value = 0;
                            }
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Serves only Boolean ports, writing HasValueGT0 for properties 85 and 87; numeric ports
        /// give false.
        /// </summary>
        private unsafe Boolean GetPropertyBool(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, bool* value)
        {
            PortBaseMfc port = GetPort(deviceIdentifier, objectType, objectInstance);
            if (port != null)
            {
                // Present_Value or Relinquish_Default
                if ((propertyIdentifer == 85) || (propertyIdentifer == 87))
                {
                    // Unlike the other getters, this one does not check Value.HasValue first.
                    if (port.Current.ValueType == PortConnectorValueTypes.Boolean)
                    {
                        *value = port.Current.Value.HasValueGT0;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same rules as GetPropertyReal but written as UInt32; numbers are converted with a cast,
        /// so the fractional part is dropped (2.7 becomes 2).
        /// </summary>
        private unsafe Boolean GetPropertyEnum(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, UInt32* value)
        {
            PortBaseMfc port = GetPort(deviceIdentifier, objectType, objectInstance);
            if (port != null)
            {
                // Present_Value or Relinquish_Default
                if ((propertyIdentifer == 85) || (propertyIdentifer == 87))
                {
                    if (port.Current.Value.HasValue)
                    {
                        // Only Number and Boolean value types produce a result; any other type
                        // falls through to false.
                        if (port.Current.ValueType == PortConnectorValueTypes.Number)
                        {
                            *value = (UInt32)port.Current.Value.Value;
                            return true;
                        }
                        else if (port.Current.ValueType == PortConnectorValueTypes.Boolean)
                        {
                            if (port.Current.Value.HasValueGT0)
                            {
                                *value = 1;
                            }
                            else
                            {
                                *value = 0;
                            }
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Serves property 77 with the port's name, writing the name's character count to length
        /// and its bytes in the system default encoding into the library's buffer.
        /// </summary>
        private unsafe Boolean GetPropertyCharString(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, System.IntPtr value, UInt16* length)
        {
            string name = string.Empty;
            PortBaseMfc port = GetPort(deviceIdentifier, objectType, objectInstance);
            if (port != null)
            {
                // Object_Name
                if (propertyIdentifer == 77)
                {
                    name = port.Name;
                }
            }

            // An unknown port, another property or an empty name leaves the buffer untouched and
            // returns false.
            if (name.Length > 0)
            {
                *length = (UInt16)name.Length;
                // The encoding here is the platform default code page, so the byte count equals
                // the character count only for characters that encode to one byte.
                byte[] bytesName = System.Text.Encoding.Default.GetBytes(name);
                Marshal.Copy(bytesName, 0, value, bytesName.Length);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes a client-supplied value into the port; Analog_Value and Binary_Value objects
        /// accept writes only when the connector is externally changeable, while objects of other
        /// types skip that check.
        /// </summary>
        private bool SetPropertyReal(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, byte priority, UInt32 errorCode, float value)
        {
            // Called by the BACnet API when a client writes a property
            PortBaseMfc port = GetPort(deviceIdentifier, objectType, objectInstance);
            if (port != null)
            {
                // The check is done before the property id, so a refused port returns false for
                // every property it is asked about.
                if ((objectType == (uint)BacnetObjectType.Analog_Value) || (objectType == (uint)BacnetObjectType.Binary_Value))
                {
                    if (port.Current.IsExternChangeable == false)
                    {
                        return false;
                    }
                }
                // Present_Value
                if (propertyIdentifer == 85)
                {
                    // Only property 85 is writable; numeric ports take the value as is.
                    if (port.Current.ValueType == PortConnectorValueTypes.Number)
                    {
                        port.Current.Value = value;
                        return true;
                    }
                    else if (port.Current.ValueType == PortConnectorValueTypes.Boolean)
                    {
                        // Boolean ports store 100 for any positive value and 0 otherwise; for
                        // example, 0.5 stores 100, and 0 or -1 store 0.
                        if (value > 0)
                        {
                            port.Current.Value = 100;
                        }
                        else
                        {
                            port.Current.Value = 0;
                        }
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Identical to SetPropertyReal except that the value arrives as a double.
        /// </summary>
        private bool SetPropertyDouble(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, byte priority, UInt32 errorCode, double value)
        {
            // Called by the BACnet API when a client writes a property
            PortBaseMfc port = GetPort(deviceIdentifier, objectType, objectInstance);
            if (port != null)
            {
                if ((objectType == (uint)BacnetObjectType.Analog_Value) || (objectType == (uint)BacnetObjectType.Binary_Value))
                {
                    if (port.Current.IsExternChangeable == false)
                    {
                        return false;
                    }
                }
                // Present_Value
                if (propertyIdentifer == 85)
                {
                    if (port.Current.ValueType == PortConnectorValueTypes.Number)
                    {
                        port.Current.Value = value;
                        return true;
                    }
                    else if (port.Current.ValueType == PortConnectorValueTypes.Boolean)
                    {
                        if (value > 0)
                        {
                            port.Current.Value = 100;
                        }
                        else
                        {
                            port.Current.Value = 0;
                        }
                        return true;
                    }
                }
            }

            return false;
        }
        
        /// <summary>
        /// Writes only to Boolean ports, storing 100 for true and 0 for false; numeric ports and
        /// other properties give false.
        /// </summary>
        private bool SetPropertyBool(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, byte priority, UInt32 errorCode, bool value)
        {
            // Called by the BACnet API when a client writes a property
            PortBaseMfc port = GetPort(deviceIdentifier, objectType, objectInstance);
            if (port != null)
            {
                if ((objectType == (uint)BacnetObjectType.Analog_Value) || (objectType == (uint)BacnetObjectType.Binary_Value))
                {
                    if (port.Current.IsExternChangeable == false)
                    {
                        return false;
                    }
                }
                // Present_Value
                if (propertyIdentifer == 85)
                {
                    // The same 100/0 encoding as the other setters, so the getters' HasValueGT0
                    // test reads it back as true or false.
                    if (port.Current.ValueType == PortConnectorValueTypes.Boolean)
                    {
                        if (value == true)
                            port.Current.Value = 100;
                        else
                            port.Current.Value = 0; 
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same rules as SetPropertyReal; the unsigned value is stored directly on numeric ports,
        /// and on Boolean ports any nonzero value stores 100.
        /// </summary>
        private unsafe bool SetPropertyEnum(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, byte priority, UInt32* errorCode, UInt32 value)
        {
            // Called by the BACnet API when a client writes a property
            PortBaseMfc port = GetPort(deviceIdentifier, objectType, objectInstance);
            if (port != null)
            {
                // The same write gate on Value objects as in the other setters.
                if ((objectType == (uint)BacnetObjectType.Analog_Value) || (objectType == (uint)BacnetObjectType.Binary_Value))
                {
                    if (port.Current.IsExternChangeable == false)
                    {
                        return false;
                    }
                }
                // Present_Value
                if (propertyIdentifer == 85)
                {
                    // For example, writing 7 to a numeric port stores 7, while writing 7 to a
                    // Boolean port stores 100.
                    if (port.Current.ValueType == PortConnectorValueTypes.Number)
                    {
                        port.Current.Value = value;
                        return true;
                    }
                    else if (port.Current.ValueType == PortConnectorValueTypes.Boolean)
                    {
                        if (value > 0)
                        {
                            port.Current.Value = 100;
                        }
                        else
                        {
                            port.Current.Value = 0;
                        }
                        return true;
                    }
                }
            }

            return false;
        }

    }

}
