/*
 * Connects the application's modules and ports to the PLC runtime behind ArpSystemModule: it
 * writes a description per module, starts or restarts the runtime, then moves values between ports
 * and the runtime. InitializeAndLoad empties two static lookups, and InitializeModul, called
 * afterwards per module, fills them with ArpPlcIoContext objects keyed by module address, port
 * address and connector id. GetPortValue reads through contexts in io, and SetPortValue writes
 * through those in ioFDI. Both return an error result while the runtime is not running. Serial
 * modules are served by Modbus RTU request and response exchanges, all others by reading and
 * writing scaled process-image buffers.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using MonoServer.Model.PHOENIX;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Ports.Torvonix;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.PHOENIX
{
    /// <summary>
    /// All state is static, so every instance shares the same lookups and runtime; instances only
    /// add the Stop, Start and Restart wrappers around ArpSystemModule.
    /// </summary>
    public class PLCnextSystem
    {
        /// <summary>
        /// IO-Contexte für analoge Eingangs- und binäre Ein- bzw. Ausgangssignale
        /// </summary>
        /// <remarks>Nur diese IO-Signale werden in den Scan-Zyklus von ARP_SYSTEM aufgenommen.</remarks>
        private static Dictionary<int, ArpPlcIoContext> io= new Dictionary<int, ArpPlcIoContext>();

        /// <summary>
        /// IO-Contexte für binäre Eingangssignale des FDI-Moduls
        /// </summary>
        private static Dictionary<int, ArpPlcIoContext> ioFDI = new Dictionary<int, ArpPlcIoContext>();

        /// <summary>
        /// True until the first InitializeAndLoad pass has called ArpSystemModule.Init; it selects
        /// Init on that pass and Restart on every later one. It is cleared only after Init
        /// returned, so a pass that throws earlier leaves it true and the next pass tries Init
        /// again.
        /// </summary>
        private static bool _initialize = true;

        /// <summary>
        /// Zero pointer handed to ArpPlcIoContext when GetIoContext has to build a synthetic
        /// context because the runtime offers no matching data point.
        /// </summary>
        private static readonly IntPtr _noPtr = new IntPtr(0);

        #region "Eigenschaft"

        /// <summary>
        /// A static constructor runs before the first static member is used, so the application
        /// name is already set in XmlModule when InitializeAndLoad creates the description files.
        /// </summary>
        static PLCnextSystem()
        {
            XmlModule.SetApplicationName("ArpDemoApp");
        }
        /// <summary>
        /// True wenn Trace-Ausgabe in Arp.System.Logger erfolgen soll
        /// </summary>
        public static bool Trace
        {
            // Pure pass-through: the flag lives in ArpSystemModule, not in this class, and every
            // Trace check in this file reads it from there.
            get { return ArpSystemModule.Trace; }
            set { ArpSystemModule.Trace = value; }
        }

        #endregion

        /// <summary>
        /// Every exception is logged and swallowed, so callers get no failure signal. A module
        /// whose files cannot be created stops the loop, and that pass then neither runs Init nor
        /// Restart.
        /// </summary>
        public static void InitializeAndLoad(AnyModulMfc[] myModules)
        {
            LogMfc.Trace2Debug = true;
            LogMfc.Debug("PLCnextSystem.InitializeAndLoad");

            // Both lookups start empty on every load, so InitializeModul must be run again for all
            // modules after this method; contexts registered earlier are dropped.
            io.Clear();
            ioFDI.Clear();

            try
            {
                for (int i = 0; i < myModules.Length; i++)
                {
                    AnyModulMfc modul = myModules[i];

                    string name = LinkModul.GetTicFilename(modul, Trace);

                    int id = ConstMfc.GetPhoenixNumber(modul.ModulType);
                    LogMfc.Debug("MODUL: " + i.ToString() + " TicID: "+ id.ToString() + " Ports: "+ modul.PortListMfc.Values.Length.ToString() + " - " + name);

                    string message;
                    // Arguments are the module address, the 1-based position i + 1 (the first
                    // array entry gets 1), the type number from ConstMfc, the total module count
                    // and the file name. A false result becomes an InvalidOperationException
                    // carrying the returned message, which the handler below only logs.
                    if (!XmlModule.CreateTicFiles((int)modul.Address, i + 1, id, myModules.Length, name.ToString(), out message))
                    {
                        throw new InvalidOperationException("Error loading xml-files into PLCnext-System:" + message);
                    }
                }
                // The first complete pass starts the runtime with Init and clears the flag; every
                // later pass calls Restart instead.
                if (_initialize)
                {
                    LogMfc.Debug("ArpSystemModule.Init=" + ArpSystemModule.Init());
                    _initialize = false;
                }
                else
                {
                    LogMfc.Debug("ArpSystemModule.Restart=" + ArpSystemModule.Restart());
                }
            }
            catch (ApplicationException ex)
            {
                // The handlers differ only in their log text; none of them rethrows.
                LogMfc.DebugExc("ArpSystemModule.Init", ex);
            }
            catch (ArgumentNullException ex)
            {
                LogMfc.DebugExc("ArpSystemModule.Init", ex);
            }
            catch (InvalidOperationException ex)
            {
                LogMfc.DebugExc("ArpSystemModule.Init or Restart:", ex);
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc("RARP Error:", ex);
            }
        }

        /// <summary>
        /// Stoppt PLC-System
        /// </summary>
        /// <returns>True bei Erfolg</returns>
        public bool Stop()
        {
            if (Trace)
            {
                LogMfc.Debug("ArpSystemModule.Stop: call");
            }
            // The result comes straight from ArpSystemModule.Stop. A failure is always logged,
            // while success is logged only with Trace on.
            bool stopped = ArpSystemModule.Stop();
            if (!stopped)
            {
                LogMfc.Debug("ArpSystemModule.Stop: failed");
            }
            else if (Trace)
            {
                LogMfc.Debug("ArpSystemModule.Stop: ok");
            }

            return stopped;
        }

        /// <summary>
        /// PLCnext-Komponente starten
        /// </summary>
        /// <returns>True bei Erfolg</returns>
        public bool Start()
        {
            if (Trace)
            {
                LogMfc.Debug("ArpSystemModule.Start: state =" + ArpSystemModule.State);
            }
            // An already running runtime counts as success and Start is not called again, so
            // repeated calls do not start it twice.
            if (ArpSystemModule.IsRunning)
            {
                return true;
            }
            else
            {
                if (Trace)
                {
                    LogMfc.Debug("ArpSystemModule.Start: call");
                }
                // Otherwise the result of ArpSystemModule.Start is returned as is.
                return ArpSystemModule.Start(400);
            }
        }

        /// <summary>
        /// PLCnext-System neu starten
        /// </summary>
        /// <returns>True bei Erfolg</returns>
        public bool Restart()
        {
            // Restarts only a runtime that is not running. A running one is left alone and
            // reported as success, so this call cannot force a restart of a live runtime.
            if (!ArpSystemModule.IsRunning)
            {
                if (Trace)
                {
                    LogMfc.Debug("ArpSystemModule.Restart: called");
                }
                return ArpSystemModule.Restart();
            }
            else
            {
                return true;
            }
        }

        #region "Statische (private) Funktionen"

        /// <summary>
        /// Liefert Schlüssel für IO-Signal-Abbild (im IO-Dictionary)
        /// </summary>
        private static int GetKey(PortConnector c)
        {
            // Packs three numbers into one int: module address from bit 16 up, port MAddress
            // shifted by 8, and ConID added in. Example: module address 3, MAddress 2, ConID 1
            // gives 3·65536 + 2·256 + 1 = 197121. InitializeModul registers under this key and
            // GetPortValue/SetPortValue look up with it, so all of them must use the same Current
            // connector of a port.
            return (int)((((BasicPortBaseMfc)c.Port).Modul.Address << 16) + (ulong)(c.Port.MAddress << 8) + c.ConID);
        }

        /// <summary>
        /// Liefert Schlüssel für IO-Signal-Abbild (im IO-Dictionary)
        /// </summary>
        private static int GetKey(AnyModulMfc c)
        {
            // Module-wide key for modules served by a single context for all channels: the module
            // address shifted by 16 plus 0xff, e.g. address 3 gives 196608 + 255 = 196863.
            return (int)((c.Address << 16) + 0xff);
        }

        #endregion

        #region "Statische Funktionen

        /// <summary>
        /// Liefert IO-Signal-Instanz für den ein oder mehrere manuell angelegte XML-IO-Daten
        /// </summary>
        public static ArpPlcIoContext GetIoContext(
            string nodeIdName,
            ArpPlcDataTypes dataType,
            int dataCount, int digits, double scaleFromMin, double scaleFromMax, double scaleToMin, double scaleToMax)
        {
            ArpPlcIoContext c = null;

            // Liefert Instanz der ersten Instanz, andernfalls null
            c = ArpSystemModule.GetIoContext(nodeIdName, dataType, dataCount, digits, scaleFromMin, scaleFromMax, scaleToMin, scaleToMax);
            // When the runtime has no matching data point, a synthetic context with zero pointers
            // is built instead of returning null. Callers can therefore always set properties such
            // as Check8000, Inp or Reset on the result; such cases are logged with the word
            // synthetisch.
            if (c == null)
            {
                LogMfc.Debug("GetIoContext:XML " + nodeIdName + ":" + dataType + ":" + dataCount + " - synthetisch");
                // BOOL points use the shorter constructor that only takes the target limits; the
                // source range, data count and digits are not passed for them.
                if (dataType == ArpPlcDataTypes.BOOL)  // boolean
                {
                    c = new ArpPlcIoContext(nodeIdName, _noPtr, _noPtr, _noPtr, scaleToMin, scaleToMax);
                }
                else
                {
                    c = new ArpPlcIoContext(nodeIdName, _noPtr, _noPtr, dataType, dataCount, digits, scaleFromMin, scaleFromMax, scaleToMin, scaleToMax);
                }
            }

            return c;
        }

        /// <summary>
        /// Liefert IO-Signal-Instanz für den ein oder mehrere manuell angelegte XML-IO-Daten
        /// </summary>
        public static ArpPlcIoContext GetIoContext(string nodeIdName, ArpPlcDataTypes dataType, int digits = 0, int dataCount = 1, bool IsComPort = false)
        {
            // Shorter form used for binary points and byte buffers: the scale is fixed, 0 to 100
            // going to the runtime and to the BOOL fallback. Note the parameter order, digits
            // before dataCount, which is the reverse of the first overload.
            ArpPlcIoContext c = null;
            // Liefert Instanz der ersten Instanz, andernfalls null
            c = ArpSystemModule.GetIoContext(nodeIdName, dataType, digits, dataCount, 0, 100, IsComPort);
            if (c == null)
            {
                LogMfc.Debug("GetIoContext:XML " + nodeIdName + ":" + dataType + ":" + digits + " - synthetisch");
                if (dataType == ArpPlcDataTypes.BOOL)  // boolean
                {
                    c = new ArpPlcIoContext(nodeIdName, _noPtr, _noPtr, _noPtr, 0, 100);
                }
                else
                {
                    // The synthetic non-BOOL context receives dataCount, digits and the IsComPort
                    // flag given by the caller.
                    c = new ArpPlcIoContext(nodeIdName, _noPtr, _noPtr, dataType, dataCount, digits, IsComPort);
                }
            }
            return c;
        }
        

        /// <summary>
        /// Ermittelt die benötigten IO-Signal-Instanzen für das Ein- bzw. Ausgänge eines Ports
        /// </summary>
        /// <remarks>Es werden dabei ggf. die Adress- und Instanz-Verweise gemäß des Port-Typ-s und der eingestellten Port-Konfiguration aufgebaut. </remarks>
        /// <param name="modul"></param>
        public static void InitializeModul(AnyModulMfc modul)
        {
            if (Trace)
            {
                LogMfc.Debug("InitializeModul:" + ((ModulTypes)modul.ModulType).ToString());
            }

            // Adresse für den logischen Datenpunkt an der PLC-Schnittstelle aus der Klemme:
            string bodyName = modul.Address.ToString() + ".ad.";
            int key;

            // The 32-channel input module is read as one UDINT and the 16-channel module below as
            // one UINT, each stored under the module-wide key. The method returns without looking
            // at their ports; GetPortValue later spreads the bits over those ports. A second call
            // for the same module throws from Dictionary.Add because the key already exists.
            if ((ModulTypes)modul.ModulType == ModulTypes.PhoenixAXLFDI32)
            {
                // 32-kanaliges Modul - ein IO-Context für alle Eingänge
                ArpPlcIoContext cAll = GetIoContext(bodyName + "di32", ArpPlcDataTypes.UDINT, 1, 0, 0, 1, 0, 100);
                io.Add(GetKey(modul), cAll);
                return;
            }
            if ((ModulTypes)modul.ModulType == ModulTypes.PhoenixAXLSEDI161)
            {
                // 16-kanaliges Modul - ein IO-Context für alle Eingänge
                ArpPlcIoContext cAll = GetIoContext(bodyName + "di16", ArpPlcDataTypes.UINT, 1, 0, 0, 1, 0, 100);
                io.Add(GetKey(modul), cAll);
                return;
            }

            // Each port is registered under the key of its Current connector. Input contexts go to
            // io, which GetPortValue reads, and output contexts go to ioFDI, which SetPortValue
            // writes. A Modbus port gets one entry in each lookup under the same key.
            for (int i = 0; i < modul.PortListMfc.Values.Length; i++)
            {
                BasicPortBaseMfc p = (BasicPortBaseMfc)modul.PortListMfc.Values[i];
                key = GetKey(p.Current);
                // A key already present in either lookup ends the loop for the whole module, not
                // just for this port, so the remaining ports of the module are not registered in
                // this call.
                if (io.ContainsKey(key) || ioFDI.ContainsKey(key))
                {
                    // nur ein mal initialisieren (ggf. einem Modul zugeordnet bei mehreren Bezeichnungs-Möglichkeiten)
                    break;
                }

                if (Trace || p.Trace)
                {
                    LogMfc.Debug("InitializeModul:Ports: " + key.ToString());
                }

                // The module type selects address pattern and scaling. Within a type, MAddress
                // picks the channel and ConfigType the measuring mode. Ports that match no branch
                // get no context, and GetPortValue/SetPortValue later only trace them as missing.
                switch ((ModulTypes)modul.ModulType)
                {
                    case ModulTypes.PhoenixAXLSESCA:
                        // Dieses Device hat keine Ein- und Ausgangssignale
                        break;
                    case ModulTypes.PhoenixAXLFAI2AO2:
                        // MAddress 0 to 2 are treated as inputs and 3 to 4 as outputs. An output's
                        // channel number is MAddress - 2, so MAddress 3 becomes output01 and 4
                        // becomes output02.
                        if (p.MAddress < 3)
                        {
                            // Eingangswert
                            string strAdr = bodyName + ".input0" + p.MAddress.ToString("D1");
                            // ConfigType 1 sets raw 0..32512 against 0..10.837 with three digits,
                            // and ConfigType 3 sets the same raw range against 4..21.3397. Any
                            // other type is only logged and gets no context.
                            if (p.ConfigType == 1)
                            {
                                // der Eingangswert wird als prozessuale Zahl übertragen.
                                ArpPlcIoContext c = GetIoContext(strAdr, ArpPlcDataTypes.WORD, 1, 3, 0, 32512, 0, 10.837);
                                c.Check8000 = true;
                                io.Add(key, c);
                                if (Trace || p.Trace)
                                {
                                    LogMfc.Debug("InitializeModul:Ports:" + i + ":" + strAdr + ": 0-10000=0-32512");
                                }
                            }
                            else if (p.ConfigType == 3)
                            {
                                // der Eingangswert wird als mA-Zahl übertragen.
                                ArpPlcIoContext c = GetIoContext(strAdr, ArpPlcDataTypes.WORD, 1, 3, 0, 32512, 4, 21.3397);
                                c.Check8000 = true;
                                io.Add(key, c);
                                if (Trace || p.Trace)
                                {
                                    LogMfc.Debug("InitializeModul:Ports:" + i + ":" + strAdr + ": 4-20mA=0-32512");
                                }
                            }
                            else
                            {
                                LogMfc.Debug("InitializeModul:Ports:" + i + ":" + bodyName + ": constConnector type =" + p.ConfigType);
                            }
                        }
                        else if (p.MAddress < 5)
                        {
                            // Ausgangswert
                            string strAdr = bodyName + ".output0" + (p.MAddress - 2).ToString("D1");
                            // The output branch accepts ConfigType 2 and 8, not the 1 and 3 used
                            // for inputs. The 0..10.837 output is created with 0 digits, the mA
                            // output with 3.
                            if (p.ConfigType == 2)
                            {
                                // der Ausgangswert wird als prozessuale Zahl übertragen.
                                ArpPlcIoContext c = GetIoContext(strAdr, ArpPlcDataTypes.WORD, 1, 0, 0, 32512, 0, 10.837);
                                // Outputs are stored in ioFDI because SetPortValue looks only
                                // there.
                                ioFDI.Add(key, c);
                                if (Trace || p.Trace)
                                {
                                    LogMfc.Debug("InitializeModul:Ports:" + i + ":" + strAdr + ": 0-10000=0-32512");
                                }
                            }
                            else if (p.ConfigType == 8)
                            {
                                // der Ausgangswert wird als mA-Zahl übertragen.
                                ArpPlcIoContext c = GetIoContext(strAdr, ArpPlcDataTypes.WORD, 1, 3, 0, 32512, 4, 21.3397);
                                ioFDI.Add(key, c);
                                if (Trace || p.Trace)
                                {
                                    LogMfc.Debug("InitializeModul:Ports:" + i + ":" + strAdr + ": 4-20 mA=0-32512");
                                }
                            }
                            else
                            {
                                LogMfc.Debug("InitializeModul:Ports:" + i + ":" + bodyName + ": constConnector type =" + p.ConfigType);
                            }
                        }
                        break;
                    case ModulTypes.PhoenixAXLFDI8DO81:
                    case ModulTypes.PhoenixAXLFDI8DO83:
                        // MAddress 1 to 8 become input00..input07 (index MAddress - 1) in io, and
                        // MAddress 9 to 16 become output00..output07 (index MAddress - 9) in
                        // ioFDI. Higher addresses are ignored.
                        if (p.MAddress < 9)
                        {
                            // einpolige Eingangssignale
                            string strAdr = bodyName + ".input0" + (p.MAddress - 1).ToString("D1");
                            ArpPlcIoContext c = GetIoContext(strAdr, ArpPlcDataTypes.BOOL, 0, 1, false);
                            io.Add(key, c);
                        }
                        else if (p.MAddress < 17)
                        {
                            // einpolige Ausgangssignale
                            string strAdr = bodyName + ".output0" + (p.MAddress - 9).ToString("D1");
                            ArpPlcIoContext c = GetIoContext(strAdr, ArpPlcDataTypes.BOOL, 0, 1, false);
                            ioFDI.Add(key, c);
                        }
                        break;
                    case ModulTypes.PhoenixAXLFRTD81F:
                        // Eight RTD channels, named by MAddress itself (MAddress 1 gives input01).
                        // ConfigType 6 sets raw 0..50000 against 0..5000, and every other
                        // ConfigType falls to raw -2000..8500 against -200..850. Unlike the analog
                        // modules, no mode is rejected here.
                        if (p.MAddress < 9)
                        {
                            string strAdr = bodyName + ".input0" + p.MAddress.ToString("D1");
                            ArpPlcIoContext c;
                            if (p.ConfigType == 6)
                            {
                                // 0-5000 mOhm j
                                c = GetIoContext(strAdr, ArpPlcDataTypes.INT, 1, 1, 0, 50000, 0, 5000);
                            }
                            else
                            {
                                // -200-850 °C j
                                c = GetIoContext(strAdr, ArpPlcDataTypes.INT, 1, 1, -2000, 8500, -200, 850);
                            }
                            c.Check8000 = true;
                            io.Add(key, c);
                        }
                        break;

                    case ModulTypes.PhoenixAXLFRTD41H:
                        // Same handling as the eight-channel RTD module above, limited to MAddress
                        // below 5.
                        if (p.MAddress < 5)
                        {
                            string strAdr = bodyName + ".input0" + p.MAddress.ToString("D1");
                            ArpPlcIoContext c;
                            if (p.ConfigType == 6)
                            {
                                // 0-5000 mOhm j
                                c = GetIoContext(strAdr, ArpPlcDataTypes.INT, 1, 1, 0, 50000, 0, 5000);
                            }
                            else
                            {
                                // -200-850 °C j
                                c = GetIoContext(strAdr, ArpPlcDataTypes.INT, 1, 1, -2000, 8500, -200, 850);
                            }
                            c.Check8000 = true;
                            io.Add(key, c);
                        }
                        break;

                    // Terminal mit vier analogen Eingangssignalen
                    case ModulTypes.PhoenixAXLSEAI4I420:
                        if (p.MAddress < 5)
                        {
                            // Eingangswert
                            string strAdr = bodyName + ".input0" + p.MAddress.ToString("D1");
                            // Only ConfigType 3 is accepted. Its raw range 0..17339 against
                            // 4..21.339 differs from the 0..32512 used for the two-channel analog
                            // module.
                            if (p.ConfigType == 3)
                            {
                                // der Eingangswert wird als mA-Zahl übertragen.
                                ArpPlcIoContext c = GetIoContext(strAdr, ArpPlcDataTypes.WORD, 1, 3, 0, 17339, 4, 21.339);
                                c.Check8000 = true;
                                io.Add(key, c);
                            }
                            else
                            {
                                LogMfc.Debug("InitializeModul:Ports:" + i + ":" + bodyName + ": constConnector type =" + p.ConfigType);
                            }
                        }
                        break;

                    case ModulTypes.PhoenixAXLSEAI4U010:
                        if (p.MAddress < 5)
                        {
                            // Eingangswert
                            string strAdr = bodyName + ".input0" + p.MAddress.ToString("D1");
                            // Only ConfigType 1 is accepted; raw 0..10837 is set against
                            // 0..10.837, a factor of 1000 between the two ranges.
                            if (p.ConfigType == 1)
                            {
                                // der Eingangswert wird als digitale Zahl übertragen.
                                ArpPlcIoContext c = GetIoContext(strAdr, ArpPlcDataTypes.WORD, 1, 3, 0, 10837, 0, 10.837);
                                c.Check8000 = true;
                                io.Add(key, c);
                            }
                            else
                            {
                                LogMfc.Debug("InitializeModul:Ports:" + i + ":" + bodyName + ": constConnector type =" + p.ConfigType);
                            }
                        }
                        break;

                    case ModulTypes.PhoenixAXLSERTD4PT100:
                        if (p.MAddress < 5)
                        {
                            // Eingangswert
                            string strAdr = bodyName + ".input0" + p.MAddress.ToString("D1");
                            // The PT100 module accepts only ConfigType 56 and the PT1000 module
                            // below only ConfigType 2. Both use the same -2000..8500 against
                            // -200..850 ranges.
                            if (p.ConfigType == 56)
                            {
                                // der Eingangswert wird als digitale Zahl übertragen.
                                ArpPlcIoContext c = GetIoContext(strAdr, ArpPlcDataTypes.INT, 1, 1, -2000, 8500, -200, 850);
                                c.Check8000 = true;
                                io.Add(key, c);
                            }
                            else
                            {
                                LogMfc.Debug("InitializeModul:Ports:" + i + ":" + bodyName + ": constConnector type =" + p.ConfigType);
                            }
                        }
                        break;

                    case ModulTypes.PhoenixAXLSERTD4PT1000:
                        if (p.MAddress < 5)
                        {
                            // Eingangswert
                            string strAdr = bodyName + ".input0" + p.MAddress.ToString("D1");
                            if (p.ConfigType == 2)
                            {
                                // der Eingangswert wird als digitale Zahl übertragen.
                                ArpPlcIoContext c = GetIoContext(strAdr, ArpPlcDataTypes.INT, 1, 1, -2000, 8500, -200, 850);
                                c.Check8000 = true;
                                io.Add(key, c);
                            }
                            else
                            {
                                LogMfc.Debug("InitializeModul:Ports:" + i + ":" + bodyName + ": constConnector type =" + p.ConfigType);
                            }
                        }
                        break;

                    case ModulTypes.PhoenixAXLSEAO4U010:
                        // Each channel gets an input and an output context with the same channel
                        // number. Only the output is stored, in ioFDI. The input is reachable only
                        // through cOut.Inp, which SetPortValue reads back after every write.
                        if (p.MAddress < 5)
                        {
                            // Eingangswert
                            if (p.ConfigType == 2)
                            {
                                // der Eingangswert wird als digitale Zahl übertragen (Eingang).
                                ArpPlcIoContext cInp = GetIoContext(bodyName + ".input0" + p.MAddress.ToString("D1"), ArpPlcDataTypes.WORD, 1, 3, 0, 10837, 0, 10.837);
                                cInp.Check8000 = true;

                                // der Ausgangswert wird als digitale Zahl übertragen (Ausgang)
                                ArpPlcIoContext cOut = GetIoContext(bodyName + ".output0" + p.MAddress.ToString("D1"), ArpPlcDataTypes.WORD, 1, 3, 0, 10837, 0, 10.837);
                                cOut.Inp = cInp;
                                ioFDI.Add(key, cOut);
                            }
                            else
                            {
                                LogMfc.Debug("InitializeModul:Ports:" + i + ":" + bodyName + ": constConnector type =" + p.ConfigType);
                            }
                        }
                        break;

                    // Current-output counterpart of the module above: same pairing, but with
                    // ConfigType 8 and raw 0..17339 against 4..21.339.
                    case ModulTypes.PhoenixAXLSEAO4I420:
                        if (p.MAddress < 5)
                        {
                            // Eingangswert
                            if (p.ConfigType == 8)
                            {
                                // der Eingangswert wird als mA-Zahl übertragen.
                                ArpPlcIoContext cInp = GetIoContext(bodyName + ".input0" + p.MAddress.ToString("D1"), ArpPlcDataTypes.WORD, 1, 3, 0, 17339, 4, 21.339);
                                cInp.Check8000 = true;

                                // der Ausgangswert wird als mA-Zahl übertragen.
                                ArpPlcIoContext cOut = GetIoContext(bodyName + ".output0" + p.MAddress.ToString("D1"), ArpPlcDataTypes.WORD, 1, 3, 0, 17339, 4, 21.339);
                                cOut.Inp = cInp;
                                ioFDI.Add(key, cOut);
                            }
                            else
                            {
                                LogMfc.Debug("InitializeModul:Ports:" + i + ":" + bodyName + ": constConnector type =" + p.ConfigType);
                            }
                        }
                        break;

                    case ModulTypes.PhoenixAXLSEDO161:
                        // Outputs are named by MAddress directly, so MAddress 1 becomes output01;
                        // addresses from 17 up are ignored.
                        if (p.MAddress < 17)
                        {
                            // einpolige Ausgangssignale
                            string strAdr = bodyName + ".output0" + p.MAddress.ToString("D1");
                            ArpPlcIoContext c = GetIoContext(strAdr, ArpPlcDataTypes.BOOL, 0, 1, false);
                            ioFDI.Add(key, c);
                        }
                        break;
                    // Builds a chain of three contexts: a DWORD for the counter value, c.Reset as
                    // the reset output, and c.Reset.Reset as the point GetPortValue polls for the
                    // reset confirmation. Only the DWORD context is stored, in io, so both reset
                    // points are reached only through it.
                    case ModulTypes.PhoenixAXLSECNT1:
                        {
                            // Ausgabeinstanz für den Zustand
                            ArpPlcIoContext cOut = GetIoContext(bodyName + "out", ArpPlcDataTypes.DWORD, 0, 1, false);

                            // logische Datenpunkt-Instanz am Ausgang für Reset
                            string strAdr = bodyName + ""; // Bit
                            cOut.Reset = GetIoContext(strAdr, ArpPlcDataTypes.BOOL, 0, 1, false);

                            // logische Datenpunkt-Instanz am Ausgang für Reset
                            strAdr = bodyName + "";  // Bit
                            cOut.Reset.Reset = GetIoContext(strAdr, ArpPlcDataTypes.BOOL, 0, 1, false);

                            io.Add(key, cOut);
                        }
                        break;

                    // Serial modules get contexts only for ports that are ModbusPortMfc; any other
                    // port of such a module stays unregistered.
                    case ModulTypes.PhoenixAXLSERS485:
                    // Modbus/RTU-Klemme 
                    case ModulTypes.PhoenixAXLFRSUNI:
                        // Solarsensor-Klemme
                        if (p is ModbusPortMfc)
                        {
                            // The baud rate comes from the module settings as a string and
                            // defaults to 19200. double.Parse throws on text that is not a number,
                            // and that exception leaves this method.
                            double iBaudrate = double.Parse(modul.Settings.ContainsKey(CustomSettingsType.Baudrate) ? (string)modul.Settings[CustomSettingsType.Baudrate] : "19200");
                            // Timeouts grow as the baud rate falls, relative to 38400: 19200 gives
                            // scale 2, 9600 gives 4, and 38400 gives 1.
                            double scale = 38400 / iBaudrate;
                            // Both buffers are BYTE contexts with dataCount 20 and the com-port
                            // flag set.
                            ArpPlcIoContext cOut = GetIoContext(bodyName + "outbyte", ArpPlcDataTypes.BYTE, 0, 20, true);  // Klemme(1..x)->VirtualSVEND->COM2
                            if (modul.Settings.ContainsKey(CustomSettingsType.ResponseTimeout))
                            {
                                cOut.Timeout = Convert.ToInt32(modul.Settings[CustomSettingsType.ResponseTimeout]);
                            }
                            else
                            {

                                // Without a configured ResponseTimeout the value is 28 ms times
                                // scale, e.g. 56 ms at 19200 baud or 112 ms at 9600. The cast
                                // truncates: at 14400 baud, 28 · 2.667 ≈ 74.67 becomes 74.
                                cOut.Timeout = (int)(28 * scale); // Zeit in ms die auf eine vollständige Antwort gewartet wird
                            }
                            ArpPlcIoContext cInp = GetIoContext(bodyName + "inpbyte", ArpPlcDataTypes.BYTE, 0, 20, true);   // VirtualSVEND->COM2->Klemme(1..x)
                            if (modul.Settings.ContainsKey(CustomSettingsType.EndOfMessageTimeout))
                            {
                                cInp.Timeout = Convert.ToInt32(modul.Settings[CustomSettingsType.EndOfMessageTimeout]);
                            }
                            else
                            {
                                // Without an EndOfMessageTimeout the value is 40 ms times scale,
                                // e.g. 80 ms at 19200 baud or 160 ms at 9600.
                                cInp.Timeout = (int)(40 * scale); // Zeit in ms die auf erstes Byte des Datenpaketes gewartet wird.
                            }
                            // The two contexts point at each other, so code holding either one can
                            // reach its partner.
                            cOut.Inp = cInp;
                            cInp.Out = cOut;

                            // Same key in both lookups: SetPortValue finds the send context, and
                            // GetPortValue finds the receive context and hands it to
                            // SendAndReceive.
                            ioFDI.Add(key, cOut);
                            io.Add(key, cInp);

                            LogMfc.Debug("Timeout Modbus: in=" + cInp.Timeout + "ms, out=" + cOut.Timeout + "ms");
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Liest den Wert eines Ports aus dem PLC-System
        /// </summary>
        public static ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            // PLC-System fertig gestartet?
            if (!ArpSystemModule.IsRunning)
            {
                // Nothing is read while the runtime is down; the connector keeps its previous
                // value.
                return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { "ArpSystemModule.IsRunning=false" });
            }

            // Tracing is on when either the global flag or the port's own flag is set; several log
            // lines below still check only the global Trace.
            bool trace_ = Trace || port.Trace;

            ArpPlcIoContext c;
            int key;
            bool fastModul = false;
            // Ports of the 16- and 32-channel input modules share one context under the
            // module-wide key, and a read through any of them updates every port of the module.
            // Other ports use their Current connector's key, which must match what InitializeModul
            // stored.
            if (port.Modul.ModulType == (byte)ModulTypes.PhoenixAXLSEDI161 || port.Modul.ModulType == (byte)ModulTypes.PhoenixAXLFDI32)
            {
                // Mehrkanaliges Modul - ein ArpPlcIoContext für alle Bits
                key = GetKey(port.Modul);
                // Abfragerate beschränken
                fastModul = true;
            }
            else
            {
                // Festlegung der Modultypen und deren Ports in PLCnext: Tabelle 1
                // http://datapoint.phoenixcontact.com/content/api/cache/containerservice/169708?action=view
                // Terminal mit einem digitalen Eingangssignal
                // bzw. DI8-Terminal
                key = GetKey(port.Current);
            }
            if (io.ContainsKey(key))
            {
                c = io[key];

                
                if (fastModul)
                {
                    // Throttle for shared contexts: the interval is counted in milliseconds for
                    // FastDI ports and in seconds otherwise. Example: GetValueInterval 5 allows a
                    // new read 5 ms (50000 ticks) after the last one on a FastDI port, and 5 s
                    // later on any other port; before that OK is returned without reading.
                    long fastPoll = port.PortType == PortTypes.FastDI ? TimeSpan.TicksPerMillisecond : TimeSpan.TicksPerSecond;
                    if (c.LastReadTicks + port.GetValueInterval * fastPoll > DateTime.UtcNow.Ticks)
                    {
                        // noch nicht neu einlesen erlaubt
                        return ResultInfo.OK;
                    }
                    // The timestamp is taken before the read, so a read that then fails also waits
                    // out the full interval.
                    c.LastReadTicks = DateTime.UtcNow.Ticks;
                }

                // Com-port contexts run a full Modbus request and response cycle instead of
                // reading the process image. Decoded values reach the connectors through
                // SetPortValue, and port.Current serves as a diagnostic value: 100 after a decoded
                // answer, 0 after a failed one.
                if (c.IsComPort)
                {
                    ResultInfo ret = ResultInfo.OK;
                    if (port is ModbusPortMfc)
                    {
                        // The cast requires the connector of a Modbus port to be a
                        // ModbusPortConnector; any other connector type throws
                        // InvalidCastException.
                        var prt = (ModbusPortMfc.ModbusPortConnector)connector;
                        ModbusPortConfigItem config = prt.Config;
                        uint bytesToRead = 0;
                        byte[] buffer = null;

                        // Abfragenachricht erzeugen
                        // function = 0 entspricht Funktion SetPortValue/ModbusPortWrite, wenn function aktiv dann nur SetPortValue/ModbusPortWrite
                        if (config.FunctionRead > 0)
                        {
                            ushort iQuantity = config.Quantity;
                            // With grouped registers, one request covers the span from the first
                            // item to the end of the last. Example: first RegisterID 100, last
                            // RegisterID 104 with Quantity 2 gives 104 - 100 + 2 = 6 registers.
                            if (config.MultiConfigs.Count > 0)
                            {
                                var itemConfig = config.MultiConfigs.Last();
                                iQuantity = (ushort)(itemConfig.RegisterID - config.MultiConfigs.First().RegisterID + itemConfig.Quantity);
                            }

                            // The port's MAddress serves as the Modbus station address, cut to one
                            // byte.
                            byte iAdrStation = (byte)port.MAddress;
                            // ConnectModbusBase builds the request frame and reports bytesToRead,
                            // which is passed on to SendAndReceive together with the expected
                            // answer length.
                            buffer = ConnectModbusBase.BuildReadMessage((byte)1, iAdrStation, config.RegisterID, (byte)config.FunctionRead, iQuantity, out bytesToRead);
                            if (buffer != null && bytesToRead > 0)
                            {
                                // Expected answer length for a register read: station, function,
                                // byte count, 2 bytes per register and 2 CRC bytes, so 6 registers
                                // give 6·2 + 5 = 17 bytes.
                                int numBytesReceived = iQuantity * 2 + 5;
                                if (Trace)
                                {
                                    LogMfc.Debug($"{port.Name}: key={key}, adr={iAdrStation.ToString("X2")} quantity={iQuantity}, bytesToRead={numBytesReceived}, register={config.RegisterID.ToString("X4")}");
                                }

                                byte[] buffer1 = ArpSystemModule.SendAndReceive(c, buffer, bytesToRead, numBytesReceived, out bool diag);
                                // An answer counts only if diag is true, at least the expected
                                // bytes arrived, the first byte echoes the station, the second
                                // byte echoes the read function (an exception reply carries a
                                // different function byte), and the CRC over the expected length
                                // matches. Anything else sets the diagnostic value to 0 and yields
                                // ComPortCommandError.
                                if (diag && buffer1 != null && buffer1.Length >= numBytesReceived && buffer1[0] == iAdrStation && buffer1[1] == (byte)config.FunctionRead && CRCHelper.CheckCRC(ref buffer1, numBytesReceived))
                                {
                                    // An- und Abmeldung aus der Messwertübertragung können in diesem Kommunikationskanal auftreten. Er gibt für die An- und Abmeldung ein spezielles
                                    // 2.3.2 Transparent Transmission Gateway
                                    // 11/19 PHOENIX CONTACT Loggerklemme Protocol Conversion
                                    // Protokollbeispiel an, dass auch ausgewertet werden muss (auswertbar mit _comBuffer[0] == 0xF8 für Excel Terminal)!
                                    try
                                    {
                                        if (config.MultiConfigs.Count > 0)
                                        {
                                            // DecodeMultiValue yields one value per grouped item
                                            // in MultiConfigs order, and each value goes to the
                                            // connector assigned to that item; items without a
                                            // connector are skipped.
                                            DoubleN[] subValues = ConnectModbusBase.DecodeMultiValue(buffer1, numBytesReceived, (byte)1, (byte)port.MAddress, config, iQuantity);
                                            for (ushort i = 0; i < subValues.Length; i++)
                                            {
                                                // Indexing MultiConfigs with the loop counter
                                                // requires DecodeMultiValue to return no more values
                                                // than there are configs.
                                                var cfg = config.MultiConfigs[i];

                                                var con = cfg.AssignedConnector;
                                                if (con != null)
                                                {
                                                    var subValue = subValues[i];
                                                    SetPortValue(subValue, cfg, con, port, null);
                                                    if (Trace)
                                                    {
                                                        LogMfc.TraceBytes(buffer1, $"comBuffer[{i}] = {subValue}");
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Single register: the decoded value goes to the
                                            // connector passed in, divided by the config's Divisor
                                            // inside SetPortValue.
                                            DoubleN iCommand = ConnectModbusBase.DecodeValue(buffer1, numBytesReceived, (byte)1, (byte)port.MAddress, config); // hier kommen nun dezimale Werte
                                            SetPortValue(iCommand, config, connector, port, null);
                                            if (Trace)
                                            {
                                                LogMfc.TraceBytes(buffer1, $"comBuffer = {iCommand}");
                                            }
                                        }
                                        // Diagnose
                                        port.Current.Value=100;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any exception while decoding or storing ends up here:
                                        // the diagnostic value drops to 0 and an error result is
                                        // returned instead of an exception.
                                        port.Current.Value=0;
                                        ret = new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"ComPort.SetPortValue: {ex.Message} register= {config.RegisterID} adr={port.Modul.Address}" }, true);
                                    }
                                }
                                else
                                {
                                    if (Trace)
                                    {
                                        LogMfc.TraceBytes(buffer1, "comBuffer.Length < bytesReceived");
                                    }
                                    port.Current.Value=0;
                                    ret = new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"ComPort.SetPortValue: Antwortpaket unvollständig, register= {config.RegisterID} adr={port.Modul.Address}" }, true);
                                }

                            }
                            else
                            {
                                // No request could be built, so port.Current gets NoValue rather
                                // than 0, which keeps this case apart from a bad answer.
                                port.Current.Value=NullReasons.NoValue;
                                ret = new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"ComPort.SetPortValue: buffer == null or bytesToRead == 0, register= {config.RegisterID} adr={port.Modul.Address}" }, true);
                            }
                        }
                    }
                    else
                    {
                        // A com-port context on a port that is not a ModbusPortMfc cannot be
                        // served.
                        port.Current.Value=NullReasons.TypeNotSupported;
                        ret = new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"Ungültiger Typ verwendet, adr={port.Modul.Address}" }, true);
                    }
                    // For com ports the method always returns here and the process-image code
                    // below never runs. With FunctionRead 0 the result is OK without any exchange.
                    return ret;
                }
                else
                {
                    // For all other contexts, ReadIoBuffer refreshes c.IoBuffer from the runtime.
                    // GetAsDouble then converts it and reports a validity code in digital, where 0
                    // means the value is usable.
                    if (ArpSystemModule.ReadIoBuffer(c))
                    {
                        int digital = 0;
                        if (trace_)
                        {
                            LogMfc.TraceBytes(c.IoBuffer, "GetPortValue:");
                            if (c.Low != null)
                            {
                                LogMfc.TraceBytes(c.Low.IoBuffer, "GetPortValue:Low");
                            }
                        }

                        // Impulse ports add the counter reading to the port's running total
                        // through Total_Impulse and store the returned total. When the port's
                        // Reset pin stands at its maximum, a reset pulse is sent to the counter
                        // module.
                        if (port is ImpulsPortMfc)
                        {
                            // Sonderbehandlung für Impuls-Port mit Reset
                            double value = c.GetAsDouble(out digital);
                            if (digital == 0)
                            {
                                ImpulsPortMfc p = (ImpulsPortMfc)port;
                                double currValue= p.Total_Impulse(ResultInfo.OK, value);
                                connector.Value= currValue;
                                if (p.Reset.Value == p.Reset.Max)
                                {
                                    // für die Klemme AXL SE CNT1 den Modus "increment Count Mode" (V1.23) nur durch Reset möglich.
                                    if (c.Reset != null)
                                    {
                                        // The pulse starts by setting the reset output to its
                                        // upper scale value. Only a successful write goes on to
                                        // the confirmation wait and the write-back below.
                                        c.Reset.SetAsDouble(c.Reset.ScaleToMax);

                                        if (!ArpSystemModule.WriteIoBuffer(c.Reset))
                                        {
                                            LogMfc.Debug("DataPoint.SetAsDouble:WriteIoBuffer(DO/Set)=false!");
                                        }
                                        else if (c.Reset.Reset != null)
                                        {
                                            // bis zu 10 mal je 5ms auf die Rückmeldung warten:
                                            int attempts = 0;
                                            // Polls the confirmation point at most 10 times with 5
                                            // ms pauses, about 50 ms in all. The loop also ends as
                                            // soon as the point reads true or a read fails.
                                            while (attempts < 10 && ArpSystemModule.ReadIoBuffer(c.Reset.Reset) && !c.Reset.Reset.IoBit)
                                            {
                                                attempts++;
                                                System.Threading.Thread.Sleep(5);
                                            }

                                            // Resetted is set whether or not the confirmation
                                            // arrived; a timeout is only logged.
                                            p.Resetted = true;

                                            if (attempts >= 10)
                                            {
                                                LogMfc.Debug("DataPoint.SetAsDouble:AXLSECNT1ResetOut false sent");
                                            }
                                            else
                                            {
                                                if (Trace || p.Trace)
                                                {
                                                    LogMfc.Debug($"DataPoint.SetAsDouble:AXLSECNT1ResetOut reset succesfully ({attempts.ToString()}x5ms) sent");
                                                }
                                            }
                                            // Sets the reset output back to its lower scale value,
                                            // ending the pulse.
                                            c.Reset.SetAsDouble(c.Reset.ScaleToMin); // false
                                            if (!ArpSystemModule.WriteIoBuffer(c.Reset))
                                            {
                                                LogMfc.Debug("DataPoint.SetAsDouble:WriteIoBuffer(DO/Reset)=false!");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (fastModul)
						{
                            // Spreads the shared multi-channel word over every port of the module:
                            // port MAddress n reads bit n - 1, so MAddress 1 reads bit 0 and
                            // MAddress 16 reads bit 15. Only ports whose value is unset or differs
                            // are updated; the connector passed in is not used here.
                            AnyModulMfc modul = port.Modul;
                            for (int k = 0; k < modul.PortListMfc.Values.Length; k++)
                            {
                                BasicPortBaseMfc p = (BasicPortBaseMfc)modul.PortListMfc.Values[k];
                                if (p != null)
                                {
                                    int index = p.MAddress - 1;
                                    double digVal = c.GetAsBoolean(index);
                                    if (!p.Current.Value.HasValue || digVal != p.Current.Value.Value)
                                    {
                                        if (trace_)
                                        {
                                            LogMfc.Debug($"GetPortValue:AXLSEDI161 index={index}={digVal} from AXLSEDI161#{modul.Address} Port#{p.Name}");
                                        }
                                        p.Current.Value = digVal;
                                    }
                                }
                            }
                        }
                        else
						{
                            // Generic analog path: the converted value may still be null, and only
                            // a reading with digital 0 is processed further.
                            DoubleN value = c.GetAsDouble(out digital);
                            if (digital == 0)
                            {
                                // Custom temperature ports pass the value through their scale
                                // list, using the port's decimal places. A list with fewer than
                                // two entries turns the value into NotValid.
                                TemperaturePortCustomMfc pTCustom=port as TemperaturePortCustomMfc;
                                if (pTCustom!=null)
                                {
                                    if (value.HasValue)
                                    {
                                        if (pTCustom.ScaleList.Count>1)
                                        {
                                            DoubleN dbl =  pTCustom.ScaleList.ConvertLine(value.Value,port.Current.DecimalPlaces);
                                            if (port.Trace)
                                            {
                                                LogMfc.Debug("Value: s="+ dbl.Value + " for " + value + " (was converted)");
                                            }
                                            value = dbl;
                                        }
                                        else
                                        {

                                            value = NullReasons.NotValid;
                                        }
                                    }
                                }
                                // The calibration offset from GetKalibri is added before the range
                                // check, so an offset can push a reading out of range. Example:
                                // Min 0, Max 100, reading 98 and offset +5 give 103, which is
                                // stored as OutOfRange.
                                if (value.HasValue)
                                {
                                    // Modbus: Kalibrierung einrechnen
                                    DoubleN offset = port.GetKalibri();
                                    if (offset!=null)
                                    {
                                        if (offset.HasValue)
                                        {
                                            value = value.Value + offset.Value;
                                        }
                                    }
                                    if (value.Value<connector.Min  ||value.Value >connector.Max )
                                    {
                                        connector.Value = NullReasons.OutOfRange;
                                    }
                                    else
                                    {
                                        connector.Value = value;
                                    }
                                }
                            }
                        }
                        // A nonzero validity code replaces whatever the branches above stored in
                        // the connector with a NullReasons value. Codes 1 and 128 share
                        // OutOfRange, 32 and 64 share TypeNotSupported, and unlisted codes become
                        // Initializing. The multi-channel branch never sets digital, so it never
                        // reaches this mapping.
                        if (digital > 0)
                        {
                            if (digital == 1 || digital == 128)
                            {
                                // ArpPlcIoValidityReasonCode
                                connector.Value = NullReasons.OutOfRange; // OverOrUnderflow
                            }
                            else if (digital == 2)
                            {
                                connector.Value = NullReasons.Other; // Invalid
                            }
                            else if (digital == 64 || digital == 32)
                            {
                                connector.Value = NullReasons.TypeNotSupported; // TypeNotAvailable i.e. Unsupported
                            }
                            else if (digital == 4)
                            {
                                connector.Value = NullReasons.MoreValues; // MoreValues i.e. Ambiguous
                            }
                            else if (digital == 16)
                            {
                                connector.Value = NullReasons.NeverSet; // ValueNeverWritten
                            }
                            else
                            {
                                connector.Value = NullReasons.Initializing; // ValueNotSet i.e. Uninitialized
                            }
                            if (trace_)
                            {
                                LogMfc.Debug("GetPortValue: " + port.Name + $" ReadInstance={key} value={connector.Value} Digital={digital.ToString("X4")}h");
                            }
                        }
                        else if (trace_)
                        {
                            if (connector.Value.HasValue)
                            {
                                LogMfc.Debug("GetPortValue: " + port.Name + $" ReadInstance={key} value={connector.Value.Value} Digital=0h");
                            }
                            else
                            {
                                LogMfc.Debug("GetPortValue: " + port.Name + $" ReadInstance={key} value={connector.Value}");
                            }
                        }

                    }
                    else
                    {
                        // A failed process-image read returns an error result and leaves the
                        // connector unchanged.
                        return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { "ArpSystemModule.ReadIoBuffer=false" });
                    }
                }
            }
            else if (trace_)
            {
                LogMfc.Debug("GetPortValue: " + port.Name + $" ReadInstance={key} NO EXISTS in io");
            }

            // Reached after a processed read and also when no context is registered for the key.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Stores one decoded Modbus value in a connector. It divides by the config's Divisor, adds
        /// the calibration offset if one is given, then applies the connector limits with
        /// tolerance. A null value is passed on unchanged, so the connector receives the null
        /// reason produced by decoding.
        /// </summary>
        private static void SetPortValue(DoubleN iCommand, ModbusPortConfigItem cfg, PortConnector con, BasicPortBaseMfc p, DoubleN kalibri)
        {
            if (iCommand.HasValue)
            {
                // Example: raw 235 with Divisor 10 gives 23.5.
                var val = iCommand.Value / cfg.Divisor;
                if (p.Trace)
                {
                    LogMfc.Debug($"Port.SetPortValue: Modul# {p.Modul.Address}: RegisterIDOblerioInput={cfg.RegisterIDOblerioInput} Function={cfg.FunctionRead} iCommand={iCommand} Con.Min={con.Min} Con.Max={con.Max} val={val}");
                }
                if (kalibri!=null)
                {
                    if (kalibri.HasValue)
                    {
                        val += kalibri.Value;
                    }
                }

                // Values slightly outside Min..Max are clamped to the nearest limit; only values
                // beyond the port's tolerance bands become OutOfRange. Example: Min 0, Max 100,
                // OutOfRangeToleranceUp 5: 103 is stored as 100 and 106 as OutOfRange.
                if (val > con.Max || val < con.Min)
                {
                    // Wert außerhalb des zulässigen Bereichs
                    if (val < con.Min-con.Port.OutOfRangeToleranceDown || val > con.Max+ con.Port.OutOfRangeToleranceUp)
                    {
                        // This call leaves out the third argument that the other calls pass as
                        // true.
                        con.SetValueFromPin(NullReasons.OutOfRange, p.ReadBeforeWrite);
                    }
                    else
                    {
                        if (val < con.Min)
                        {
                            con.SetValueFromPin(con.Min, p.ReadBeforeWrite, true);
                        }
                        else if (val > con.Max)
                        {
                            con.SetValueFromPin(con.Max, p.ReadBeforeWrite, true);
                        }
                    }
                }
                else
                {
                    con.SetValueFromPin(val, p.ReadBeforeWrite, true);
                }
            }
            else
            {
                con.SetValueFromPin(iCommand, p.ReadBeforeWrite, true);
            }
        }

        /// <summary>
        /// Liest den Wert eines Ports aus dem PLC-System
        /// </summary>
        public static ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            // Convenience form that reads into the port's own Current connector.
            return GetPortValue(port, port.Current);
        }

        /// <summary>
        /// Schreibt den Wert eines Ports in das PLC-System
        /// </summary>
        public static ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            // PLC-System fertig gestartet?
            if (!ArpSystemModule.IsRunning)
            {
                // No writes while the runtime is down.
                return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { "ArpSystemModule.IsRunning=false" });
            }

            // Festlegung der Modultypen und deren Ports in PLCnext: Tabelle 1
            // http://datapoint.phoenixcontact.com/content/api/cache/containerservice/169708?action=view
            // Terminal mit einem digitalen Ausgangssignal bzw. DI8-Terminal, Ausgang
            // oder ComPort

            ArpPlcIoContext c;
            // Only the Current connector's key is looked up, even when another connector is passed
            // in; for Modbus ports that other connector still supplies the value and the config.
            int key = GetKey(port.Current);
            // Only ioFDI is searched, so ports whose context InitializeModul placed only in io
            // (pure inputs) are never written; the method then returns OK after an optional trace
            // line.
            if (ioFDI.ContainsKey(key))
            {
                c = ioFDI[key];

                if (c.IsComPort)
                {
                    if (port is ModbusPortMfc)
                    {
                        var prt = (ModbusPortMfc.ModbusPortConnector)connector;
                        ModbusPortConfigItem config = prt.Config;

                        uint bytesToRead = 0;
                        byte[] buffer = null;
                        // Abfragenachricht erzeugen
                        // function = 0 entspricht Funktion SetPortValue/ModbusPortWrite, wenn function aktiv dann nur SetPortValue/ModbusPortWrite
                        if (config.FunctionWrite > 0)
                        {
                            // A write needs a config with a write function and a non-null value;
                            // otherwise the method falls through to return OK without contacting
                            // the device.
                            DoubleN iCommand = connector.Value;
                            if (iCommand.HasValue)
                            {
                                // The engineering value is multiplied by Divisor, the reverse of
                                // the read path: 23.5 with Divisor 10 is sent as 235.
                                double iOutportValue = iCommand.Value * config.Divisor;
                                byte iAdrStation = (byte)port.MAddress;
                                buffer = ConnectModbusBase.BuildWriteMessage((byte)1, iAdrStation, config, iOutportValue, port.Trace, out bytesToRead);
                                if (buffer != null && bytesToRead > 0)
                                {
                                    // The answer to a write must be exactly 7 bytes long, while
                                    // the request length from BuildWriteMessage is passed to
                                    // SendAndReceive separately.
                                    int numBytesReceived = 7;
                                    if (Trace)
                                    {
                                        LogMfc.Debug(port.Name + $": key={key}, iOutportValue={iCommand.Value}, adr={iAdrStation.ToString("X2")}, bytesToRead={numBytesReceived}, register={config.RegisterID.ToString("X4")}");
                                    }
                                    byte[] buffer1 = ArpSystemModule.SendAndReceive(c, buffer, bytesToRead, numBytesReceived, out bool diag);
                                    // Success requires exactly the expected length, the echoed
                                    // station address and the echoed write function.
                                    if (buffer1 != null && buffer1.Length == numBytesReceived && buffer1[0] == iAdrStation && buffer1[1] == (byte)config.FunctionWrite)
                                    {
                                        if (Trace)
                                        {
                                            LogMfc.TraceBytes(buffer1, $"CHECK PASSED {numBytesReceived}/{bytesToRead}");
                                        }
                                        // Siehe http://www.modbus.org/docs/Modbus_Application_Protocol_V1_1b.pdf: S. 36 (Response eq Request mit Ausnahme einer negativen Antwort, s.S. 47)
                                        port.Current.Value = 100;
                                        return ResultInfo.OK;
                                    }
                                    else
                                    {
                                        // This failure is logged without any trace check, raw
                                        // answer bytes included, and the diagnostic value drops to
                                        // 0.
                                        LogMfc.TraceBytes(buffer1, $"CHECK FAILED!{numBytesReceived}/{bytesToRead}");
                                        port.Current.Value=0;
                                        return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"ComPort.SetPortValue: register= {config.RegisterID} adr={port.Modul.Address}" }, true);
                                    }
                                }
                                else
                                {
                                    // No request could be built from config and value: the port
                                    // gets NoValue and an error result is returned, with no
                                    // exchange.
                                    port.Current.Value=NullReasons.NoValue;
                                    return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"ComPort.SetPortValue: Kein Ergebnispaket, register= {config.RegisterID} adr={port.Modul.Address}" }, true);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A com-port context on a port that is not a ModbusPortMfc is reported as
                        // misconfigured.
                        port.Current.Value=NullReasons.TypeNotSupported;
                        return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"SeriellerPort falsch einkonfiguriert, adr={port.Modul.Address}" }, true);
                    }
                }
                else
                {
                    // Process-image write: SetAsDouble converts the connector value into
                    // c.IoBuffer and WriteIoBuffer sends it. A null value writes nothing and still
                    // returns OK.
                    DoubleN iCommand = connector.Value;
                    if (iCommand.HasValue)
                    {
                        c.SetAsDouble(connector.Value.Value);
                        if (ArpSystemModule.WriteIoBuffer(c))
                        {
                            if (Trace || port.Trace)
                            {
                                LogMfc.TraceBytes(c.IoBuffer, "SetPortValue:" + c.DataType);
                                LogMfc.Debug($"SetPortValue: " + port.Name + $" key={key} value={connector.Value.Value}");
                            }
                            // Paired input contexts, created for the analog output modules, are
                            // read back after each write. A bad validity code there is only
                            // traced, and the result stays OK.
                            if (c.Inp != null)
                            {
                                // Rückmeldewert des Ausgangs einlesen
                                if (ArpSystemModule.ReadIoBuffer(c.Inp))
                                {
                                    if (Trace || port.Trace)
                                    {
                                        LogMfc.TraceBytes(c.Inp.IoBuffer, "GetPortValue:");
                                    }
                                    c.Inp.GetAsDouble(out int digital);
                                    if (digital > 0)
                                    {
                                        if (Trace || port.Trace)
                                        {
                                            LogMfc.Debug($"SetPortValue: " + port.Name + $" key={key} value={connector.Value} Digital={digital.ToString("X4")}h");
                                        }
                                    }
                                }
                                else
                                {
                                    // A failed read-back returns PortGetValueFailed even though
                                    // the write itself went through.
                                    return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { "ArpSystemModule.ReadIoBuffer=false" });
                                }
                            }
                        }
                        else
                        {
                            // A failed write is reported as PortSetValueFailed and skips the
                            // read-back.
                            return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { "ArpSystemModule.WriteIoBuffer=false" });
                        }
                    }
                    else if (Trace || port.Trace)
                    {
                        LogMfc.Debug($"SetPortValue: " + port.Name + $" key={key} value=null");
                    }
                }
            }
            else if (Trace || port.Trace)
            {
                LogMfc.Debug("SetPortValue: " + port.Name + $" WriteInstance={key} NO EXISTS in io");
            }

            // Also reached when nothing was written: missing key, null value, or a Modbus config
            // without a write function.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Schreibt den Wert eines Ports in das PLC-System
        /// </summary>
        public static ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            // Writes the value held by the port's own Current connector.
            return SetPortValue(port, port.Current);
        }
        #endregion
    }



}
