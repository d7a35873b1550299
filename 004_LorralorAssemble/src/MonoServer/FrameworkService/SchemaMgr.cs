/*
 * Manages the lifecycle of the schema held in GlobalsMfc.Schema: it loads the schema from flash or
 * from newly received bytes, starts and stops it, and writes its flash configuration pack. Loading
 * deserializes the bytes into a fresh SchemaMfc, points the logic queue, server, client and
 * process data at it, and then applies a stored ConfigPack. Start then checks point requirements,
 * records the version number, and starts the schema and, when online, the client. New-schema loads
 * and flash saves run on their own threads, and saves are serialized through one lock object.
 * Handlers attached at load stop the framework client before a schema time change and restart it
 * afterwards.
 */
using System;
using Lorralor.Assemble.Model.Common;
using System.Threading;
using System.IO;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Diagnostics;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Pipe;
using System.Diagnostics;
using Lorralor.Assemble.Model.IO;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.LogicBlocks;
using WC = Lorralor.Assemble.Model.Web.Communication;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Communication.Torvonix;
using Torvonix = Lorralor.Assemble.Model.Communication.Torvonix;
using Lorralor.Assemble.AdditionalServices;
using Lorralor.Assemble.MonoServer.FrameworkService;
namespace Lorralor.Assemble.MonoServer.FrameworkService
{
    public static class SchemaMgr
    {
      

        /// <summary>
        /// Held across the whole pack-and-save sequence of SaveConfigToFlashP, so two save threads
        /// started close together run one after the other. It is entered through MonitorExt.Enter
        /// and released with Monitor.Exit in the finally block.
        /// </summary>
        private static object LockFlash = new object();

        /// <summary>
        /// Bytes of a schema waiting to be installed by LoadNewSchemaP. That method reads them and
        /// sets them back to null whether or not the load succeeds.
        /// </summary>
        public static byte[] NewSchema = null;
        /// <summary>
        /// Optional companion data for NewSchema. LoadNewSchemaP saves it through SaveRssSchema
        /// after every load attempt, successful or not, and then clears it.
        /// </summary>
        public static byte[] NewSchemaRSS = null;
        /// <summary>
        /// Set to true by LoadNewSchemaAsync before its worker thread starts, and cleared near the
        /// end of LoadNewSchemaP, just before Start runs.
        /// </summary>
        public static bool IsLoadingNewSchema = false;

        #region " Start / Stop "
        /// <summary>
        /// The assembly transfer is started on its own thread first, even when no schema is loaded.
        /// Everything else here runs only when GlobalsMfc.Schema is set.
        /// </summary>
        public static void Start()
        {
            Thread th = new Thread(
                    new ThreadStart(TransferAssemblyActionP));
            th.Start();
            if (GlobalsMfc.Schema != null)
            {

                GlobalsMfc.Schema.RuntimeActivated = Framework.FrameworkLicenseValid;
                // RefreshVersion runs on a separate thread, so startup continues without waiting
                // for it.
                Thread t = new Thread(new ThreadStart(Framework.RefreshVersion));
                t.Start();
                LogMfc.Debug("Loading SchemaMfc finished, Checking point requirements...");
                PointsSummary ps = new PointsSummary();
                // Fills ps with the point total the schema requires. A total of zero skips the
                // pool check, and the schema counts as having enough points.
                Calculator.GetTotalPoints(ps, GlobalsMfc.Schema);
                if (ps.TotalPoints > 0)
                {
                    if (GlobalsMfc.Schema.Points.Length > 0)
                    {
                        try
                        {
                            // 672 hours is 28 days. A merge failure is only logged, so the point
                            // comparison below still runs.
                            Pools.MergeSdPoolWithTime(GlobalsMfc.Schema.Points, new TimeSpan(672, 0, 0));
                        }
                        catch (Exception Expn)
                        {
                            LogMfc.Debug(Expn.Message);
                        }
                    }
                    Pool Pool = new Pool();
                    int Points = Pool.GetPoints();

                    // Example: with 120 points required and 100 available, 120 > 100 sets
                    // HasEnoughPoints to false. The schema is still started, and the shortage is
                    // only reported as a LoadError message after SchemaStarted.
                    if (((long)ps.TotalPoints) > Points)
                    {
                        LogMfc.Debug("SchemaMfc requires more than available points: " + Points.ToString() + " / " + ps.TotalPoints.ToString() + ".");
                        GlobalsMfc.Schema.HasEnoughPoints = false;
                    }
                    else
                    {
                        LogMfc.Debug("SchemaMfc requires less than available points: " + Points.ToString() + " / " + ps.TotalPoints.ToString() + ".");
                        GlobalsMfc.Schema.HasEnoughPoints = true;
                    }
                }
                else
                {
                    LogMfc.Debug("SchemaMfc doesn't require points.");
                    GlobalsMfc.Schema.HasEnoughPoints = true;
                }
                Framework.PrintDeviceInfo();
                LogMfc.Debug("Schema " + GlobalsMfc.Schema.LoadedVersionNumber.ToString() + " loaded!");
                try
                {
                    // The path is built by plain concatenation, so SchemaDirectoryName must end
                    // with a separator. Write failures are ignored.
                    System.IO.File.WriteAllText(FlashMfc.SchemaDirectoryName + "Schema.Number", GlobalsMfc.Schema.LoadedVersionNumber.ToString());
                }
                catch (Exception) { }
                GlobalsMfc.Schema.ModbusSlaveManualRTS = Framework.ManualRTS;
                // Visualization data is blocked while the schema starts. The finally block clears
                // the flag again even if Schema.Start or one of the messages throws.
                Framework.Server.BlockVisualizationData = true;
                try
                {
                    GlobalsMfc.Schema.Start();

                    // The framework client is started only for schemas that report IsOnline.
                    if (GlobalsMfc.Schema.IsOnline)
                    {
                        Framework.Client.Start();
                    }
                    MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SchemaStarted);
                    if (!GlobalsMfc.Schema.HasEnoughPoints)
                    {
                        MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.LoadError, "Not enough Points!");
                    }
                    if (!Framework.FrameworkLicenseValid)
                    {
                        MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.LoadError, "No Runtime License!");
                    }
                    Framework.LoadedSchemaStarted();
                }
                finally
                {
                    Framework.Server.BlockVisualizationData = false;
                }
            }
        }

        /// <summary>
        /// Shuts down in a fixed order: the client request interval is raised to uint.MaxValue,
        /// then the client stops if it exists, then the schema stops, and its COM ports are
        /// disconnected last. With no schema loaded, nothing happens.
        /// </summary>
        public static void Stop()
        {
            if (GlobalsMfc.Schema != null)
            {
                GlobalsMfc.Schema.ClientRequestInterval = uint.MaxValue;
                if (Framework.Client!=null)
                {
                    Framework.Client.Stop();
                }
                GlobalsMfc.Schema.Stop();
                GlobalsMfc.Schema.DisconnectComPorts();
            }
        }

        /// <summary>
        /// Two cases, both checked against the current working directory. If a file named "rm"
        /// exists, it is run with the short version string as its argument. Otherwise, if
        /// Temp/assemble.exe exists, the version is written to Temp/assemble.version, Temp/rm is
        /// made executable, and Temp/mv moves Temp/assemble.exe over assemble.exe. Any exception is
        /// only logged.
        /// </summary>
        private static void TransferAssemblyActionP()
        {
            try
            {
                Process P;
                if (File.Exists("rm"))
                {
                    string Version = GetShortVersionNumber();
                    P = Process.Start("rm", Version);
                    try
                    {
                        // WaitForExit(60000) returns after at most 60 seconds even if the process
                        // is still running. The code then logs and carries on either way.
                        P.WaitForExit(60000);
                    }
                    finally
                    {
                        if (P != null) { P.Dispose(); }
                    }
                    LogMfc.Debug("TransferAssemblyActionP replace assemble.exe " + Version);
                }
                else if (File.Exists("Temp/assemble.exe"))
                {
                    string Version = GetShortVersionNumber();
                    // The version file is written before the executable is moved, so it is already
                    // in place when assemble.exe is replaced.
                    File.WriteAllText("Temp/assemble.version", Version);

                    Process P2 = Process.Start("chmod", "u+x Temp/rm");
                    try
                    {
                        P2.WaitForExit(60000);
                    }
                    finally
                    {
                        if (P2 != null) { P2.Dispose(); }
                    }

                    Process P3 = Process.Start("Temp/mv", "Temp/assemble.exe assemble.exe");
                    try
                    {
                        P3.WaitForExit(60000);
                    }
                    finally
                    {
                        if (P3 != null) { P3.Dispose(); }
                    }
                    LogMfc.Debug("TransferAssemblyActionP replace assemble.exe " + Version);
                }
            }
            catch (Exception)
            {
                LogMfc.Debug("TransferAssemblyActionP failed!");
            }
            
        }
        #endregion
        #region " load / save backup "
        
        /// <summary>
        /// Fire-and-forget: the caller gets no result and does not wait. The result is reported
        /// through MsgMfc inside SaveConfigToFlashP.
        /// </summary>
        public static void SaveConfigToFlashAsyncP()
        {
            new Thread(new ThreadStart(SchemaMgr.SaveConfigToFlashP)) { Priority = ThreadPriority.Normal }.Start();
        }

        public static void SaveConfigToFlashAsyncPForce()
        {
            new Thread(new ThreadStart(SchemaMgr.SaveConfigToFlashPForce)) { Priority = ThreadPriority.Normal }.Start();
        }

        public static void SaveConfigToFlashP()
        {
            SaveConfigToFlashP(false);
        }

        public static void SaveConfigToFlashPForce()
        {
            SaveConfigToFlashP(true);
        }

        /// <summary>
        /// The LastModifiedTicks value is recorded before PackFlashData and compared afterwards, so
        /// the pack is written only when packing changed it or force is set. Example: ticks of 100
        /// before and 100 after, with force false, skip the write entirely.
        /// </summary>
        public static void SaveConfigToFlashP(bool force)
        {
            MonitorExt.Enter(LockFlash);
            try
            {
                long LastModifiedTicks = GlobalsMfc.Schema.FlashConfigPack.LastModifiedTicks;
                ThreadManager.Wait4Single();
                GlobalsMfc.Schema.PackFlashData();
                ThreadManager.Wait4Single();
                if (force || LastModifiedTicks != GlobalsMfc.Schema.FlashConfigPack.LastModifiedTicks)
                {
                    LogMfc.Debug("try to save config flash...");
                    // The save result goes to MsgMfc.SendResult, which receives Framework.Trace
                    // along with it. No value is returned to the caller.
                    ResultInfo Result = Torvonix.ModulIO.SaveConfigPack(GlobalsMfc.Schema.FlashConfigPack);
                    MsgMfc.SendResult(GlobalsMfc.Schema, Result, Framework.Trace);
                    ThreadManager.Wait4Single();
                    LogMfc.Debug("...save config flash finished");
                }
            }
            finally
            {
                Monitor.Exit(LockFlash);
            }
            
        }
        #region " schema / backup load save methods "
        
        /// <summary>
        /// Installs NewSchema in this order: stop the running schema, optionally keep the current
        /// config pack, reset flash, save and load the new schema, apply and save the
        /// configuration, answer the server, then restart through Start. With no valid license key
        /// it returns before any of these steps.
        /// </summary>
        public static void LoadNewSchemaP()
        {
            if (!LicenseKey.IsValid())
            {
                LogMfc.Debug("Aktuell benötigen wir einen gültigen Lizenzschlüssel um eine  neue Schema laden zu können!");
                return;
            }
            LED.SetState(LEDState.Yellow);
            Stop();

            ConfigPack PackPortConfig = null;
            if (GlobalsMfc.KeepConfig)
            {
                PackPortConfig = new ConfigPack();
                // The kept pack is read before FlashMfc.ResetFlash runs, so it holds the settings
                // from before the reset.
                LoadConfigPackFromFlashP(PackPortConfig);
            }

           
            FlashMfc.ResetFlash();
            
            // The bytes are saved before the load is attempted. The LoadSchema result below, not
            // this save result, decides the answer sent to the server.
            ResultInfo Result = Torvonix.ModulIO.SaveSchema(NewSchema);
            MsgMfc.SendResult(null, Result, Framework.Trace);
            if (Result.CanContinue)
            {
                if (Framework.Trace)
                {
                    MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SaveDataOfType, "Blackbox", "Schema");
                }
            }
            // Passing the kept pack lets LoadSchemaP set the schema configuration from it before
            // deserializing. When KeepConfig is false the pack is null, and the schema loads
            // without flash configuration.
            if (LoadSchema(NewSchema, PackPortConfig).CanContinue)
            {
                if (GlobalsMfc.KeepConfig)
                {
                    GlobalsMfc.KeepConfig = false;
                    // KeepConfig is consumed here. Passing true as ignorePortConfigs makes the
                    // local port settings from the kept pack take over.
                    LoadConfigFromFlash(PackPortConfig, true);

                }
                // The pack of the newly loaded schema is saved, so flash now holds a configuration
                // that matches the new schema.
                ResultInfo Result2 = Torvonix.ModulIO.SaveConfigPack(GlobalsMfc.Schema.FlashConfigPack);
                MsgMfc.SendResult(null, Result2, Framework.Trace);
               
                Framework.Server.SendLoadAnswer(true);
            }
            else
            {
                MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SaveDataOfTypeFailed, "Blackbox", "Schema");
                // On failure the server gets a negative answer, but the cleanup and Start below
                // still run with whatever GlobalsMfc.Schema now holds.
                Framework.Server.SendLoadAnswer(false);
            }

            NewSchema = null;
            if (NewSchemaRSS != null)
            {
                Torvonix.ModulIO.SaveRssSchema(NewSchemaRSS);
            }
            NewSchemaRSS = null;
            IsLoadingNewSchema = false;
            Start();

            try
            {
                LogMfc.Debug("GC...");
                // Forces a collection of generation 0 only. Any exception is swallowed.
                GC.Collect(0, GCCollectionMode.Forced);
            }
            catch (Exception) { }
        }

        public static void LoadNewSchemaAsync()
        {
            // The flag is set on the calling thread before the worker starts, so callers see the
            // loading state immediately.
            IsLoadingNewSchema = true;
            new Thread(new ThreadStart(LoadNewSchemaP)).Start();
        }

        /// <summary>
        /// Returns true once a schema has been loaded, first from the primary flash copy and then,
        /// if that load fails, from the old backup. An invalid license or an empty byte array
        /// returns false without loading anything.
        /// </summary>
        public static bool LoadSchemaFromFlash()
        {
            if (!LicenseKey.IsValid())
            {
                LogMfc.Debug("Aktuell benötigen wir einen gültigen Lizenzschlüssel um eine  neue Schema laden zu können!");
                return false;
            }
            LED.SetState(LEDState.Yellow);

            ResultInfo Result;
            ConfigPack Pack;
            // The array starts empty, so Length == 0 after LoadSchema means no schema bytes were
            // read. In that case the method returns before looking at Result.
            byte[] Schema = new byte[0];
            long LastWriteTime = 0;
            bool Crc = false;


            // Crc comes back true when the data had to be repaired. That is reported as
            // DataRepairedByCRC only after a successful load.
            Result = Torvonix.ModulIO.LoadSchema(ref Schema, ref LastWriteTime, out Crc);
              
            if (Schema.Length == 0)
            {
                LogMfc.Debug("Could not compute "+ Torvonix.ModulIO.SchemaDirFileNameCrc + "!");
                return false;
            }

            if (Result.CanContinue)
            {
                Pack = new ConfigPack();
                Result = LoadConfigPackFromFlashP(Pack);
                if (Framework.Trace)
                {
                    // LastWriteTime is treated as DateTime ticks for this message.
                    MsgMfc.SendMessage(null, SystemMessageId.LoadDataOfType, "Blackbox", "Schema - time: "+new DateTime(LastWriteTime).ToString());
                }
                // Both results are combined, so a failed config-pack read and a failed schema load
                // both lead to the backup path. Pack is still passed in after a failed read.
                Result = ResultInfo.Add(Result, LoadSchema(Schema, Pack));
                
                if (Result.CanContinue)
                {
                    if (Crc)
                    {
                        MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.DataRepairedByCRC);
                    }
                    // The configuration is applied only after the schema has loaded, and with
                    // ignorePortConfigs false.
                    LoadConfigFromFlash(Pack);
                    return true;
                }

                //Schema oder Konfiguration wurde zu schlecht angepasst, vorherige laden und dann wieder Konfiguration updaten...
               
                Result = Torvonix.ModulIO.LoadSchemaBackupOld(ref Schema, ref LastWriteTime);
                
                // The same empty-array check is applied to the old backup.
                if (Schema.Length == 0)
                {
                    LogMfc.Debug("Could not compute Backups/SavedSchem");
                    return false;
                }
                if (Result.CanContinue)
                {
                    Pack = new ConfigPack();
                    Result = LoadConfigPackFromFlashP(Pack);
                    if (Framework.Trace)
                    {
                        MsgMfc.SendMessage(null, SystemMessageId.LoadDataOfType, "Blackbox", "Schema(Backup.Old) - time: " + new DateTime(LastWriteTime).ToString());
                    }
                    Result = ResultInfo.Add(Result, LoadSchema(Schema, Pack));
                    if (Result.CanContinue)
                    {
                        // The old backup is restored as the current schema only after it has
                        // loaded successfully from its bytes.
                        Torvonix.ModulIO.RestoreSchemaBackupOld();
                        LoadConfigFromFlash(Pack);
                        return true;
                    }
                   // No Success...
                    return false;
                }
                //Neither Data nor Backup are present, return error
                MsgMfc.SendMessage(null, SystemMessageId.LoadDataOfTypeFailed, "Blackbox", "Schema");
                MsgMfc.SendResult(null, Result);
              
                return false;
            }
           
            // This point is reached only when the primary LoadSchema result cannot continue. In
            // that case no backup is tried.
            MsgMfc.SendMessage(null, SystemMessageId.LoadDataOfTypeFailed, "Blackbox", "Schema");
            MsgMfc.SendResult(null, Result);
            return false;

        }

        //if result.CanContinue loads the pack, else returns Result with error
        private static ResultInfo LoadConfigPackFromFlashP(ConfigPack packDest)
        {
            // Starts from OK and adds the flash result, so the returned value reflects only the
            // LoadConfigPack call. On failure it sends messages and turns the LED red, but still
            // returns the result instead of throwing, and callers keep using the pack.
            ResultInfo result = ResultInfo.OK;
            result = ResultInfo.Add(result, Torvonix.ModulIO.LoadConfigPack(packDest));
            if (!result.CanContinue)
            {
                MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.LoadDataOfTypeFailed, "Blackbox", "Network configuration");
                MsgMfc.SendResult(GlobalsMfc.Schema, result);
                LED.SetState(LEDState.Red);
            }
            return result;

        }

        public static ResultInfo LoadConfigFromFlash(ConfigPack pack)
        {
            // Keeps the default behaviour: ignorePortConfigs is false.
            return LoadConfigFromFlash(pack, false);
        }

        /// <summary>
        /// Loads received configuration to hardware
        /// </summary>
        /// <param name="ignorePortConfigs">if false the received EthernetServer settings have an priority over local ones
        /// so changing settings locally will be overwritten if True changes will be taken over
        /// </param>

        public static ResultInfo LoadConfigFromFlash(ConfigPack pack, bool ignorePortConfigs)
        {
            // Stays OK even when applying the pack throws, because exceptions are caught here and
            // surface only as a message, a log entry and a red LED. A null pack also ends up in
            // this catch, because pack.Count is read inside the try block.
            ResultInfo result = ResultInfo.OK;
            try
            {
                LogMfc.Debug("LoadConfigFromFlashP() ... give pack to Schema ... pack has " + pack.Count.ToString() + " entries...");
                GlobalsMfc.Schema.LoadFlashConfigPack(pack, ignorePortConfigs);
                if (Framework.Trace)
                {
                    MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.LoadDataOfType, "Blackbox", "Network configuration");
                }
            }
            catch (Exception Ex)
            {
                MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.LoadDataOfTypeFailed, "Blackbox", "Network configuration");
                LogMfc.Debug("!!! ERROR !!! LoadConfigFromFlashP() " + Ex.Message + ": " + Ex.StackTrace);
                LED.SetState(LEDState.Red);
            }
            return result;
        }
        public static ResultInfo LoadSchema(byte[] baSchema, ConfigPack pack)
        {
            ResultInfo Result = null;
            // A fresh SerializeMfc(true) is created for each load.
            if (LoadSchemaP(new SerializeMfc(true), baSchema, pack))
            {
                Result = ResultInfo.OK;
               
                // Reading the local network adapters happens only after a successful load, and a
                // failure there is only logged. The returned result stays OK in that case.
                try
                {
                    NetworkConfiguration localNetworkConfig = new NetworkConfiguration();
                    localNetworkConfig = Framework.NetworkManager.ReadConfig();
                    GlobalsMfc.Schema.LocalNetworkConfig = localNetworkConfig;
                }
                catch (Exception Ex)
                {
                    LogMfc.DebugExc("Error while reading network adapters", Ex);
                }
            }
            else
            {
                Result = new ResultInfo(SystemMessageId.LoadDataOfTypeFailed, "Blackbox", "Schema");
                MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.LoadDataOfTypeFailed, "Blackbox", "Schema");
            }
            return Result;
        }

        #endregion
        #region " load schema methods "
        /// <summary>
        /// Replaces the global schema with a new instance deserialized from the bytes. It returns
        /// true only if every step completes. If an exception occurs after CreateSchema,
        /// GlobalsMfc.Schema may already hold the new, partly deserialized instance when false is
        /// returned.
        /// </summary>
        private static bool LoadSchemaP(SerializeMfc s, byte[] barFileStreamCrc, ConfigPack packPortConfig)
        {
            bool Ret = false;
            try
            {
                LogMfc.Debug("LoadSchemaP... ");
                MemoryTributary memory = new MemoryTributary(barFileStreamCrc);
                try
                {
                    if (GlobalsMfc.Schema != null)
                    {
                        GlobalsMfc.Schema.Dispose();
                        GlobalsMfc.Schema = null;
                        // The null schema is pushed to all holders right away, which also stops
                        // the server's network clients, before the new instance exists.
                        SetGlobalSchema();
                    }
                    CreateSchema();
                    SetGlobalSchema();
                    // Subscribed before DeSerialize, so the handler is attached whenever the
                    // schema raises the event during or after loading.
                    GlobalsMfc.Schema.InterfacesLoaded += new RssEventHandler(schema_InterfacesLoaded);
                    if (packPortConfig != null)
                    {
                        GlobalsMfc.Schema.LoadConfigurationFromFlash = true;
                        // The configuration must be in place before DeSerialize, because
                        // LoadConfigurationFromFlash and Configuration are set on the schema
                        // before its data is read.
                        GlobalsMfc.Schema.Configuration = packPortConfig.SchemaConfiguration;
                    }
                    else
                    {
                        GlobalsMfc.Schema.LoadConfigurationFromFlash = false;
                    }
                    GlobalsMfc.Schema.DeSerialize(s, memory);
                    
                    if(packPortConfig!=null)
                    {
                        // Copies the guid into the pack once deserialization has set it on the
                        // schema.
                        packPortConfig.ControlSystemGuid = GlobalsMfc.Schema.ControlSystemGuid;
                    }
                    if (Framework.PDC is ProcessDataOnline)
                    {
                        //ControlSystemGuid is available now -> refresh it...
                        ((ProcessDataOnline)Framework.PDC).RefreshHostname();
                    }
                    // The time-change handlers are attached only after a successful DeSerialize. A
                    // failed load never gets them.
                    GlobalsMfc.Schema.BeforeChangeTime += new RssEventHandler(schema_BeforeChangeTime);
                    GlobalsMfc.Schema.AfterChangeTime += new RssEventHandler(schema_AfterChangeTime);
                }
                finally
                {
                    // The memory stream is disposed in the finally block on both success and
                    // failure.
                    memory.Dispose();
                }
                Ret = true;
                LogMfc.Debug("...LoadSchemaP");
            }
            catch (Exception Ex)
            {
                MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, "LoadSchemaP", Ex);
                LED.SetState(LEDState.YellowRed);
            }
            return Ret;
        }


        /// <summary>
        /// Handles Bert communication first and then initializes and connects the COM ports, in
        /// that order.
        /// </summary>
        static void schema_InterfacesLoaded(object Sender)
        {
            GlobalsMfc.Schema.HandleBertCommunication();
            GlobalsMfc.Schema.InitializeAndConnectComPorts();
        }

        static void schema_BeforeChangeTime(object Sender)
        {
            //Stop FrameworkService...
            if (Framework.Client != null && GlobalsMfc.Schema.IsOnline && Framework.Client.IsRunning)
            {
                // Flushes pending message data only if the last successful config is under 60
                // seconds old and differs from the start value. Example: a success 30 seconds ago
                // gives 30 < 60, so data is sent and the handler waits 2 seconds. The division
                // truncates to whole seconds.
                if (((DateTime.Now.Ticks - Framework.Client.LastConfigSucceeded) / TimeSpan.TicksPerSecond < 60) && Framework.Client.StartConfigSucceeded != Framework.Client.LastConfigSucceeded)
                {
                    LogMfc.Debug(DateTime.Now.ToString() + " Complete Finish Config/Data Request on time change...");
                    Framework.Client.SendMessageData();
                    Framework.Client.SendMultiMessageData();

                    //let the framework send data
                    Thread.Sleep(2000);
                }
                //stop client
                Framework.Client.Stop();
                LogMfc.Debug(DateTime.Now.ToString() + " Client stopped!");

            }

            // Clears the framework running flag and waits one second, whether or not the client
            // was stopped above.
            Framework.IsRunning = false;
            Thread.Sleep(1000);
            
        }
        /// <summary>
        /// Undoes schema_BeforeChangeTime: it sets the running flag again and starts the worker
        /// thread. For online schemas it also resets the client ticks and restarts the client,
        /// without checking whether the client was running before.
        /// </summary>
        static void schema_AfterChangeTime(object Sender)
        {
            //go on
            Framework.IsRunning = true;
            Framework.StartWorkerThread();
            if (Framework.Client != null && GlobalsMfc.Schema.IsOnline)
            {
                Framework.Client.ResetTicks();
                Framework.Client.Start();
            }
        }

        #endregion
        #region " other load save methods... "
        /// <summary>
        /// Builds the schema and its function block, with the function block holding a reference
        /// back to the schema. The new instance is not handed to the other components here, so
        /// SetGlobalSchema has to follow.
        /// </summary>
        static internal void CreateSchema()
        {
            GlobalsMfc.Schema = new SchemaMfc(new PortFactoryMfc());
            GlobalsMfc.Schema.FunctionBlock = new FunctionBlockMfc(GlobalsMfc.Schema);
        }
        #endregion
        /// <summary>
        /// Pushes the current GlobalsMfc.Schema, which may be null, to the logic queue, the server,
        /// the online process data and the client. It also stops the server's network clients each
        /// time it runs.
        /// </summary>
        static private void SetGlobalSchema()
        {
            Model.Common.Processor.LogicQueue.Schema = GlobalsMfc.Schema;
            //stopp all servers...
            Framework.Server.Schema = GlobalsMfc.Schema;
            Framework.Server.StopNetClients();
            if (Framework.PDC is ProcessDataOnline)
            {
                ((ProcessDataOnline)Framework.PDC).SetGlobalSchema(GlobalsMfc.Schema);
            }
            Framework.Client.Schema = GlobalsMfc.Schema;
            
        }
        #endregion
        /// <summary>
        /// Takes the first known prefix that Framework.Version starts with, or an empty string if
        /// none matches. The more specific "M5-AL.FW.B.1.x." prefixes are checked before the
        /// catch-all "M5-AL.FW.B.". The result is used as the argument to rm and as the content of
        /// Temp/assemble.version.
        /// </summary>
        static internal string GetShortVersionNumber()
        {
            string ShortVersionNumber = string.Empty;
          if (Framework.Version.StartsWith("M5-AL.FW.B.1.3.1."))
            {
                ShortVersionNumber = "M5-AL.FW.B.1.3.1.";
            }
            
            else if (Framework.Version.StartsWith("M5-AL.FW.B.1.3."))
            {
                ShortVersionNumber = "M5-AL.FW.B.1.3.";
            }
            else if (Framework.Version.StartsWith("M5-AL.FW.B.1.2."))
            {
                ShortVersionNumber = "M5-AL.FW.B.1.2.";
            }

            else if (Framework.Version.StartsWith("M5-AL.FW.B.1.1."))
            {
                ShortVersionNumber = "M5-AL.FW.B.1.1.";
            }
         
            else if (Framework.Version.StartsWith("M5-AL.FW.B.1.0."))
            {
                ShortVersionNumber = "M5-AL.FW.B.1.0.";
            }
            else if (Framework.Version.StartsWith("M5.FW.4.0."))
            {
                ShortVersionNumber = "M5.FW.4.0.";
            }
            else if (Framework.Version.StartsWith("M5.FW.3.0."))
            {
                ShortVersionNumber = "M5.FW.3.0.";
            }
            else if (Framework.Version.StartsWith("M5.FW.2.5."))
            {
                ShortVersionNumber = "M5.FW.2.5.";
            }
            else if (Framework.Version.StartsWith("M5.FW.2.7."))
            {
                ShortVersionNumber = "M5.FW.2.7.";
            }
            else if (Framework.Version.StartsWith("M5.FW.2.8."))
            {
                ShortVersionNumber = "M5.FW.2.8.";
            }
            else if (Framework.Version.StartsWith("M5-AL.FW.B."))
            {
                ShortVersionNumber = "M5-AL.FW.B.";
            }
            else if (Framework.Version.StartsWith("M5-AL.FW.R.1.10."))
            {
                ShortVersionNumber = "M5-AL.FW.R.1.10.";
            }
            else if (Framework.Version.StartsWith("M5-AL.FW.R.1.9."))
            {
                ShortVersionNumber = "M5-AL.FW.R.1.9.";
            }
            else if (Framework.Version.StartsWith("M5-AL.FW.R.1.7."))
            {
                ShortVersionNumber = "M5-AL.FW.R.1.7.";
            }
            else if (Framework.Version.StartsWith("M5-AL.FW.R.1.6."))
            {
                ShortVersionNumber = "M5-AL.FW.R.1.6.";
            }
            else if (Framework.Version.StartsWith("UNITOM.FW.R.1.6."))
            {
                ShortVersionNumber = "UNITOM.FW.R.1.6.";
            }
            else if (Framework.Version.StartsWith("M5-AL.FW.R.1.3."))
            {
                ShortVersionNumber = "M5-AL.FW.R.1.3.";
            }
            else if (Framework.Version.StartsWith("M5-AL.FW.R.1.1."))
            {
                ShortVersionNumber = "M5-AL.FW.R.1.1.";
            }
            else if (Framework.Version.StartsWith("M5-AL.FW.R.1.0.3"))
            {
                ShortVersionNumber = "M5-AL.FW.R.1.0.3";
            }
            else if (Framework.Version.StartsWith("M5-AL.FW.R.1.0.4"))
            {
                ShortVersionNumber = "M5-AL.FW.R.1.0.4";
            }


            // Example: the prefix "M5.FW.4.0." with the function block name "Abc d" becomes
            // "M5.FW.4.0.-Abc-d". Every listed special character, including space, is replaced by
            // "-".
            if (
                    (GlobalsMfc.Schema != null)
                    && (GlobalsMfc.Schema.FunctionBlock != null)
                    && (!string.IsNullOrEmpty(GlobalsMfc.Schema.FunctionBlock.Name))
               )
            {
                ShortVersionNumber = ShortVersionNumber + "-"
                + GlobalsMfc.Schema.FunctionBlock.Name
                   .Replace(' ', '-')
                   .Replace('+', '-')
                   .Replace('*', '-')
                   .Replace('?', '-')
                   .Replace('\'', '-')
                   .Replace('$', '-')
                   .Replace('(', '-')
                   .Replace(')', '-')
                   .Replace('&', '-')
                   .Replace('%', '-')
                   .Replace('§', '-')
                   .Replace('!', '-')
                   .Replace('\\', '-')
                   .Replace('/', '-')
                   .Replace(";", "-")
                   .Replace(":", "-")
                   .Replace(",", "-")
                   .Replace("<", "-")
                   .Replace(">", "-")
                   .Replace("=", "-")
                   .Replace("@", "-");
            }

            // Caps the result at 15 characters, so prefixes longer than that lose their tail even
            // without a name. Example: "M5-AL.FW.B.1.3.1." becomes "M5-AL.FW.B.1.3.".
            if (ShortVersionNumber.Length > 15)
            {
                ShortVersionNumber = ShortVersionNumber.Substring(0, 15);
            }
            // may not end on "-" ...
            if (ShortVersionNumber.EndsWith("-"))
            {
                // Removes one trailing dash only. Example: "M5.FW.4.0.-Abc-d" is cut to
                // "M5.FW.4.0.-Abc-", which then becomes "M5.FW.4.0.-Abc".
                ShortVersionNumber = ShortVersionNumber.Substring(0, ShortVersionNumber.Length - 1);
            }
            return ShortVersionNumber;
        }
    }
}
