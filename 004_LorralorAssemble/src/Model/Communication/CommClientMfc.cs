/*
 * Runs a background thread that regularly pushes data from a schema's function-block tree to a
 * server through an IProcessDataClient, and pulls configuration back from it. Start and Stop both
 * hold this object's monitor; they start or stop the data client and the worker thread. The worker
 * loops while the data client reports running. Each pass sends history statistics, messages,
 * remote data, a configuration request, visualization data and the network configuration, and each
 * step is gated by its own tick timestamp. Timestamps are DateTime ticks, 10,000,000 per second,
 * and InitializeTicks resets them together; tree sends recurse depth-first through
 * FunctionBlockList and yield through ThreadManager.Wait4Single between steps.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

using System.Diagnostics;

using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Options;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication
{
	/**
	 * CommClientMfc provides client/transmit functionality for xml configuration files, data property files, and serialization files.
	 */
	public class CommClientMfc
	{
		/// <summary>
		/// When false, the worker does not send statistics on its first pass. The first statistic
		/// send waits 300 seconds, and the history pack is first rebuilt at ten minutes past the
		/// next midnight.
		/// </summary>
		public bool SendStatisticAtRestart = true;

		/**
		 * The thread Object for the client/transmit thread.
		 */
		private Thread dataThread;

		/**
		 * The flag to indicate if the thread is starting..
		 */
		private bool isStarting;

		/**
		 * The flag to indicate that Stop has been called since the last Start.
		 */
		private volatile bool stopRequested;

		/**
		 * The Schema object.
		 */
		public SchemaMfc Schema;
		/// <summary>
		/// Carries every request. After each ProcessType call, the methods here read ResponseType
		/// and ResponseValue as the reply, and its IsRunning decides whether the worker loop keeps
		/// going.
		/// </summary>
		private IProcessDataClient dataClient;
		/// <summary>
		/// Receives the configuration reply as a stream; its boolean result decides whether a
		/// configuration request counts as a success.
		/// </summary>
		public ConfigLoadedFunctionDelegate ConfigLoadedFunction;

		/// <summary>
		/// Held only while the worker thread is created and started, separately from the monitor on
		/// this object.
		/// </summary>
		public object StartLock = new object();
		/**
		 * start configuration connection succeeded time. 
		 */
		public long StartConfigSucceeded;

		/**
		 *  The last configuration time.
		 */
		public long LastConfigSucceeded = DateTime.Now.Ticks;

		//
		//  For tick counter
		//
        private long lastActivityTicks;
        /// <summary>
        /// InitializeTicks sets this to now, so the first configuration request comes one
        /// ClientRequestInterval after Start rather than on the first pass.
        /// </summary>
        private long lastConfigRequestTicks;
        /// <summary>
        /// Zero after InitializeTicks, which makes the first pass both rebuild the history pack and
        /// send statistics.
        /// </summary>
        private long lastStatisticTicks;
        /// <summary>
        /// InitializeTicks never resets this. The network configuration therefore goes out on the
        /// first pass after construction, and after that only every 12 hours, across restarts.
        /// </summary>
        private long lastNetworkConfigTicks;
        /// <summary>
        /// The history pack is rebuilt once this time has passed; after each rebuild it moves to
        /// the next midnight.
        /// </summary>
        private long nextStatisticPackTicks;
        /// <summary>
        /// The gap between message sends is OnlineVisualInterval seconds while visualization
        /// sending is on, and 300 seconds otherwise.
        /// </summary>
        private long lastMessageTicks;
        /// <summary>
        /// Updated only when a normal visualization send actually runs, so the interval counts from
        /// the last real send.
        /// </summary>
        private long lastVisualTicks;
        /// <summary>
        /// Zero forces a full visualization send on the next pass. DateTime.MaxValue ticks turns
        /// off the time trigger, so only an aborted stream or the schema flag causes another full
        /// send.
        /// </summary>
        private long nextFullVisualTicks;
        /// <summary>
        /// SendFullVisualizationData uses this to allow at most one full send per 10 minutes unless
        /// forced; it is zeroed after a failed send.
        /// </summary>
        private long lastFullVisualTicks;

		/**
		 *  The configuration pack object.
		 */
		private ConfigPack configPack;
		/// <summary>
		/// Supplies the local network configuration that is sent every 12 hours.
		/// </summary>
		private INetworkManager networkManager;

		/// <summary>
		/// Shared by the configuration request, the points information send and the network
		/// configuration send, all of which run on the worker thread.
		/// </summary>
		private SerializeMfc serializer = new SerializeMfc(true);

		/// <summary>
		/// Log throttles: a counter at 5 or more logs and resets to 0, otherwise it counts up, so
		/// progress messages appear on one pass in six. Failure messages are logged every time.
		/// </summary>
		private int messageLogCounter = 5;
		private int visualLogCounter = 5;
		private int configLogCounter = 5;
		private int remoteLogCounter = 5;

		/// <summary>
		/// Initializes a new instance of the <see cref="CommClientMfc"/> class.
		/// </summary>
		/// <param name="pdc">The PDC.</param>
		public CommClientMfc(IProcessDataClient pdc, INetworkManager networkManager)
		{
			// Both configuration timestamps start at construction time.
			StartConfigSucceeded = LastConfigSucceeded;
			dataClient = pdc;
			this.networkManager = networkManager;
		}



		/**
		 * The thread object for the transmit thread.
		 */
		public Thread DataThread
		{
			get { return dataThread; }
		}

		/**
		 * True if the thread is starting.
		 */
		public bool IsStarting
		{
			get { return isStarting; }
		}

		/**
		 * True if the thread is running.
		 */
		public bool IsRunning
		{
			// The worker loop exits as soon as this turns false, so stopping the data client also
			// ends the thread.
			get { return dataClient.IsRunning; }
		}

		/**
		 * A debug switch that controls logging the progress of the client data transfer.
		 */
		public bool Trace
		{
			get { return dataClient.Trace; }
			set { dataClient.Trace = value; }
		}

		public INetworkManager NetworkManager
		{
			get { return networkManager; }
		}

		/**
		 * Ping the online server when the client is an online data client.
		 */
		public void RefreshVersion(string version)
		{
			// Only the online client type can ping; for any other client type this does nothing.
			if (dataClient is ProcessDataOnline)
				((ProcessDataOnline)dataClient).PingOnlineServer();
		}
		public void PingOnlineServer(string version)
		{
			// Sends a ServerIPRequest carrying the control system GUID and the version string,
			// holding this object's monitor; without a schema it only logs.
			if (Schema == null)
			{
				LogMfc.Debug("Schema == Null, please check");
				return;
			}
			MonitorExt.Enter2(this, Schema);
			try
			{
				Thread.Sleep(1);
				LogMfc.Debug(DateTime.Now + " <Send PingOnlineServer");
				// The request body is written only on the first call and then reused, so later
				// calls resend the GUID and version from that first call even when a different
				// version is passed.
				if (pingStream.Length == 0)
				{
					SerializeMfc serilizer = new SerializeMfc(true);
					pingStream.Write(serilizer.SerializeString(Schema.ControlSystemGuid));
					pingStream.Write(serilizer.SerializeString(version));
				}
				dataClient.ProcessType(MessageType.ServerIPRequest, pingStream.ToArray(), string.Empty);
				LogMfc.Debug(DateTime.Now + " Send PingOnlineServer/>");
			}
			catch (Exception)
			{
				// Errors are dropped silently; the finally still releases the monitor.
				return;
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

        /// <summary>
        /// Throttles Start's early-return logs, which show only while this is 10 or more. It
        /// changes only on starts that get past the guards: from 10 it resets to 0, otherwise it
        /// counts up.
        /// </summary>
        private byte startLogCounter = 10;
		/**
		 * Start the thread to monitor the data accumulation and transfer data to the server.
		 */
		public void Start()
		{
			// The rest of Start runs under this object's monitor, which the finally releases, so
			// Start and Stop cannot interleave.
			MonitorExt.Enter2(this, Schema);
			try
			{
				if (Schema == null)
				{
					LogMfc.Debug("Schema == Null, please check");
					return;
				}
				// Each of these guards prevents a second worker: an already running client, a
				// start in progress, or a thread still alive from an earlier run makes Start
				// return.
				if (IsRunning)
				{
					if (startLogCounter >= 10)
					LogMfc.Debug("DataThread IsRunning, return");
					return;
				}
				if (isStarting)
				{
					if (startLogCounter >= 10)
						LogMfc.Debug("this IsStarting");
					return;
				}

				if (dataThread != null && dataThread.IsAlive)
				{
					if (startLogCounter >= 10)
					LogMfc.Debug("DataThread AliveAlready");
					return;
				}

				if (startLogCounter >= 10)
					startLogCounter = 0;
				else
					startLogCounter++;

                // stopRequested is cleared so that the worker's error handler may restart the
                // client during this run.
                isStarting = true;
                stopRequested = false;
                Schema.SendMessage2Online = true;

                // The client must be running before the thread starts, because the worker loop
                // ends as soon as IsRunning is false.
                dataClient.Start();

				// now create the object.
				configPack = new ConfigPack(Schema.FunctionBlock.Guid, Schema.ControlSystemGuid);

				// intialize all of the tick counter.
				InitializeTicks();

				// Zero makes the first pass of the worker send a full visualization pack.
				nextFullVisualTicks = 0L;

				MonitorExt.Enter2(StartLock, Schema);
				try
				{
				// create the thread and start it.
					dataThread = new System.Threading.Thread(new System.Threading.ThreadStart(RunDataThread));
				dataThread.Name = "CommClientMfc";
				dataThread.Priority = System.Threading.ThreadPriority.BelowNormal;
				dataThread.Start();

				// create the log entry for the successful start
				MsgMfc.SendMessage(Schema, Lorralor.Assemble.Model.Common.SystemMessageId.Started, "CommClientMfc started");
				}
				finally
				{
					Monitor.Exit(StartLock);
				}
			}
			catch (Exception ex)
			{
				// A start failure is reported as a message; the finally still clears isStarting
				// and releases the monitor.
				MsgMfc.SendExceptionMessage(Schema, "failed starting CommClientMfc", ex);
			}
			finally
			{
				// finished with the start lock
				isStarting = false;
				// The finally also runs on the early returns above, so the online LED is set on
				// whenever Start gets into the try.
				LEDReder.SetState(LEDBERT.IsOnline, true);
				Monitor.Exit(this);
			}
		}

		/**
		 * Stop the thread to transfer data to the server.
		 */
		public void Stop()
		{
			// With no schema, or a client that is not running, Stop returns without taking the
			// monitor.
			if (Schema == null)
			{
				LogMfc.Debug("Schema == Null, please check");
				return;
			}

			if (!IsRunning)
			{
				LogMfc.Debug("Thread is not running");
				return;
			}

			MonitorExt.Enter2(this, Schema);
			try
			{
                Schema.SendHistory2Online = false;
                Schema.SendMessage2Online = false;
                Schema.SendVisual2Online = false;

                // stopRequested is set before dataClient.Stop, so an error that the stop causes in
                // the worker is not followed by a client restart.
                stopRequested = true;
                dataClient.Stop();

				// destroy the client config object
				configPack = null;

                MsgMfc.SendTraceMessage(Schema, "CommClientMfc has been requested to stop");

				// Polls once a second for up to 10 seconds while still holding this object's
				// monitor, then aborts a thread that is still alive and waits one more second.
				int count = 0;
				//wait for the server thread to stop (maximum 10 seconds)
				while (count < 10 && dataThread != null && dataThread.IsAlive)
				{
					LogMfc.Debug("waiting for CommClientMfc to stop");
					System.Threading.Thread.Sleep(1000);
					count++;
				}
				if (count >= 10 && dataThread != null && dataThread.IsAlive)
				{
					dataThread.Abort();
					LogMfc.Debug("forced CommClientMfc to abort");
					System.Threading.Thread.Sleep(1000);
				}
			}
			catch (Exception ex)
			{
				MsgMfc.SendExceptionMessage(Schema, "failed starting CommClientMfc", ex);
			}
			finally
			{
				LEDReder.SetState(LEDBERT.IsOnline, false);
				// finished with the stop lock
				Monitor.Exit(this);
			}
		}

		/**
		 * Transmit thread run handler.
		 */
		private void RunDataThread()
		{
            // Each pass runs the send steps in a fixed order and rechecks IsRunning between them,
            // so a stop takes effect at the next step boundary.
            long time100Nanosec;
            if (!SendStatisticAtRestart)
            { 
                nextStatisticPackTicks = (DateTime.Today.AddDays(1).AddMinutes(10)).Ticks;
                lastStatisticTicks = DateTime.Now.Ticks ;
            }
            // Stays true until the server accepts the points information, so that send is tried
            // again after each later accepted configuration.
            bool firstDataGot = true;
            while (IsRunning)
            {
                try
                {
                    lastActivityTicks = DateTime.Now.Ticks;
                    LogMfc.Debug("start statistic sending thread, online history sending is:" + Schema.SendHistory2Online.ToString() + @", ticks is:" + 300.ToString());

                    // for online history data sending----statistic data is sent at most every 300 seconds
                    if (Schema.SendHistory2Online)
                    {
                        //start resending of history online data
                        time100Nanosec = lastStatisticTicks + 3000000000;
                        // 3,000,000,000 ticks is 300 seconds, so statistics go out at most once
                        // every five minutes.
                        if (time100Nanosec < DateTime.Now.Ticks)
                        {
                            // result becomes the fullInitialPack flag. It is true only on a pass
                            // that rebuilt the history pack, which happens when lastStatisticTicks
                            // is zero or the time has passed nextStatisticPackTicks. Example:
                            // after a start at 14:00, the pack is built and sent at once; the
                            // sends from 14:05 onward are not full until the first one after
                            // midnight.
                            bool result = false;
                            // get raw statistic static files
                            if (!(lastStatisticTicks != 0 && DateTime.Now.Ticks <= nextStatisticPackTicks))
                            {
                                ThreadManager.Wait4Single();
                                nextStatisticPackTicks = DateTime.Today.AddDays(1).Ticks;

                                LogMfc.Debug(DateTime.Now.ToString() + @">get rmt files");
                            
                                Schema.PackHistoryDataOnline();
                                LogMfc.Debug(DateTime.Now.ToString() + @"<get rmt files");
                                result = true;
                            
                                ThreadManager.Wait4Single();
                            }
                            // start resending remote history 
                            lastStatisticTicks = DateTime.Now.Ticks;
                        
                            // send the statistic data
                            ThreadManager.Wait4Single();
                            LogMfc.Debug(DateTime.Now.ToString() + @">send out data");
                            SendStatisticDataOnline(result);

                            LogMfc.Debug(DateTime.Now.ToString() + @"<send out data");
                            lastActivityTicks = DateTime.Now.Ticks;

                        }
                    }
                    if (!IsRunning) break;
                
                    // ConstMfc.OnlineVisualInterval is in seconds; times 10,000,000 gives ticks.
                    // The fallback 3,000,000,000 ticks is 300 seconds.
                    long skipTime = 0;
                    // for client message data sending
                    if (Schema.SendVisual2Online)
                        skipTime = ConstMfc.OnlineVisualInterval * 10000000L;
                    else
                        skipTime = 3000000000L;

                    if (lastMessageTicks + skipTime < DateTime.Now.Ticks)
                    {
                        ThreadManager.Wait4Single();
                        lastMessageTicks = DateTime.Now.Ticks;

                        // Send the inbound messages, this has priority
                        if (messageLogCounter >= 5)
                            LogMfc.Debug(DateTime.Now.ToString() + @">send message data");
                        // Single messages go before multi messages, and a failure of one does not
                        // skip the other.
                        if (SendMessageData())
                        {
                            if (messageLogCounter >= 5)
                                LogMfc.Debug(DateTime.Now.ToString() + @"<send message data-sent");
                        }
                        else
                        {
                            LogMfc.Debug(DateTime.Now.ToString() + @"<send message data-fail");
                        }
                        lastActivityTicks = DateTime.Now.Ticks;

                        // Send the inbound messages, this has priority
                        if (messageLogCounter >= 5)
                            LogMfc.Debug(DateTime.Now.ToString() + @">send multi message data");
                        if (SendMultiMessageData())
                        {
                            if (messageLogCounter >= 5)
                                LogMfc.Debug(DateTime.Now.ToString() + @"<send multi message data-sent");
                        }
                        else
                        {
                            LogMfc.Debug(DateTime.Now.ToString() + @"<send multi message data-fail");
                        }
                        lastActivityTicks = DateTime.Now.Ticks;

                        if (messageLogCounter >= 5)
                            messageLogCounter = 0;
                        else
                            messageLogCounter++;

                        ThreadManager.Wait4Single();
                    }
                    if (!IsRunning) break;
                    // for client Remote configuration sending
                    if (Schema.SendHistory2Online || Schema.HasRemoteData)
                    {
                        // Remote data has no interval of its own: it is sent on every pass, about
                        // once a second, while history sending or remote data is active.
                        ThreadManager.Wait4Single();
                        if (remoteLogCounter >= 5)
                            LogMfc.Debug(DateTime.Now.ToString() + @">send remote data");
                        SendRemoteData();
                        if (remoteLogCounter >= 5)
                            LogMfc.Debug(DateTime.Now.ToString() + @"<send remote data");
                        lastActivityTicks = DateTime.Now.Ticks;

                        if (remoteLogCounter >= 5)
                            remoteLogCounter = 0;
                        else
                            remoteLogCounter++;
                    }
                    if (!IsRunning) break;

                    // ClientRequestInterval is in seconds, converted to ticks by the factor
                    // 10,000,000.
                    if (lastConfigRequestTicks + ConstMfc.ClientRequestInterval * 10000000L < DateTime.Now.Ticks)
                    {
                        lastConfigRequestTicks = DateTime.Now.Ticks;

                        // Stop sets configPack to null; here it is rebuilt only while the client
                        // is still running.
                        if (configPack == null && IsRunning)
                        {
                            configPack = new ConfigPack(Schema.FunctionBlock.Guid, Schema.ControlSystemGuid);
                        }
                        if (configPack != null)
                        {
                            if (configLogCounter >= 5)
                                LogMfc.Debug(DateTime.Now.ToString() + @">request config");

                            byte[] configBytes;
                            // The current ConfigPack is serialized and sent. The reply counts as a
                            // success only if it is ConfigurationData and ConfigLoadedFunction
                            // accepts it.
                            using (MemoryTributary configStream = new MemoryTributary())
                            {
                                configPack.Serialize(serializer, configStream);
                                configBytes = configStream.ToArray();
                            }
                            dataClient.ProcessType(MessageType.ConfigurationDataRequest, configBytes, string.Empty);

                            if ((dataClient.ResponseType == MessageType.ConfigurationData) && ProcessConfigurationData())
                            {
                            lastActivityTicks = DateTime.Now.Ticks;
                            LastConfigSucceeded = DateTime.Now.Ticks;
                            if (configLogCounter >= 5)
                                LogMfc.Debug(DateTime.Now.ToString() + @"<request config success");
                            // After the first accepted configuration, the points information is
                            // sent. If the server does not answer DataReceivedOk, it is tried
                            // again after the next accepted configuration.
                            if (firstDataGot)
                            {
                                LogMfc.Debug(DateTime.Now.ToString() + @">BacNet create");
                                if (CreateBacNetDataPointsInformation())
                                {
                                    LogMfc.Debug(DateTime.Now.ToString() + @"<BacNet create success");
                                    firstDataGot = false;
                                }
                                else
                                {
                                    LogMfc.Debug(DateTime.Now.ToString() + @"<BacNet create fail, wait and try later");
                                }
                            }
                            LEDReder.SetState(LEDBERT.IsOnline, true);
                        }
                        else
                        {
                                LogMfc.Debug(DateTime.Now.ToString() + @"<request config fail");
                            // A failed request leaves the online LED blinking until a later
                            // success sets it on again.
                            LEDReder.StartBlink(LEDBERT.IsOnline);
                            }
                        
                            if (configPack != null)
                                configPack.Clear();

                            // every time doing something, sleep
                            if (configLogCounter >= 5)
                                configLogCounter = 0;
                            else
                                configLogCounter++;
                            // We need to sleep here to purge the cache before the next cache 
                            // starts overwriting it.
                            System.Threading.Thread.Sleep(1);
                        }
                        lastActivityTicks = DateTime.Now.Ticks;
                    }
                    if (!IsRunning) break;
                    // A full visualization send is triggered by the zero in nextFullVisualTicks
                    // after a start, by the client reporting an aborted stream, or by the schema
                    // flag; on such a pass the normal interval send is skipped.
                    if (DateTime.Now.Ticks > nextFullVisualTicks || dataClient.Aborted || Schema.SendFullVisualizationPack)
                    {
                        //if online stream is aborted and resumed, send full visualization package
                        dataClient.Aborted = false;
                        // Clearing Aborted and setting the maximum tick value uses up the trigger,
                        // even when SendFullVisualizationData skips the send because of its
                        // 10-minute limit.
                        nextFullVisualTicks = DateTime.MaxValue.Ticks;
                        SendFullVisualizationData();
                        Schema.SendFullVisualizationPack = false;
                        lastActivityTicks = DateTime.Now.Ticks;
                    }
                    else if (lastVisualTicks + ConstMfc.OnlineVisualInterval * 10000000L < DateTime.Now.Ticks)
                    {
                        //do normal visualiztion sending
                        if (Schema.SendVisual2Online || Schema.HasImportantLiveData)
                        {
                            lastVisualTicks = DateTime.Now.Ticks;

                            if (visualLogCounter >= 5)
                                LogMfc.Debug(DateTime.Now.ToString() + @">online request");
                            if (SendOnlineVisualizationData())
                            {
                                if (visualLogCounter >= 5)
                                    LogMfc.Debug(DateTime.Now.ToString() + @"<online request success");
                            }
                            else
                            {
                                LogMfc.Debug(DateTime.Now.ToString() + @"<online request fail");
                            }

                            lastActivityTicks = DateTime.Now.Ticks;
                            if (visualLogCounter >= 5)
                                visualLogCounter = 0;
                            else
                                visualLogCounter++;
                            ThreadManager.Wait4Single();
                        }
                    }
                    if (!IsRunning) break;
                    // send the network configuration every 12 hours
                    if (lastNetworkConfigTicks + 12L * 60L * 60L * 10000000L < DateTime.Now.Ticks)
                    {
                        // The timestamp is taken before sending, so a failed send also waits the
                        // full 12 hours (432,000,000,000 ticks) before the next try.
                        lastNetworkConfigTicks = DateTime.Now.Ticks;

                        ThreadManager.Wait4Single();

                        LogMfc.Debug(DateTime.Now.ToString() + @">backup xml");
                        if (SendBACnetNetworkConfiguration())
                        {
                            LogMfc.Debug(DateTime.Now.ToString() + @"<backup xml success!");
                        }
                        else
                        {
                            LogMfc.Debug(DateTime.Now.ToString() + @"<backup xml failed!");
                        }

                        lastActivityTicks = DateTime.Now.Ticks;
                    }
                    if (!IsRunning) break;
                    
                    // A one-second pause between passes sets the pace of the remote data sends and
                    // the resolution of every interval above.
                    Thread.Sleep(1000);
                }
                catch (ThreadAbortException)
                {
                    // A ThreadAbortException is raised again automatically at the end of this
                    // catch unless the abort is reset, so after Abort neither the loop nor the
                    // cleanup below runs.
                    LogMfc.Debug("thread Abored");
                }
                catch (Exception e)
                {
                    // Any other error restarts the data client and the loop continues.
                    // stopRequested is checked both before and after the restart, so a Stop that
                    // arrives during the restart still leaves the client stopped.
                    LogMfc.Debug(@"SendToClient failed" + e.Message);
                    dataClient.Stop();
                    if (!stopRequested)
                    {
                        dataClient.Start();
                        if (stopRequested)
                            dataClient.Stop();
                    }
                }
            }
            // Cleanup after a normal exit: the client is stopped and every tick is reset,
            // including nextFullVisualTicks back to zero.
            dataClient.Stop();
            ResetTicks();
            if (Trace)
                MsgMfc.SendTraceMessage(Schema, "SendToClient End");
        }

		/**
		 * Send the data points information to the server.
		 */
		private bool CreateBacNetDataPointsInformation()
		{
			byte[] serializedXmlConfig;
			PointsInformation pointsInformation = new PointsInformation(true);

            // Schemas below version 21 receive points information marked as version 1.
            if (Schema != null && Schema.VersionNumber < 21)
                pointsInformation.SetVersion(1);
            #region 占坐间
            using(MemoryStream stream = new MemoryStream())
			{
			    serializedXmlConfig = serializer.Serialize(pointsInformation);
			}
			#endregion

            // Success means the server replied DataReceivedOk; any other reply returns false, and
            // the worker retries after a later configuration.
            dataClient.ProcessType(MessageType.PointsData, serializedXmlConfig, string.Empty);

            // if we accepted that, return true
			if (dataClient.ResponseType == MessageType.DataReceivedOk) return true;			
			return false;
		}


		/// <summary>
		/// Processes the configuration data.
		/// </summary>
		public virtual bool ProcessConfigurationData()
		{
			// Returns true only when the reply body is longer than one byte, a
			// ConfigLoadedFunction is set and that function returns true. Exceptions are reported
			// and give false.
			ThreadManager.Wait4Single();
            try
            {
                if ((dataClient.ResponseValue.Length > 1) && ConfigLoadedFunction != null)
                {
                    // 修改内存不够问题
                    if (dataClient.ResponseValue.Length > 65000)
                    {
                        // Replies over 65,000 bytes are wrapped in a MemoryTributary instead of a
                        // MemoryStream. Either stream is disposed when the delegate returns, so
                        // the delegate must finish reading before then.
                        using (MemoryTributary largeStream = new MemoryTributary(dataClient.ResponseValue))
                            return ConfigLoadedFunction(largeStream);
                    }
                // load it into a memory stream
                    using ( MemoryStream responseStream = new MemoryStream(dataClient.ResponseValue) )
                    return ConfigLoadedFunction(responseStream);
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(Schema, "~handleServingThreadConn", ex);
            }
			return false;
		}

		/**
		 * Send all of the remote data files to the server.
		 */
		private void SendRemoteData()
		{
			// Starts the recursion at the schema's root function block.
			SendRemoteData(Schema.FunctionBlock);
		}

		/**
		 * Send given Function Block remote data files to the server.
		 *
		 * @param fb The function block object.
		 */
		private void SendRemoteData(FunctionBlockMfc fb)
		{
			ThreadManager.Wait4Single();

			SerializeMfc ser= new SerializeMfc(true);
			// A block's children are visited only when its own remote pack was accepted. One
			// refusal skips the whole subtree below that block, but its siblings are still tried.
			if (fb.Packs.RemoteDataPack.SendToDataClient(MessageType.RemoteData, ser, dataClient, string.Empty, null))
			{
				int count = fb.FunctionBlockList.Count;
				//send remote data for each of the children
				for (int i = 0; i < count; i++)
				{
					FunctionBlockMfc child = (FunctionBlockMfc)(fb.FunctionBlockList.Values[i]);
					SendRemoteData(child);
					ThreadManager.Wait4Single();
				}
			}
		}

		/**
		 * Update the network configuration of the server machine for BACnet.
		 */
		private bool SendBACnetNetworkConfiguration()
		{
			try
			{
				byte[] serializedConfig;

				//get the object data
				NetworkConfiguration conf = new NetworkConfiguration();
	            conf = NetworkManager.ReadConfig();
	            
	            using(MemoryStream stream = new MemoryStream())
	            {
	                serializedConfig = serializer.Serialize(conf);
	            }

	            // Success requires a DataReceivedOk reply; any exception is logged and gives
	            // false.
	            dataClient.ProcessType(MessageType.NetworkConfig, serializedConfig, string.Empty);

	            // if we accepted that, return true
	            if (dataClient.ResponseType == MessageType.DataReceivedOk) return true;
	            return false;
			}
			catch (Exception ex)
			{
				LogMfc.Debug("SendBACnetNetworkConfiguration failed: " + ex.Message);
				return false;
			}
		}

		/**
		 * The buffer holding the ping request.
		 */
		private MemoryStream pingStream = new MemoryStream();

		/**
		 * Send all of the statistic data files to the server.
		 */
		private void SendStatisticDataOnline(bool fullInitialPack)
		{
			// fullInitialPack is true only on the pass that rebuilt the history pack.
			SendStatisticDataOnline(fullInitialPack, Schema.FunctionBlock);
		}

		/**
		 * Send statistic data files of a given function block to the server.
		 * @param fb The function block for sending.
		 */
        private void SendStatisticDataOnline(bool fullInitialPack, FunctionBlockMfc fb)
		{
			ThreadManager.Wait4Single();

            SerializeMfc serializer = new SerializeMfc(true);

			// FullInitialPack is set only around this block's own send and cleared right after it;
			// the children get the same flag through the recursion.
			fb.Packs.OnlineHistoryPack.FullInitialPack = fullInitialPack;
			if (fb.Schema.Trace)
            LogMfc.Debug("Sending Online Statistic data for " + fb.Name);
            bool succeed = fb.Packs.OnlineHistoryPack.SendToDataClient(MessageType.StatisticData, serializer, dataClient, string.Empty, null);
            fb.Packs.OnlineHistoryPack.FullInitialPack = false;

            // As with remote data, a refused send skips this block's children.
            if (succeed)
            {
                int count = fb.FunctionBlockList.Count;

                //send remote data for each of the children
                for (int i = 0; i < count; i++)
                {
                    FunctionBlockMfc child = (FunctionBlockMfc)(fb.FunctionBlockList.Values[i]);
                    SendStatisticDataOnline(fullInitialPack, child);
                    ThreadManager.Wait4Single();
                }
            }
		}

        private void SendFullVisualizationData()
        {
            // Sends only when the last full send is more than 10 minutes old or the schema flag
            // asks for it. A failed send zeroes lastFullVisualTicks, so the next trigger is not
            // held back by the limit.
            long ticks = lastFullVisualTicks;
            if (ticks < DateTime.Now.AddMinutes(-10).Ticks || Schema.SendFullVisualizationPack)
            {
                lastFullVisualTicks = DateTime.Now.Ticks;
                LogMfc.Debug(DateTime.Now.ToString() + " >full visual send\r\n");

                SerializeMfc serializer = new SerializeMfc(true);
                if (Schema.SendVisualizationDataOnline(dataClient, Trace, serializer, string.Empty))
                    LogMfc.Debug(DateTime.Now.ToString() + " <full visual send\r\n");
                else
                {
                    lastFullVisualTicks = 0;
                    LogMfc.Debug(DateTime.Now.ToString() + " <full visual send failed, try remain visual send\r\n");
                }
			}
		}

		/**
		 * Update the Send the normal visualization data to the server.
		 */
		public bool SendOnlineVisualizationData()
		{

            // Sends the schema-level pack, then the whole function-block tree; the result is false
            // if any of those sends failed.
            SerializeMfc serializer = new SerializeMfc(true);
            bool result = Schema.Packs.OnlineVisualizationPack.SendToDataClient(MessageType.VisualizationData, serializer, dataClient, string.Empty, null);

			if (!SendOnlineVisualizationData(Schema.FunctionBlock))
				result = false;

			return result;
		}

		private bool SendOnlineVisualizationData(FunctionBlockMfc fb)
		{
			// GetVisualOnline runs on each block before its pack is sent. Unlike the remote and
			// statistic sends, children are visited even when the parent's send failed.
			fb.GetVisualOnline();

            SerializeMfc serializer = new SerializeMfc(true);
            bool result = fb.Packs.OnlineVisualizationPack.SendToDataClient(MessageType.VisualizationData, serializer, dataClient, string.Empty, null);

			ThreadManager.Wait4Single();

			int count = fb.FunctionBlockList.Count;
			for (int i = 0; i < count; i++)
			{
				FunctionBlockMfc child = (FunctionBlockMfc)(fb.FunctionBlockList.Values[i]);
				if (!SendOnlineVisualizationData(child))
					result = false;
			}

			return result;
		}

        /**
		 * Update the Send the normal message data to the server.
		 */
        public bool SendMessageData()
        {

            // The schema-level pack goes first, then the tree; the tree is walked even if the
            // schema pack was refused.
            MessagePack messages = Schema.Packs.OnlineMessagePack;
            bool result = SendMessageData(messages);

            if (!SendMessageData(Schema.FunctionBlock))
                result = false;

            return result;
        }


        /**
		 * Update the Send the normal message data to the server.
		 */
        public bool SendMultiMessageData()
        {

            MultiMessagePack messages = Schema.Packs.OnlineMultiMessagePack;
            bool result = SendMessageData(messages);

            if (!SendMultiMessageData(Schema.FunctionBlock))
                result = false;

            return result;
        }
        /// <summary>
        /// Depth-first walk: the result is false if any block's pack was refused, but every block
        /// is still tried.
        /// </summary>
        private bool SendMessageData(FunctionBlockMfc fb)
        {
            bool result = SendMessageData(fb.Packs.OnlineMessagePack);

            ThreadManager.Wait4Single();

            int count = fb.FunctionBlockList.Count;
            for (int i = 0; i < count; i++)
            {
                FunctionBlockMfc child = (FunctionBlockMfc)(fb.FunctionBlockList.Values[i]);
                if (!SendMessageData(child))
                    result = false;

                ThreadManager.Wait4Single();
            }

            return result;
        }

        private bool SendMultiMessageData(FunctionBlockMfc fb)
        {
            bool result = SendMessageData(fb.Packs.OnlineMultiMessagePack);

            ThreadManager.Wait4Single();

            int count = fb.FunctionBlockList.Count;
            for (int i = 0; i < count; i++)
            {
                FunctionBlockMfc child = (FunctionBlockMfc)(fb.FunctionBlockList.Values[i]);
                if (!SendMultiMessageData(child))
                    result = false;

                ThreadManager.Wait4Single();
            }

            return result;
        }

        /// <summary>
        /// A two-phase send: SerializeBegin produces the bytes, then SerializeCommit runs when the
        /// server answers DataReceivedOk and SerializeRollback runs for any other reply. An empty
        /// pack sends nothing and counts as success.
        /// </summary>
        private bool SendMessageData(MessagePack chunk)
        {
            if (chunk.Count > 0)
            {
                SerializeMfc serializer = new SerializeMfc(true);
                byte[] serialized = chunk.SerializeBegin(serializer);

                dataClient.ProcessType(MessageType.MessageData, serialized, string.Empty);
                if (dataClient.ResponseType == MessageType.DataReceivedOk)
                {
                    chunk.SerializeCommit();
                    return true;
                }
                chunk.SerializeRollback();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same commit and rollback handling as the MessagePack overload, sent as MultiMessageData.
        /// </summary>
        private bool SendMessageData(MultiMessagePack chunk)
        {
            if (chunk.Count > 0)
            {
                SerializeMfc serializer = new SerializeMfc(true);
                byte[] serialized = chunk.SerializeBegin(serializer);

                dataClient.ProcessType(MessageType.MultiMessageData, serialized, string.Empty);
                if (dataClient.ResponseType == MessageType.DataReceivedOk)
                {
                    chunk.SerializeCommit();
                    return true;
                }
                chunk.SerializeRollback();
                return false;
            }
            return true;
        }
		/**
		 * Reset the ticks back to zero for all of the functions.
		 */
		public void ResetTicks()
		{
            // Unlike InitializeTicks alone, this also zeroes nextFullVisualTicks, which forces a
            // full visualization send on the next run.
            InitializeTicks();
            nextFullVisualTicks = 0;    //flag for full visulaization sending
		}

		/**
		 * Reset all of the tick counters.  Note, you cannot reset a single
		 * tick counter because the tick counters are out of sequence, and synchronization
		 * issues will result.
		 */
		private void InitializeTicks()
		{
			// The message, visual and statistic stamps go to zero so those steps run on the first
			// pass. The config request stamp goes to now, which delays the first request by one
			// interval, and both config success times become now. lastNetworkConfigTicks is left
			// unchanged.
			lastStatisticTicks = 0L;
			lastMessageTicks = 0L;
			lastVisualTicks = 0L;
			lastFullVisualTicks = 0L;
			lastActivityTicks = 0L;
			lastConfigRequestTicks = DateTime.Now.Ticks;
			nextStatisticPackTicks = DateTime.Today.AddDays(1).Ticks;
			LastConfigSucceeded = DateTime.Now.Ticks;
			StartConfigSucceeded = LastConfigSucceeded;
		}
	}

}
