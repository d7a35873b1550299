/*
 * Runs the controller runtime's lifecycle. Start restores persisted data and the clock, wires a
 * TCP server and a client to callbacks in this class, and launches the logic processor and two
 * background loops. One loop loads the schema from flash at startup and retries until that
 * succeeds. The other, CommonWorker, runs timed checks on the running schema, the server thread,
 * the client, the com ports, the command queue and the license. Configuration and schema packages
 * arrive through the server and client callbacks and are applied under the Client, Server and
 * global locks; new schema bytes are placed in SchemaMgr.NewSchema, and the worker loads them.
 * Stop clears IsRunning so the worker ends, while StopSoft halts the components but leaves the
 * worker running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Android.App;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.Torvonix;

namespace Lorralor.Assemble.MonoServer.FrameworkService
{
    public static partial class Framework
    {
        /// <summary>
        /// The server's callbacks and events send schema, config, firmware, time, network and
        /// license traffic into this class.
        /// </summary>
        public static CommServerMFTCP Server;
        /// <summary>
        /// Thread that runs Server.Start. CheckCommunicationServer checks whether it is alive, and
        /// restartserver replaces it with a new thread.
        /// </summary>
        public static Thread ServerThread;
        /// <summary>
        /// The client's ConfigLoadedFunction routes to ClientConfigLoaded. CheckCommunicationClient
        /// restarts the client when its DataThread is dead, and SchemaLoaded starts, restarts or
        /// stops it depending on the online state and the hostname.
        /// </summary>
        public static CommClientMfc Client;

        /// <summary>
        /// Written to mf/.version, copied to SchemaMfc.FirmwareVersion, logged by PrintDeviceInfo
        /// and sent by RefreshVersion. Its first character also sets ControllerHasInterruptSupport.
        /// </summary>
        public static string Version = "350327";
        /// <summary>
        /// Set in Start before the worker thread exists. CommonWorker loops while it is true and
        /// checks it again after each sleep. Stop clears it, and StopSoft leaves it as it is.
        /// </summary>
        public static bool IsRunning = false;
        public static bool ActivateWatchdog = true;

        #region ConfigFields
        public static bool Log2MfDeploy = true;
        /// <summary>
        /// Measured in hours. With 6, CheckCommunicationClient logs when the last successful client
        /// config is older than six hours. Zero or a negative value skips that comparison.
        /// </summary>
        public static int CommunicationClientInactiveTime = 6;
        /// <summary>
        /// Copied onto the schema's ModbusSlaveManualRTS on every RestartSchema.
        /// </summary>
        public static bool ManualRTS = false;
        /// <summary>
        /// Passed by ref into LoadConfigPack, so a config pack can change it. SetTraceSchema copies
        /// it to the server and the client, and the startup loader forces it to false first.
        /// </summary>
        public static bool Trace = false;
        public static bool SendStatisticAtRestart = true;
        #endregion

        /// <summary>
        /// Set when a flash load starts or a pushed schema is accepted. Within this file it is
        /// cleared only when a flash load fails. Together with IsWaitLoaderStart it decides whether
        /// SchemaHasBeenChanged accepts new bytes.
        /// </summary>
        private static bool SchemaIsLoading = false;
        private static TraceLockObject SchemaIsLoadingLock = new TraceLockObject("SchemaIsLoadingLock");
        /// <summary>
        /// Stays true until a flash load succeeds or LoadedSchemaStarted is called. While true,
        /// CommonAfterConfigSuccess keeps looping and CommonWorker skips its restart branch.
        /// </summary>
        private static bool IsWaitLoaderStart = true;
        /// <summary>
        /// Counts consecutive worker passes in which the schema exists but is not running. A
        /// healthy pass resets it to zero.
        /// </summary>
        private static int ReStartSchemaRunning = 0;

        public static IProcessDataClient PDC = null;

        private static Service ReceiveTransferFileService = null;
        /// <summary>
        /// Set when Start moves the OS clock forward. CommonWorker then sends RTCOutOfOrder until
        /// SendMessage returns a message.
        /// </summary>
        private static bool SlowTime = false;
        public static INetworkManager NetworkManager = null;
        /// <summary>
        /// Holds the ObjectInactive message from a failed server check, so one message is sent per
        /// outage. It is cleared once the server thread is seen alive again.
        /// </summary>
        private static MessageItem RTCMessage = null;
        /// <summary>
        /// Mirrors LicenseKey validity each time the server raises LicenseKeyChanged, and gates the
        /// command-queue restart in CheckCommandQueue.
        /// </summary>
        internal static bool IsLicensing = false;

        /// <summary>
        /// Evaluated again on every read; the result is not cached.
        /// </summary>
        public static bool FrameworkLicenseValid => LicenseKey.IsValid();

        /// <summary>
        /// Base directory of the current AppDomain; used as the copy source in Start.
        /// </summary>
        private static string app_exe_folder() => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The callbacks are assigned before ServerThread starts, so data arriving right away
        /// already reaches the handlers here. Start returns true whenever it runs to the end.
        /// Exceptions after the first guarded steps are not caught here and propagate to the
        /// caller.
        /// </summary>
        public static bool Start(IProcessDataClient pdc, Service service)
        {
            // These indicators are switched off for the whole startup and switched back on only
            // after all threads have been launched.
            LEDReder.SetState(LEDBERT.Runtime, false);
            LEDReder.SetState(LEDBERT.Schema, false);
            LEDReder.SetState(LEDBERT.IsOnline, false);
            LEDWAGO.SetState(LEDPFC.Green, false);
            // Copies the application folder into the service folder. Any failure is swallowed so
            // that startup continues.
            try
            {
                string app = app_exe_folder();
                if (Directory.Exists(app))
                {
                    Extensions.DirectoryCopy(app, Ar.Current.FolderMfService(), false);
                }
            }
            catch (Exception) { }
            try
            {
                // Relative path, so the file lands under the current working directory. Errors are
                // ignored.
                File.WriteAllText("mf/.version", Version);
            }
            catch (Exception) { }

            ReceiveTransferFileService = service;
            PDC = pdc;
            SchemaMfc.FirmwareVersion = Version;      

            // True when Version starts with "3", which holds for the value assigned above.
            GlobalsMfc.ControllerHasInterruptSupport = Version.StartsWith("3");
            LED.SetState(LEDState.None);
            FlashMfc.InitializeFlash();

            LogMfc.Trace2Debug = Log2MfDeploy;

            LED.SetState(LEDState.None);
            // One-time migration. The bytes are read and the file is deleted before the merge, so
            // the file is processed at most once even if MergeSdPoolMultiPlattform throws. The
            // merge's return value is only logged.
            try
            {
                if (File.Exists(GlobalsMfc.PersistenceXMLFile))
                {
                    byte[] b = File.ReadAllBytes(GlobalsMfc.PersistenceXMLFile);
                    LogMfc.Debug("Version1 ReadAllBytes:" + b.Length + " + " + GlobalsMfc.PersistenceXMLFile);
                    File.Delete(GlobalsMfc.PersistenceXMLFile);
                    int d = Pools.MergeSdPoolMultiPlattform(b);
                    LogMfc.Debug(d + "-----Version1 success-----");
                }
            }
            catch (Exception e)
            {
                LogMfc.DebugExc("PLC Version 1 Error", e);
            }
            // If the config CRC file was written on a later day than today and the clock reports a
            // year below the fixed threshold, the clock is treated as reset. The OS time is then
            // set to the file's write time, and SlowTime is raised for CommonWorker to report.
            if (File.Exists(ModulIO.ConfigDirFileNameCrc))
            {
                var date = File.GetLastWriteTime(ModulIO.ConfigDirFileNameCrc);
                if (date.Date > DateTime.Now.Date)
                {
                    if (DateTime.Now.Date.Year < 2018)
                    {
                        SlowTime = true;
                        LogMfc.Debug("SecondConfigSave");
                        LogMfc.Debug("current date:" + DateTime.Now.ToString() + " is Lower than last write date :" + date.ToString());
                        SchemaMfc.SetOsTime(date);
                    }
                }
            }
            // Must be true before StartWorkerThread, or CommonWorker's loop would exit at once.
            IsRunning = true;
            // One NetworkManager instance is shared by the client and the server.
            // Server_NetworkConfigChanged writes through Server.NetworkManager, which is this same
            // object.
            NetworkManager = new NetworkManager();
            Client = new CommClientMfc(pdc, NetworkManager);
            Client.ConfigLoadedFunction = ClientConfigLoaded;
            Client.Trace = Trace;
            Client.SendStatisticAtRestart = SendStatisticAtRestart;
            Server = new CommServerMFTCP(NetworkManager);
            Server.Trace = Trace;
            Server.IsLicenseActiveFunction = IsLicenseActive;
            Server.SchemaLoadedFunction = SchemaReceived;
            Server.FirmwareLoadedFunction = FirmwareLoaded;
            Server.ConfigLoadedFunction = ConfigLoaded;
            Server.TimeConfigChanged += Server_TimeConfigChanged;
            Server.NetworkConfigChanged += Server_NetworkConfigChanged;
            Server.LicenseKeyChanged += Server_LicenseKeyChanged;
            // The reference is kept so that CheckCommunicationServer can test IsAlive and
            // restartserver can replace the thread.
            ServerThread = new Thread(Server.Start);
            ServerThread.Start();
            // The queue and processor are created only when absent, so a second Start reuses the
            // existing ones before starting the processor.
            if (Processor.LogicQueue == null)
            {
                Processor.LogicQueue = new LogicItemQueue("Logic");
            }

            if (Processor.LogicProcessor == null)
            {
                Processor.LogicProcessor = new LogicProcessor(Processor.LogicQueue);
            }

            Processor.LogicProcessor.Start();
            // The startup schema loader runs at Highest priority, and the periodic worker runs at
            // BelowNormal.
            new Thread(CommonAfterConfigSuccess) { Priority = ThreadPriority.Highest }.Start();
            StartWorkerThread();

            LEDReder.SetState(LEDBERT.Runtime, true);
            LEDWAGO.SetState(LEDPFC.Green, true);
            return true;
        }

        /// <summary>
        /// Takes the validity at the moment of the event. A key that later expires is not reflected
        /// until the next event.
        /// </summary>
        private static void Server_LicenseKeyChanged(object c)
        {
            if (LicenseKey.IsValid())
            {
                IsLicensing = true;
            }
            else
            {
                IsLicensing = false;
            }
        }

        /// <summary>
        /// Each call starts another CommonWorker thread, and each one runs until IsRunning is
        /// false.
        /// </summary>
        public static void StartWorkerThread()
        {
            Thread t = new Thread(CommonWorker) { Priority = ThreadPriority.BelowNormal };
            t.Start();
        }

        /// <summary>
        /// The payload is cast directly, so a payload that is not a NetworkConfiguration throws
        /// InvalidCastException back into the raiser.
        /// </summary>
        private static void Server_NetworkConfigChanged(object obj)
        {
            NetworkConfiguration configuration = (NetworkConfiguration)obj;
            Server.NetworkManager.WriteConfig(configuration);
        }

        /// <summary>
        /// Before a schema exists the OS clock is set directly. Once a schema exists the change
        /// goes through the schema's ChangeTime.
        /// </summary>
        private static void Server_TimeConfigChanged(object c)
        {
            DateTime dateTime = (DateTime)c;
            if (GlobalsMfc.Schema == null)
            {
                SchemaMfc.SetOsTime(dateTime);
            }
            else
            {
                GlobalsMfc.Schema.ChangeTime(dateTime);
            }
        }

        /// <summary>
        /// Performs the same shutdown sequence as Stop, but leaves IsRunning set and skips the
        /// initial wait. CommonWorker therefore keeps running and may restart the schema after its
        /// failure count is exceeded. The 8 s sleep in finally runs even after an error.
        /// </summary>
        public static void StopSoft(string from)
        {
            try
            {
                // Shutdown order: client, then the server's network clients and the server, then
                // the logic processor, then the schema. The schema's Stop is bracketed by
                // SchemaStopping and Stopped messages.
                if (Client != null)
                {
                    Client.Stop();
                }
                if (Server != null)
                {
                    Server.StopNetClients();
                    Server.Stop(from);
                }
                if (Processor.LogicProcessor != null)
                {
                    Processor.LogicProcessor.Stop();
                }
                if (GlobalsMfc.Schema != null)
                {
                    MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SchemaStopping, "Framework.Stop");
                    GlobalsMfc.Schema.Stop();
                    MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.Stopped, SchemaMfc.ConfigDirName);
                }
                GlobalsMfc.Schema.DisconnectComPorts();
                LEDReder.SetState(LEDBERT.Runtime, false);
                LEDWAGO.SetState(LEDPFC.Green, false);
            }
            catch (Exception e)
            {
                LogMfc.Debug("Closing process had problem!:" + e.Message + "\nStackTrace:" + e.StackTrace);
            }
            finally
            {
                Thread.Sleep(8000);
            }
        }

        /// <summary>
        /// Clearing IsRunning and then waiting 8 s lets CommonWorker see the flag after its current
        /// sleep and leave its loop before the components are torn down. With the final sleep, a
        /// call lasts at least 16 s.
        /// </summary>
        public static void Stop(string from = "RuntimeService")
        {
            try
            {
                LogMfc.Debug("Stopping process by:" + from);
                IsRunning = false;
                Thread.Sleep(8000);
                if (Client != null)
                {
                    Client.Stop();
                }
                if (Server != null)
                {
                    Server.StopNetClients();
                    Server.Stop(from);
                }
                if (Processor.LogicProcessor != null)
                {
                    Processor.LogicProcessor.Stop();
                }
                if (GlobalsMfc.Schema != null)
                {
                    MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SchemaStopping, "Framework.Stop");
                    GlobalsMfc.Schema.Stop();
                    MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.Stopped, SchemaMfc.ConfigDirName);
                }
                GlobalsMfc.Schema.DisconnectComPorts();
                LEDReder.SetState(LEDBERT.Runtime, false);
                LEDWAGO.SetState(LEDPFC.Green, false);
            }
            catch (Exception e)
            {
                LogMfc.Debug("Closing process had problem!:" + e.Message + "\nStackTrace:" + e.StackTrace);
            }
            finally
            {
                Thread.Sleep(8000);
            }
        }

        /// <summary>
        /// Called by the startup loader on every load attempt, so the points file and the send are
        /// refreshed each time.
        /// </summary>
        public static void PrintDeviceInfo()
        {
            PointsInformation c = new PointsInformation(true);            
            SavePointsInformation(c);
            LogMfc.Debug("-----------------------------");
            LogMfc.Debug("FW Version:" + Version);
            LogMfc.Debug("NumberOfPoints:" + c.Points);
            // Logs the zone's daylight name while daylight saving time is in effect, and its
            // standard name otherwise.
            if (TimeZone.CurrentTimeZone.IsDaylightSavingTime(DateTime.Now))
            {
                LogMfc.Debug("Time Zone  TimeSpan: " + TimeZone.CurrentTimeZone.DaylightName);
            }
            else
            {
                LogMfc.Debug("Time Zone  TimeSpan: " + TimeZone.CurrentTimeZone.StandardName);
            }
            LogMfc.Debug("Current Time:" + DateTime.Now.ToString());
            LogMfc.Debug("-----------------------------");
        }

        /// <summary>
        /// The file write and the send are in separate try blocks, so a failed write or sync still
        /// lets the information be sent.
        /// </summary>
        private static void SavePointsInformation(PointsInformation c)
        {
            try
            {
                File.WriteAllText("mf/.points", c.Points.ToString());
                ModulIO.SyncFat32Linux();
            }
            catch (Exception) { }
            try
            {
                new Thread(SendPointsInformation).Start(c);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs on its own thread. Exceptions are swallowed because an unhandled exception on a
        /// thread would end the process.
        /// </summary>
        private static void SendPointsInformation(object c)
        {
            try
            {
                ((PointsInformation)c).SendInformation();
            }
            catch (Exception) { }
        }

        #region Worker
        /// <summary>
        /// Startup loader. The counter starts at 30, so the first pass acts at once. After each
        /// attempt the counter is reset to 0 and climbs back to 30 over the following passes. With
        /// a 1 s sleep per pass, the next attempt comes about 31 s later, for example after 30
        /// increments and then the attempt pass. The loop ends when IsWaitLoaderStart is cleared.
        /// </summary>
        private static void CommonAfterConfigSuccess()
        {
            LED.SetState(LEDState.Yellow);
            int counter = 30;
            while (IsWaitLoaderStart)
            {
                if (counter == 30)
                {
                    PrintDeviceInfo();
                }
                if (counter == 30)
                {
                    // Paired with Monitor.Exit in finally. The counter reset and the unlock
                    // therefore also happen when loading throws.
                    MonitorExt.Enter2(SchemaIsLoadingLock, GlobalsMfc.Schema);
                    try
                    {
                        // If a pushed schema has already set SchemaIsLoading, this attempt is
                        // skipped. The loop keeps waiting until LoadedSchemaStarted clears
                        // IsWaitLoaderStart.
                        if (!SchemaIsLoading)
                        {
                            SchemaIsLoading = true;
                            LogMfc.Debug("CommonAfterConfigSuccess:");
                            Trace = false;
                            SetTraceSchema();
                            // On success, NewSchema is cleared so that the worker does not load a
                            // stale pushed schema, the manager is started, and the wait ends. On
                            // failure, the flag is released so that the next attempt can run.
                            if (SchemaMgr.LoadSchemaFromFlash())
                            {
                                SchemaMgr.NewSchema = null;
                                SchemaMgr.Start();
                                IsWaitLoaderStart = false;
                            }
                            else
                            {
                                LED.SetState(LEDState.YellowRed);
                                SchemaIsLoading = false;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        LogMfc.Debug("CommonAfterConfigSuccess has problem");
                    }
                    finally
                    {
                        counter = 0;
                        Monitor.Exit(SchemaIsLoadingLock);
                    }
                }
                else
                {
                    counter++;
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Only sends while a schema exists and is online. CommonWorker calls it on a separate
        /// thread once every 3600 passes.
        /// </summary>
        public static void RefreshVersion()
        {
            if (GlobalsMfc.Schema != null && GlobalsMfc.Schema.IsOnline)
            {
                Client.RefreshVersion(Version);
            }
        }

        /// <summary>
        /// Periodic supervisor. Each pass sleeps 1 s times counterInterval, plus 50 ms steps: seven
        /// in the healthy branch and two otherwise. Periods are therefore counted in passes, not
        /// exact seconds. With counterInterval 1, a check with period N runs when counter % N == 0.
        /// For example, at counter 300 the config save, the command queue, the com ports and the
        /// LED warning all run, but the client check does not, because 300 % 140 is 20.
        /// </summary>
        static void CommonWorker()
        {
            LogMfc.Debug("CommonWorker started");
            int counter = 0;
            int counterInterval = 1;
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            while (IsRunning)
            {
                try
                {
                    // IsRunning is checked again after the sleep, so a Stop that arrives during
                    // the sleep ends the loop without one more round of checks.
                    Thread.Sleep(1000 * counterInterval);
                    counter++;
                    if (!IsRunning) { break; }
                    #region Schema Start/Stop Service
                    // Healthy state: no pending new schema, and a schema that exists, is not
                    // loading and is running. Only in this state do the periodic schema checks
                    // run.
                    if (SchemaMgr.NewSchema == null && GlobalsMfc.Schema != null && GlobalsMfc.Schema.IsLoading == false && GlobalsMfc.Schema.IsRunning)
                    {
                        ReStartSchemaRunning = 0;
                        // Keeps trying each healthy pass until the RTCOutOfOrder message is
                        // actually produced, then clears the flag.
                        if (SlowTime)
                        {
                            if (MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.RTCOutOfOrder) != null)
                            {
                                SlowTime = false;
                            }
                        }
                        Thread.Sleep(50);
                        if (counter % (3600 / counterInterval) == 0)
                        {
                            new Thread(RefreshVersion).Start();
                        }
                        Thread.Sleep(50);
                        if (GlobalsMfc.Schema != null)
                        {
                            // Saves every 300 passes, or sooner when the schema sets
                            // SaveFlashConfigPack. The flag is cleared before the save is queued.
                            if (counter % (300 / counterInterval) == 0 || GlobalsMfc.Schema.SaveFlashConfigPack)
                            {
                                GlobalsMfc.Schema.SaveFlashConfigPack = false;
                                SchemaMgr.SaveConfigToFlashAsyncP();
                            }
                        }
                        Thread.Sleep(50);
                        if (counter % (5 / counterInterval) == 0)
                        {
                            CheckCommandQueue();
                        }
                        Thread.Sleep(50);
                        if (counter % (140 / counterInterval) == 0)
                        {
                            CheckCommunicationClient();
                        }
                        Thread.Sleep(50);
                        if (counter % (30 / counterInterval) == 0)
                        {
                            CheckComPorts();
                        }
                        Thread.Sleep(50);
                        if (counter % (60 / counterInterval) == 0)
                        {
                            LED.CheckWarning();
                        }
                    }
                    else if (!IsWaitLoaderStart)
                    {
                        // This branch only runs after the startup wait is over. It logs the first
                        // failing condition, and only the not-running case counts toward a
                        // restart.
                        if (SchemaMgr.NewSchema != null)
                        {
                            LogMfc.Debug("SchemaMgr.NewSchema != null");
                        }
                        else if (GlobalsMfc.Schema == null)
                        {
                            LogMfc.Debug("GlobalsMfc.Schema == null");
                        }
                        else if (GlobalsMfc.Schema.IsLoading)
                        {
                            LogMfc.Debug("GlobalsMfc.Schema.IsLoading");
                        }
                        else if (!GlobalsMfc.Schema.IsRunning)
                        {
                            LogMfc.Debug("!GlobalsMfc.Schema.IsRunning");
                            ReStartSchemaRunning++;
                            // Because the comparison is "> 120", SchemaMgr.Start is called on the
                            // 121st consecutive not-running pass, which is a little over two
                            // minutes at roughly 1.1 s per pass.
                            if (ReStartSchemaRunning > 120)
                            {
                                ReStartSchemaRunning = 0;
                                LogMfc.Debug("Restart Schema");
                                SchemaMgr.Start();
                            }
                        }
                    }
                    #endregion

                    // Picks up bytes queued by SchemaHasBeenChanged. IsLoadingNewSchema stops a
                    // second load from starting while one is in progress.
                    if (SchemaMgr.NewSchema != null && !SchemaMgr.IsLoadingNewSchema)
                    {
                        LogMfc.Debug("SchemaMgr.NewSchema != null");
                        SchemaMgr.LoadNewSchemaAsync();
                    }
                    if (counter % (120 / counterInterval) == 0)
                    {
                        CheckCommunicationServer();
                    }
                    Thread.Sleep(50);
                    Thread.Sleep(50);
                    // Every 600 passes, an invalid license disconnects the schema's com ports.
                    // They are reconnected by a later restart.
                    if (counter % (600 / counterInterval) == 0)
                    {
                        if (!LicenseKey.IsValid())
                        {
                            LogMfc.Debug("Disconnect CommPorts by License");
                            if (GlobalsMfc.Schema != null)
                            {
                                GlobalsMfc.Schema.DisconnectComPorts();
                            }
                        }
                    }
                    // Every period except 140 divides 3600, so those checks stay aligned across
                    // the reset. The 140-pass check last fires at 3500 and then at 140 after the
                    // reset, which leaves a gap of 240 passes.
                    if (counter % (3600 / counterInterval) == 0)
                    {
                        counter = 0;
                    }
                }
                catch (Exception ex)
                {
                    // The error is reported through the schema's message path. If that also fails,
                    // both messages are logged, so the loop survives either failure.
                    try
                    {
                        MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, "CommonWorker", ex);
                    }
                    catch (Exception e)
                    {
                        LogMfc.Debug("Severe Error CommonWorker!:" + ex.Message + " and HelperLogger had a error!:" + e.Message);
                    }
                }
            }
            LogMfc.Debug("CommonWorker stopped");
        }

        /// <summary>
        /// Runs every 30 healthy passes and checks each port while holding that port's lock.
        /// </summary>
        private static void CheckComPorts()
        {
            if (GlobalsMfc.Schema != null && GlobalsMfc.Schema.IsRunning)
            {
                try
                {
                    LogMfc.Debug(DateTime.Now.ToString() + " Check ComPorts Start");
                    for (int i1 = 0; i1 < GlobalsMfc.Schema.ComPorts.Count; i1++)
                    {
                        var comPort = GlobalsMfc.Schema.ComPorts[i1];
                        bool isLocked = false;
                        // Waits at most 2000 ms for the port lock. A port whose lock cannot be
                        // taken is skipped and logged as a deadlock, so one stuck port does not
                        // block the others.
                        Monitor.TryEnter(comPort.ConnectInfo.LockObject, 2000, ref isLocked);
                        if (isLocked)
                        {
                            try
                            {
                                // A port of type NoComPort is rebuilt from its ConnectInfo. If the
                                // rebuild yields a different port type, it replaces the entry and
                                // the whole schema is restarted so that the port is initialized
                                // and indexed.
                                if (comPort is NoComPort)
                                {
                                    LogMfc.Debug(DateTime.Now.ToString() + " Reconnect to " + comPort.ConnectInfo.DetailName);
                                    var t = comPort.ConnectInfo.ToComPort();
                                    if (!(t is NoComPort))
                                    {
                                        GlobalsMfc.Schema.ComPorts.Remove(comPort);
                                        GlobalsMfc.Schema.ComPorts.Add(t);
                                        RestartSchema(" ComPort has been reset!");
                                    }
                                }
                                else
                                {
                                    // An ordinary port is asked to reconnect. Errors are logged
                                    // per port, and finally releases the lock in both cases.
                                    comPort.ReConnect();                                    
                                    LogMfc.Debug(DateTime.Now.ToString() + " Check connect to " + comPort.ConnectInfo.DetailName + " OK");
                                }
                            }
                            catch (Exception)
                            {
                                LogMfc.Debug(DateTime.Now.ToString() + " Check connect Error to " + comPort.ConnectInfo.DetailName);
                            }
                            finally
                            {
                                Monitor.Exit(comPort.ConnectInfo.LockObject);
                            }
                        }
                        else
                        {
                            LogMfc.Debug(DateTime.Now.ToString() + " Check ComPorts Dead Lock at " + comPort.ConnectInfo.DetailName + " over 2000 ms");
                        }
                    }
                    LogMfc.Debug(DateTime.Now.ToString() + " Check ComPorts End");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Runs every 120 passes. If the server thread is alive, any pending outage message is
        /// cleared. Otherwise one ObjectInactive message is sent and a restart is started on a
        /// separate thread.
        /// </summary>
        private static void CheckCommunicationServer()
        {
            if (Server != null)
            {
                if (ServerThread != null && ServerThread.IsAlive)
                {
                    if (RTCMessage != null)
                    {
                        RTCMessage = null;
                    }
                    LogMfc.Debug(DateTime.Now.ToString() + " Check Communication Server is OK");
                    return;
                }
                // Because RTCMessage stays set until a healthy check, repeated failed checks start
                // a new restart each time but send only one message.
                if (RTCMessage == null)
                {
                    RTCMessage = MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.ObjectInactive, "Check Communication Server", "Check Communication Server");
                }
                new Thread(restartserver).Start();
                LogMfc.Debug(DateTime.Now.ToString() + " Check Communication Server Restart Start");
            }
        }

        /// <summary>
        /// Stops the server and aborts its thread. The 5 s pause and the new thread are in finally,
        /// so the server is relaunched even if stopping throws.
        /// </summary>
        private static void restartserver()
        {
            try
            {
                if (ServerThread != null)
                {
                    Server.Stop("Check Communication Server Restart");
                    ServerThread.Abort();
                }
            }
            catch (Exception e)
            {
                LogMfc.DebugExc("Check Communication Restart Error", e);
            }
            finally
            {
                Thread.Sleep(5000);
                ServerThread = new Thread(Server.Start);
                ServerThread.Start();
            }
        }

        /// <summary>
        /// Runs every 140 healthy passes. It does nothing while the client is already starting, and
        /// otherwise inspects it under StartLock.
        /// </summary>
        private static void CheckCommunicationClient()
        {
            if (Client != null && GlobalsMfc.Schema.IsOnline)
            {
                if (!Client.IsStarting)
                {
                    MonitorExt.Enter2(Client.StartLock, GlobalsMfc.Schema);
                    try
                    {
                        // A missing or dead data thread triggers RestartClient on its own thread,
                        // so this check releases StartLock without waiting for Stop and Start.
                        if (Client.DataThread == null || !Client.DataThread.IsAlive)
                        {
                            new Thread(RestartClient).Start();
                        }
                        else if (CommunicationClientInactiveTime > 0)
                        {
                            // LastConfigSucceeded is compared in ticks. With 6 hours, a value from
                            // 7 hours ago is below now minus 6 hours and gets logged.
                            long ll = Client.LastConfigSucceeded;
                            if (ll < DateTime.Now.AddHours(-CommunicationClientInactiveTime).Ticks)
                            {
                                LogMfc.Debug(DateTime.Now.ToString() + " Restart by Robin Client");
                            }
                        }
                        LogMfc.Debug(DateTime.Now.ToString() + " Check Communication Client Start");
                    }
                    finally
                    {
                        Monitor.Exit(Client.StartLock);
                    }
                }
                else
                {
                    LogMfc.Debug(DateTime.Now.ToString() + " Communication Client is Restarting");
                }
            }
            else
            {
                LogMfc.Debug(DateTime.Now.ToString() + " Communication Client is not Activate");
            }
        }

        /// <summary>
        /// Reports the client as inactive, then stops it and starts it again.
        /// </summary>
        private static void RestartClient()
        {
            MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.ObjectInactive, new string[] { "Check Communication Client", "Check Communication Client" }, true);
            Client.Stop();
            Client.Start();
        }

        private static void StopClient()
        {
            Client.Stop();
        }

        /// <summary>
        /// Runs every 5 healthy passes and only applies while licensed and HasEnoughPoints is true.
        /// If the last command was 20 s ago, only the "queue0" log is written. If it was 40 s ago,
        /// which is past the 32 s limit, an ObjectInactive message is sent and the schema is
        /// restarted.
        /// </summary>
        private static void CheckCommandQueue()
        {
            bool isrestart = false;
            var timeRestart = DateTime.Now.AddSeconds(-10);
            var time = DateTime.Now.AddSeconds(-32);
            if (IsLicensing && GlobalsMfc.Schema.HasEnoughPoints && GlobalsMfc.Schema.CommandQueue.LastCommandTime < time)
            {
                MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.ObjectInactive, "Check Command queue", SchemaMfc.ConfigDirName);
                LogMfc.Debug("Check Command queue-1");
                isrestart = true;
            }
            else if (IsLicensing && GlobalsMfc.Schema.HasEnoughPoints && GlobalsMfc.Schema.CommandQueue.LastCommandTime < timeRestart)
            {
                LogMfc.Debug(DateTime.Now.ToString() + " Check Command queue0");
            }
            if (isrestart)
            {
                RestartSchema("Check Command queue");
            }
            LogMfc.Debug("Check Command end");
        }

        /// <summary>
        /// Stop and restart sequence: messages around Stop, then disconnect the ports, then wait 5
        /// s. The ports are initialized and indexed and ManualRTS is applied before Start, so the
        /// schema starts with its ports ready.
        /// </summary>
        private static void RestartSchema(string from)
        {
            MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SchemaStopping, from);
            GlobalsMfc.Schema.Stop();
            MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.Stopped, SchemaMfc.ConfigDirName);
            GlobalsMfc.Schema.DisconnectComPorts();

            if (Client != null && GlobalsMfc.Schema.IsOnline && Client.IsRunning)
            {
                // 如果Client正在运行，重置它的时间计数为当前时间，使其不会误报心跳停止。
                Client.ResetTicks();
            }
            Thread.Sleep(5000);
            MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.SchemaRestarting);
            GlobalsMfc.Schema.InitializeAndConnectComPorts();
            GlobalsMfc.Schema.InitializeIndexComPorts();
            GlobalsMfc.Schema.ModbusSlaveManualRTS = ManualRTS;
            GlobalsMfc.Schema.Start();
            MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.Started, SchemaMfc.ConfigDirName);
        }

        /// <summary>
        /// The server calls this through IsLicenseActiveFunction. It checks the key afresh on every
        /// call.
        /// </summary>
        private static bool IsLicenseActive()
        {
            return LicenseKey.IsValid();
        }

        /// <summary>
        /// Server-side config callback. Unlike ClientConfigLoaded, it returns SchemaLoaded's
        /// result, so the server sees failures.
        /// </summary>
        private static bool ConfigLoaded(Stream m)
        {
            bool result = SchemaLoaded(m);
            ThreadManager.Wait4Single();
            return result;
        }
        #endregion

        #region Schema
        /// <summary>
        /// Answers true for every input.
        /// </summary>
        private static bool FirmwareLoaded(byte[] firmware)
        {
            return true;
        }

        /// <summary>
        /// Server-side schema callback. It passes only the table data, so any previously queued
        /// NewSchemaRSS is left unchanged.
        /// </summary>
        private static bool SchemaReceived(byte[] tableData)
        {
            return SchemaHasBeenChanged(tableData, null);
        }

        private static bool SchemaHasBeenChanged(byte[] tableData, byte[] configData)
        {
            // Takes Server and then SchemaIsLoadingLock, and releases them in reverse order.
            // Monitor locks are reentrant, so the call from SchemaLoaded, which already holds
            // Server, does not block on it.
            MonitorExt.Enter(Server);
            MonitorExt.Enter(SchemaIsLoadingLock);
            try
            {
                // Accepts the bytes once the startup wait is over, or during startup only if no
                // load is marked as in progress.
                if (!IsWaitLoaderStart || !SchemaIsLoading)
                {
                    SchemaIsLoading = true;
                    LogMfc.Debug("SchmeaHasBeenChanged");
                    // When the first byte is 0 or 1 and the second is 5, 6 or 7, the stored copy
                    // starts at offset 1 with Length - 1 bytes; otherwise the array is stored
                    // whole. For example, {1, 6, ...} loses its first byte, while {1, 9, ...} and
                    // {2, 6, ...} are kept whole. An array shorter than two bytes throws here, and
                    // the locks are still released.
                    if (tableData[0] == 0 || tableData[0] == 1)
                    {
                        if (tableData[1] < 8 && tableData[1] > 4)
                        {
                            SchemaMgr.NewSchema = tableData.CopyFromByteArray(1, tableData.Length - 1);
                        }
                        else
                        {
                            SchemaMgr.NewSchema = tableData;
                        }
                    }
                    else
                    {
                        SchemaMgr.NewSchema = tableData;
                    }
                    if (configData != null)
                    {
                        SchemaMgr.NewSchemaRSS = configData;
                    }
                }
            }
            finally
            {
                Monitor.Exit(SchemaIsLoadingLock);
                Monitor.Exit(Server);
            }
            // Returns the flag after this step, so the result is true whenever a load is marked as
            // in progress, whether it was set here or earlier.
            return SchemaIsLoading;
        }

        /// <summary>
        /// Ends the startup wait: the loader loop exits and the worker's restart branch becomes
        /// active.
        /// </summary>
        public static void LoadedSchemaStarted()
        {
            IsWaitLoaderStart = false;
        }

        /// <summary>
        /// Client-side config callback. It reports true even when SchemaLoaded fails.
        /// </summary>
        private static bool ClientConfigLoaded(Stream m)
        {
            SchemaLoaded(m);
            ThreadManager.Wait4Single();
            return true;
        }

        /// <summary>
        /// Returns false without doing anything when no schema exists yet.
        /// </summary>
        private static bool SchemaLoaded(Stream m)
        {
            // 服务端与客户端发来的配置包一致
            if (GlobalsMfc.Schema == null)
            {
                return false;
            }
            // Holds Client and then Server for the whole apply and releases them in reverse order
            // in finally.
            MonitorExt.Enter2(Client, GlobalsMfc.Schema);
            MonitorExt.Enter2(Server, GlobalsMfc.Schema);
            bool isloaded = false;
            try
            {
                ConfigPack configPack = ConfigPack.Create(GlobalsMfc.Schema.Serializer, m);
                bool saveConfigPack = false;
                bool activateNtp = GlobalsMfc.Schema.ActivateNtp;
                bool restart = false;
                byte[] schema = null;
                byte[] xcell = null;
                bool reboot = false;
                bool activateModbusSlave = false;

                // Copied before loading so that a hostname change made by the pack can be detected
                // afterwards.
                string oldClientHostname = string.Copy(GlobalsMfc.Schema.ClientHostname);

                ThreadManager.Wait4Single();               
                // Applies the pack under the global lock. The ref arguments return the flags for
                // save, reboot and Modbus slave, plus the schema bytes and the config bytes.
                MonitorExt.Enter2(GlobalsMfc.LockObject, GlobalsMfc.Schema);
                try
                {
                    saveConfigPack = GlobalsMfc.Schema.LoadConfigPack(configPack, ref Trace, ref restart, ref schema, ref xcell, ref reboot, ref activateModbusSlave);
                }
                finally
                {
                    Monitor.Exit(GlobalsMfc.LockObject);
                }
                ThreadManager.Wait4Single();
                // A reboot request starts a forced reboot and skips every later step, including
                // queuing a new schema.
                if (reboot)
                {
                    Process process = Process.Start("reboot", "-f");
                }
                else
                {                    
                    // Queues the schema and config bytes for CommonWorker to load; it does not
                    // load them here.
                    if (schema != null && schema.Length != 0)
                    {
                        SchemaHasBeenChanged(schema, xcell);
                    }
                    SetTraceSchema();
                    ThreadManager.Wait4Single();
                    ThreadManager.Wait4Single();
                    if (saveConfigPack)
                    {
                        SchemaMgr.SaveConfigToFlashAsyncPForce();
                    }
                    if (activateModbusSlave)
                    {
                        GlobalsMfc.Schema.StartModbusSlave();
                    }
                    // A changed hostname restarts the client on its own thread. With the same
                    // hostname, an online schema starts the client on this thread while the locks
                    // are held, and an offline schema stops the client on a separate thread.
                    if (oldClientHostname.Equals(GlobalsMfc.Schema.ClientHostname) == false)
                    {
                        // 如果推送地址有修改，重启推送服务
                        if (Client != null)
                        {
                            new Thread(RestartClient).Start();
                        }                        
                    }
                    else if (GlobalsMfc.Schema.IsOnline)
                    {
                        Client.Start();
                    }
                    else 
                    {
                        // 如果客户端不在线, 停止客户端
                        if (Client != null)
                        {
                            new Thread(StopClient).Start();
                        }
                    }
                }                
                isloaded = true;
            }
            catch (Exception e)
            {
                // Any failure while parsing or applying is reported as LoadConfigPackError, and
                // false is returned.
                isloaded = false;
                MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.LoadConfigPackError, e);
            }
            finally {
                Monitor.Exit(Server);
                Monitor.Exit(Client);
            }
            return isloaded;
        }

        /// <summary>
        /// Copies the current Trace value to the server and, when one exists, to the client.
        /// </summary>
        private static void SetTraceSchema()
        {
            Server.Trace = Trace;
            if (Client != null)
            {
                Client.Trace = Trace;
            }
        }
        #endregion
    }
}
