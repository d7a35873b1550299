/*
 * Implements the communication port interface for a PLCnext-based controller by handing most work
 * to PLCnextSystem. A single PLCnextSystem instance lives in a static field shared by all ports
 * and is created on first need. Connect, Disconnect and ReConnect start, stop and restart that
 * instance, while module loading and port reads and writes go through static members of the
 * PLCnextSystem type. Initialize picks the active modules attached to this port's interface ID,
 * sorted by address, loads them and starts the system, so ConnectInfo must be set first. Port
 * value calls turn exceptions into error results; the configuration, addressing and module-type
 * members just report OK.
 */
using System;
using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.PHOENIX;

namespace Lorralor.Assemble.Model.Communication.Phoenix
{
    /// <summary>
    /// Controller Implementation(Datatransfer Model)
    /// </summary>
    public class PhoenixAxlComPort : IComPortMfc
    {
        #region Private Field

        /// <summary>
        /// Starts as true, so the Debug lines guarded by it are written until Trace is set to
        /// false.
        /// </summary>
        private bool m_bTrace = true;
        /// <summary>
        /// Compared with each module's ConnectionObject.ID to decide which modules belong to this
        /// port.
        /// </summary>
        private UInt16 communicationInterfaceID;
        /// <summary>
        /// DAS通讯接口
        /// </summary>
        protected CommunicationInterface _connectInfo;

        /// <summary>
        /// 通讯模块
        /// </summary>
        AnyModulMfc[] mModules;
        #endregion

        #region Public Methods and Properties

        /// <summary>
        /// Static, so every PhoenixAxlComPort shares one instance; starting or stopping it through
        /// one port affects all of them.
        /// </summary>
        public static PLCnextSystem PlcNextSystem;
        

        public PhoenixAxlComPort(UInt16 communicationInterfaceID)
        {
            this.communicationInterfaceID = communicationInterfaceID;
            // Created only when no port has created it yet; ResolveModules repeats the check.
            if(PlcNextSystem == null)
            {
                PlcNextSystem = new PLCnextSystem();
            }
        }
        /// <summary>
        /// 通讯接口参数
        /// </summary>
        public CommunicationInterface ConnectInfo
        {
            get { return _connectInfo; }
            set { _connectInfo = value; }
        }

        /// <summary>
        /// 输出调试信息
        /// </summary>
        public bool Trace
        {
            get { return m_bTrace; }
            set
            {
                m_bTrace = value;
                // PLCnextSystem.Trace is a static member of the type, so one port's setting
                // applies to all ports; it is only pushed once the shared instance exists.
                if (PlcNextSystem != null) { PLCnextSystem.Trace = m_bTrace; }
            }
        }

        #endregion

        private ResultInfo ResolveModules()
        {
            try
            {
                if(PlcNextSystem == null)
                {
                    PlcNextSystem = new PLCnextSystem();
                }
                // Requires ConnectInfo and its Schema; if either is null, the exception is caught
                // below and returned as an error result.
                mModules = ConnectInfo.Schema.ModulesMfc.Values.Where(CheckingConnectionObject).OrderBy(p => p.Address).ToArray();
                // Called on the PLCnextSystem type, not the shared instance; the same mModules
                // array is what GetAllModules reports.
                PLCnextSystem.InitializeAndLoad(mModules);
                
                //这是一个很重要的信号(确保此方法返回值一直为OK,否则无法连接)
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                // The error result names TorvonixModbusComPort as its source, as several Debug
                // messages in this class do.
                return new ResultInfo(ex, "TorvonixModbusComPort.ResolveModules");
            }
        }

        #region IComPort Members

        #region Connection

        public ResultInfo Connect()
        {
            LogMfc.Debug("TorvonixModbusComPort.Connect()");
            // Starts the shared system without resolving modules; Initialize is the path that
            // loads them first.
            PlcNextSystem.Start();
            return ResultInfo.OK;
        }

        public ResultInfo Connect(CommunicationInterface oConnectInfo)
        {
            LogMfc.Debug("TorvonixModbusComPort.Connect(CommunicationInterface oConnectInfo)");
            // Only stores the interface settings; nothing is contacted.
            _connectInfo = oConnectInfo;
            return ResultInfo.OK;
        }

        public ResultInfo Disconnect()
        {
            if (m_bTrace) { LogMfc.Debug("PhoenixAxlComPort.Disconnect()"); }
            PlcNextSystem.Stop();

            return ResultInfo.OK;
        }

        public ResultInfo ReConnect()
        {
        
            PlcNextSystem.Restart();
            return ResultInfo.OK;
        }

        public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
        {
            if (m_bTrace) { LogMfc.Debug("PhoenixAxlComPort.CanConnect(CommunicationInterface oConnectInfo)"); }
            // Stores oConnectInfo just as Connect(CommunicationInterface) does and reports OK
            // without testing anything, so it also sets what ResolveModules reads.
            _connectInfo = oConnectInfo;
            return ResultInfo.OK;
        }
        #endregion

        #region Communication


            /// <summary>
            /// 连接前初始化
            /// </summary>
            /// <param name="schema"></param>
            /// <returns></returns>
        public ResultInfo Initialize(SchemaMfc schema)
        {
            LogMfc.Debug("TorvonixModbusComPort.Initialize()");

            // The schema parameter is not used; modules come from ConnectInfo.Schema. The returned
            // ri is not examined, so Start runs and OK is returned even if loading failed.
            var ri = ResolveModules();
            //这是非常重要的步骤
            PlcNextSystem.Start();

            return ResultInfo.OK;
        }

        public ResultInfo InitializeModul(AnyModulMfc modul)
        {
            if (m_bTrace) { LogMfc.Debug("TorvonixModbusComPort.InitializeModul(AnyModulMfc modul)"); }
            // Forwards to the static PLCnextSystem.InitializeModul; unlike the port value methods,
            // this does not catch exceptions from it.
            PLCnextSystem.InitializeModul(modul);
            return ResultInfo.OK;
        }

        public ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
           
            return ResultInfo.OK;
        }

        /// <summary>
        /// 1.For Ports: 写端口参数
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            return ResultInfo.OK;
        }


        /// <summary>
        /// 写端口值
        /// </summary>
        public ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
			try
			{
				// Any exception becomes an error ResultInfo tagged SetPortValueByModbus instead of
				// propagating.
				return PLCnextSystem.SetPortValue(port);
			}
			catch (Exception ex)
			{
				return new ResultInfo(ex, "SetPortValueByModbus");
			}
		}


        public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
			try
			{
				return PLCnextSystem.SetPortValue(port, connector);
			}
			catch (Exception ex)
			{
				return new ResultInfo(ex, "SetPortValueByModbus");
			}
		}

        /// <summary>
        /// 读端口值
        /// </summary>
        public ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            try
            {
                // Reads follow the same pattern, with a tag naming the overload.
                return PLCnextSystem.GetPortValue(port);
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, "GetPortValue(BasicPortBaseMfc port)");
            }

        }

        /// <summary>
        /// 批量读端口值
        /// </summary>
        public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {

            try
            {
                return PLCnextSystem.GetPortValue(port, connector);
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, "GetPortValue(BasicPortBaseMfc port, PortConnector connector)");
            }
        }


        #endregion

        #region Modul

        /// <summary>
        /// 获取所有模块
        /// </summary>
        public String[] GetAllModules()
        {
            if (m_bTrace) { LogMfc.Debug("TorvonixModbusComPort.GetAllModules()"); }
            // Returns an empty array until Initialize has resolved modules. Otherwise the entries
            // are FirmwareID numbers as strings, in ascending module address order.
            if (mModules == null) return new string[0];
            string[] modules = new string[mModules.Length];
            int index = 0;
            foreach (AnyModulMfc mfc in mModules)
            {
                modules[index] = mfc.FirmwareID.ToString();
                index++;
            }

            return modules;
        }

        /// <summary>
        /// 修改模块地址
        /// </summary>
        /// <param name="iOldAddress">当前地址</param>
        /// <param name="iNewAddress">修改地址</param>
        public ResultInfo ChangeAddress(UInt64 iOldAddress, UInt64 iNewAddress)
        {
            return ResultInfo.OK;
        }

        /// <summary>
        /// 获取模块类型
        /// </summary>
        /// <param name="iAddress">地址，单台设置为0</param>
        public ResultInfo GetModulType(int timeout, UInt64 iAddress, out Int32 iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            // The out values are zero or empty and the result is OK; no module is queried.
            iTorvonixType = 0;
            strFirmware = string.Empty;
            strFullFirmware = string.Empty;
            return ResultInfo.OK;
        }

        /// <summary>
        /// 获取第一个Modul
        /// </summary>
        /// <returns></returns>
        public ResultInfo GetFirstModulType(int timeout, out UInt64 iAddress, out Int32 iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            iAddress = (UInt64)0;
            iTorvonixType = 0;
            strFirmware = string.Empty;
            strFullFirmware = string.Empty;
            return ResultInfo.OK;
        }

        /// <summary>
        /// 恢复出厂设置
        /// </summary>
        /// <param name="iAddress">地址，单台设置为0</param>
        public ResultInfo ResetModul(UInt64 iAddress)
        {
            return ResultInfo.OK;
        }


        /// <summary>
        /// 获取端口参数
        /// </summary>
        public ResultInfo GetPortConfig(BasicPortBaseMfc port)
        {
            return ResultInfo.OK;
        }


        /// <summary>
        /// 设置端口模式
        /// </summary>
        public ResultInfo SetPortMode(KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }


        /// <summary>
        /// 获取端口模式
        /// </summary>
        public ResultInfo GetPortMode(KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }
        #endregion

        private Boolean CheckingConnectionObject(AnyModulMfc a)
        {
            // A module counts only when it is active and attached to this port's interface ID.
            return a.IsActive && a.ConnectionObject.ID == communicationInterfaceID;
        }
        #endregion
    }
}
