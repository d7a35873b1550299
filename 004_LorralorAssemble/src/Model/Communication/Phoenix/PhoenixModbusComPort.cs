/*
 * Keeps a Modbus TCP link to a controller, mirrors two ranges of its registers locally, and uses
 * those mirrors to pass Modbus requests through to modules behind it. A background thread started
 * by Start polls holding registers from 8000 into ModbusInput and from 9000 into ModbusOutput. The
 * register counts come from the IndexManager that CreateIndexes fills. Module set-up through Init2
 * writes command blocks at 6000 plus ten per block and reads the reply 200 registers higher.
 * Direct port reads and writes build a Modbus frame, cut it into 17-byte chunks with a toggling
 * first byte, write each chunk to the module's output registers and wait for the echo to appear in
 * the input mirror. Other ports are read from the input mirror alone, and all values pass through
 * the scaling and range rules at the end of the file.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Compatibility;

using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Torvonix;
using Lorralor.Assemble.Model.Communication.Interfaces;
using System.Text;
using System.Linq;
using Lorralor.Assemble.Model.PHOENIX;
using Lorralor.Core.Logging;

namespace Lorralor.Assemble.Model.Communication.Phoenix
{
  using Log = Lorralor.Core.Logging.Log; // Lorralor.Assemble.Model.Log is a namespace
  public class PhoenixModbusComPort : ModbusComPort
  {
    /// <summary>
    /// Loop flag for RefreshThreadMethod. Stop clears it and the thread leaves its loop at the next
    /// check. The thread also clears it itself once the connection object is gone.
    /// </summary>
    bool _RefreshThreadRunning;
    Thread _RefreshThread;
    TraceLockObject __lockAvailableModules = new TraceLockObject("PhoenixModbus.LockAvailableModules");
    /// <summary>
    /// Modules that Init2 recognized. ReConnect runs Init2 on each of them again after a new
    /// connection, so their set-up is repeated. The Contains check keeps each module in the list
    /// only once.
    /// </summary>
    List<AnyModulMfc> _AvailableModuls = new List<AnyModulMfc>();



    /// <summary>
    /// Supplies MaxOutputIndex and MaxInputIndex, which decide how many registers each refresh
    /// cycle reads. CreateIndexes must fill it before polling returns any data.
    /// </summary>
    IndexManager Index = new IndexManager();



        /// <summary>
        /// Local copy of the input registers, looked up by register address and filled by
        /// ReadModbusInput on the refresh thread. TryGetControllerQuery reads tunnel replies from
        /// it, and GetPortValue decodes port values from it.
        /// </summary>
        internal DoubleNEventList ModbusInput = new DoubleNEventList(10000);
    /// <summary>
    /// Local copy of the output registers, filled by ReadModbusOutput. CheckSend compares what it
    /// wrote against this copy to learn that the write has taken effect.
    /// </summary>
    internal DoubleNEventList ModbusOutput = new DoubleNEventList(10000);

    /// <summary>
    /// Pause in milliseconds after each refresh cycle. Start sets it from the Custom1 setting, with
    /// a floor of 10.
    /// </summary>
    int _RefreshInterval = 10;
    /// <summary>
    /// Each entry is one toggle byte per module address: the first byte of the last receive-side
    /// query (0x30 or 0x70). DeserializerBuffer holds the same for send chunks (0x10 or 0x50). Both
    /// arrays are indexed by module address, so they must be longer than the highest address in
    /// use; Init2 grows them in its first module branch.
    /// </summary>
    byte[] SerializerBuffer = new byte[10];
    byte[] DeserializerBuffer = new byte[10];



    public PhoenixModbusComPort()
    {

      // Every instance starts with the TCP connection type.
      ConnectionType = ConnectionTypes.TCP;
    }


    /// <summary>
    /// Exposes the same IndexManager that the refresh thread reads its register counts from.
    /// </summary>
    public IndexManager IndexManagerPhoenix
    {
            get { return Index; }
    }


    protected override void Start()
    {
      // Custom1 holds the refresh pause. int.MinValue as the default marks a missing setting,
      // which falls to 10 below. Example: a setting of 5, or none at all, gives 10 ms, while 50
      // gives 50 ms.
      int interval = ConnectInfo.GetIntSetting(Assemble.Model.Communication.Interfaces.InterfaceSettingIndex.Custom1, int.MinValue);
      if (interval > 10)
        _RefreshInterval = interval;
      else
        _RefreshInterval = 10;


      // A new thread starts only when none is running. A call while the old thread is alive and
      // the flag is set does nothing except update the interval above.
      if (!_RefreshThreadRunning || _RefreshThread == null || !_RefreshThread.IsAlive)
      {
        // Waits for any earlier thread to end, and aborts it if it outlasts the wait, so the
        // earlier thread is gone before the new one starts.
        InternalStopReader("Start");
        _RefreshThreadRunning = true;
        LogMfc.Debug("Start()...");
        // This local hides the field, and the field is assigned only after Start. That is why
        // InternalStopReader above still saw the old thread.
        Thread _RefreshThread = new Thread(RefreshThreadMethod);
        _RefreshThread.Name = "_RefreshThread";

        _RefreshThread.Start();
                this._RefreshThread = _RefreshThread;
      }
    }


    /// <summary>
    /// Polls IsAlive in 100 ms steps, then aborts a thread that is still alive and clears the
    /// field. It does not clear the loop flag itself; Stop does that before calling it so the
    /// thread can leave on its own. Exceptions from Abort are ignored.
    /// </summary>
    private void InternalStopReader(string reason)
    {
      if (_RefreshThread != null && _RefreshThread.IsAlive)
      {
        LogMfc.Debug("stop refresh thread: " + reason + "...");
        for (int i = 0; (_RefreshThread != null && i < 100 && _RefreshThread.IsAlive); ++i)//max 10 Sek Warten
        {
          Thread.Sleep(100);
        }
      }
      if (_RefreshThread != null)
      {
        try
        {
          if (_RefreshThread.IsAlive)
          {
            LogMfc.Debug("stop refresh thread: " + reason + " Aborting Thread");
            _RefreshThread.Abort();
          }
        }
        catch (Exception) { }
        _RefreshThread = null;
      }
    }


    protected override void Stop()
    {
      LogMfc.Debug("stopping refresh thread: " + _RefreshThreadRunning.ToString());
      // Acts only when the flag is set. Clearing the flag first lets the refresh loop finish its
      // current cycle and exit within the wait in InternalStopReader.
      if (_RefreshThreadRunning)
      {
        _RefreshThreadRunning = false;
        InternalStopReader("Stop");
      }


    }


    /// <summary>
    /// Poll loop of the background thread. Each cycle reads the output range from 9000 and the
    /// input range from 8000 in blocks, then sleeps for the refresh interval. Timeouts are counted
    /// across cycles, and a cycle without an exception resets the count. Other exceptions drop the
    /// connection object, which ends the loop on the next pass.
    /// </summary>
    private void RefreshThreadMethod()
    {
      try
      {
        // Written once before polling starts. A failure is only logged, and polling goes on.
        _modbus.WriteRegister(1, 2006, 2, false);//Pflichtfeld beim Phoenix Controller
        LogMfc.Debug("initialized Watchtime for Controller");
      }
      catch (Exception)
      {
        LogMfc.Debug("error during initialize Watchtime for Controller");
      }

      LogMfc.Debug("refresh thread is running, Button count: " + _RefreshInterval.ToString() + " at interval: 1000 ms");
      ushort startAddress;
      ushort readCount;
      ushort max;

      int errorCount = 0;
      while (_RefreshThreadRunning)
      {
        try
        {
          if (_modbus == null)
          {
            _RefreshThreadRunning = false;
            LogMfc.Debug("stopped refresh thread!");
          }
          else
          {
            // Reads in blocks of at most 120 registers. Example: a MaxOutputIndex of 250 reads 120
            // registers from 9000, 120 from 9120 and 10 from 9240.
            max = (ushort)IndexManagerPhoenix.MaxOutputIndex;
            readCount = max;
            startAddress = 9000;
            while (max > 1)
            {
              if (max > 120)
                readCount = 120;
              else
                readCount = max;
              // A closed connection skips the read but still advances the address, so the cycle
              // finishes without data instead of throwing.
              if (_modbus != null && _modbus.IsOpen())
                ReadModbusOutput(startAddress, readCount);
              startAddress += readCount;
              max -= readCount;
            }

            max = (ushort)IndexManagerPhoenix.MaxInputIndex;
            readCount = max;
            startAddress = 8000;
            while (max > 1)
            {
              if (max > 120)
                readCount = 120;
              else
                readCount = max;
              if (_modbus != null && _modbus.IsOpen())
                ReadModbusInput(startAddress, readCount);
              startAddress += readCount;
              max -= readCount;
            }
            // Reached only when both ranges were processed without an exception, so the count
            // measures consecutive failed cycles.
            errorCount = 0;
          }
        }
        catch (TimeoutException)
        {
          // After three consecutive timeouts a message is logged. After more than ten, the input
          // mirror is set to NoComunication, and every further timeout repeats this.
          ++errorCount;
          if (errorCount > 10)
          {
            LogMfc.Debug("Communication error count " + errorCount + " is too hight. -> set null of all Values");
            SetIOValueToNull(NullReasons.NoComunication);
          }
          else if (errorCount > 2)
          {
            LogMfc.Debug("Communication error count: " + errorCount + " (no data to controller) -> set null of all Values");
          }
        }
        catch (Exception exc)
        {
          LogMfc.DebugExc("has exception", exc);
          // Any other error clears the inputs, disconnects and sets _modbus to null. The next pass
          // sees null, clears the flag and leaves the loop, so the thread does not restart itself.
          // This pass sleeps two seconds before the usual interval.
          SetIOValueToNull(NullReasons.NoComunication);

          if (_modbus != null)
          {
            try
            {
              _modbus.Disconnect();
              _modbus = null;
            }
            catch
            { }
          }
          Thread.Sleep(2000);
        }
        Thread.Sleep(_RefreshInterval);
      }
      // The field is cleared so that a later Start creates a new thread, and the inputs are marked
      // with the None reason.
      _RefreshThread = null;
      SetIOValueToNull(NullReasons.None);
      LogMfc.Debug("end of phoenix refresh thread!");
    }


    /// <summary>
    /// Read analog & digital Output
    /// </summary>
    void ReadModbusOutput(ushort startAddress, ushort quantity)
    {
      // Uses function 3 on unit 1. SetValues receives the start address, and CheckSend later looks
      // values up by register address, so this mirror is keyed by register address.
      DoubleN[] newValues = _modbus.ReadMulti(1, ReadFunctions.F3_Read_Holding_Registers, startAddress, quantity, false);
      ModbusOutput.SetValues(newValues, startAddress, quantity);
    }


    /// <summary>
    /// Read Analog & Digital Input
    /// </summary>
    void ReadModbusInput(ushort startAddress, ushort quantity)
    {
      // The input range is read with the holding-register function as well, at unit 1, and stored
      // in ModbusInput keyed by the same start address.
      DoubleN[] newValues = _modbus.ReadMulti(1, ReadFunctions.F3_Read_Holding_Registers, startAddress, quantity, false);
      ModbusInput.SetValues(newValues, startAddress, quantity);
    }


    /// <summary>
    /// Marks every entry of the input mirror with the given null reason; the output mirror is left
    /// as it is. Errors are logged and swallowed, since this runs from the refresh thread's error
    /// handling.
    /// </summary>
    void SetIOValueToNull(NullReasons reason)
    {
      try
      {
        for (int i = 0; i < ModbusInput.Length; ++i)
          ModbusInput.SetValue(i, reason);
      }
      catch (Exception exc)
      {
        LogMfc.DebugExc("SetIOValuesToNull", exc);
      }
    }



    /// <summary>
    /// Reconnects only when there is no open connection. After the base class connects, each
    /// remembered module is set up again through Init2, and the results are chained so that a
    /// failure in one module is kept alongside the others. An open connection returns OK without
    /// any traffic.
    /// </summary>
    public override ResultInfo ReConnect()
    {
      ResultInfo result = null;
      try
      {
        if (_modbus == null || !_modbus.IsOpen())
        {
          result = base.ReConnect();
          if (result.CanContinue)
          {
            LogMfc.Debug("read informations about all connected Moduls");
            foreach (AnyModulMfc modul in _AvailableModuls)
              result = Init2(modul, result);
          }
          else
            LogMfc.Debug("failed to connect Controller, interface might be closed or IP address has been scanned -> after scan length of com port will be increased by 2");
        }
        else
          result = ResultInfo.OK;
      }
      catch (Exception exc)
      {
        // The null-conditional keeps a missing connect info from throwing inside the handler.
        result = ResultInfo.Add(result, new ResultInfo(exc, new string[] { "initialize Port: " + _connectInfo?.ToString() }));
      }
      return result;
    }


    /// <summary>
    /// Sets up one module only when a connection object exists and the base reconnect can continue.
    /// Otherwise OK is returned, nothing is sent, and the module is not added for a later
    /// ReConnect.
    /// </summary>
    public override ResultInfo InitializeModul(AnyModulMfc modul)
    {

      ResultInfo result = ResultInfo.OK;


      if (_modbus != null && base.ReConnect().CanContinue)
        result = Init2(modul, result);

      return result;
    }


    /// <summary>
    /// Picks the set-up steps from the module's numeric type. Unknown types are passed over, and
    /// ret comes back unchanged. Both branches add the module to _AvailableModuls once so that
    /// ReConnect can repeat the set-up.
    /// </summary>
    ResultInfo Init2(AnyModulMfc modul, ResultInfo ret)
    {


      ushort mAddress;

      string controllerInfos = modul.GetControllerIniString(Trace);
      switch (Common.ConstMfc.GetPhoenixNumber(modul.ModulType))
      {
        case 1088128:
          {
            if (!_AvailableModuls.Contains(modul))
              _AvailableModuls.Add(modul);
            int mxOutput, mxInput, mxTermin, mxOutInt;
            // Four values are decoded from the module's ini string. If decoding fails, the module
            // is still remembered but nothing is written.
            if (controllerInfos.Decode(out mxOutput, out mxInput, out mxTermin, out mxOutInt))
            {
              mAddress = (ushort)modul.Address;
              // Grows both toggle arrays so the module address is a valid index; for example,
              // address 12 makes them 13 entries long. The new arrays start with all toggles at
              // zero.
              if (SerializerBuffer.Length <= mAddress)
              {
                SerializerBuffer = new byte[mAddress + 1];
                DeserializerBuffer = new byte[mAddress + 1];
              }
              // Each value goes out as four hex digits, so 300 becomes "012C", to read addresses
              // 0x0502 to 0x0505. The third argument, 1, selects register block 6010/6210, and the
              // module address fills the second command word.
              ret = ResultInfo.Add(ret, SetControllerIni(mxOutput.ToString("X4"), 0x0502, 1, mAddress, null));
              ret = ResultInfo.Add(ret, SetControllerIni(mxInput.ToString("X4"), 0x0503, 1, mAddress, null));
              ret = ResultInfo.Add(ret, SetControllerIni(mxTermin.ToString("X4"), 0x0504, 1, mAddress, null));
              ret = ResultInfo.Add(ret, SetControllerIni(mxOutInt.ToString("X4"), 0x0505, 1, mAddress, null));
            }
            break;
          }
        case 2688077:
        case 2688556:
        case 2688666:
        case 2702072:
          {
            if (!_AvailableModuls.Contains(modul))
              _AvailableModuls.Add(modul);
            // First reads the module's current settings as a hex string from a reply of 62
            // registers. Then it writes the ini string, with that reading filling whatever lies
            // past the ini's length.
            ret = ResultInfo.Add(ret, SetProcessDataString(0x80, 1, (ushort)modul.Address, 62, out string settings));
            ret = ResultInfo.Add(ret, SetControllerIni(controllerInfos, 0x80, 1, (ushort)modul.Address, settings));
            break;
          }
      }
      return ret;
    }


    /// <summary>
    /// Writes a 0x0042 command block to register 6000 + 10 × mAddress and reads seven reply
    /// registers 200 higher. The reply must start with 32834 (0x8042, the command word with bit 15
    /// set), echo words 1 to 3, and carry zero error bytes in word 5. Each failure is added to the
    /// returned result rather than thrown.
    /// </summary>
    ResultInfo SetControllerIni(string ini, ushort readAddress, ushort mAddress, ushort function, string settings)
    {
      ResultInfo res = ResultInfo.OK;
      // The ini string takes priority; settings contribute only the characters beyond its length.
      // Example: ini "12" with settings "ABCD" gives "12CD".
      StringBuilder settingsSend = new StringBuilder(ini);
      if (settings != null)
        if (settings.Length > settingsSend.Length)
          settingsSend.Append(settings, settingsSend.Length, settings.Length - settingsSend.Length);
      // Pads to whole bytes, so numSettingBytes is then half the hex-digit count.
      if ((settingsSend.Length % 2) > 0)
        settingsSend.Append('0');

      ushort registerIn = (ushort)(6000 + (mAddress * 10));
      ushort registerOut = (ushort)(registerIn + 200);

      int numSettingBytes = settingsSend.Length / 2;
      // Five header words plus one word per two data bytes, rounded up. Example: "1A2B3" pads to
      // "1A2B30", which is 3 bytes, giving 5 + 2 = 7 words.
      ushort[] settingsUshort = new ushort[5 + (numSettingBytes + 1) / 2];

      settingsUshort[0] = 0x0042; // B = Befehlscode setzen
      settingsUshort[1] = function;
      settingsUshort[2] = 0;
      settingsUshort[3] = readAddress;
      settingsUshort[4] = (ushort)numSettingBytes;
      try
      {
        int position = 5;
        int bytesWritten = 0;
        int len;
        // Pads again to whole words so that every four-digit Substring below is complete.
        // Continuing the example, "1A2B30" becomes "1A2B3000", and words 5 and 6 are 0x1A2B and
        // 0x3000.
        if ((settingsSend.Length % 4) > 0)
          settingsSend.Append("00");
        string settingsString= settingsSend.ToString();
        for (len = 0; len < settingsString.Length; len += 4)
        {
          settingsUshort[position] = Convert.ToUInt16(settingsString.Substring(len, 4), 16);
          bytesWritten += 2;
          position++;
        }
        if (_modbus.WriteMultiRegister(1, registerIn, settingsUshort, Trace))
        {
          DoubleN[] results = _modbus.ReadMulti(1, ReadFunctions.F3_Read_Holding_Registers, registerOut, 7, Trace);
          bool success = true;
          // Skips the later checks when the reply is short or its first word is not the expected
          // acknowledgement. The indexing of results below depends on this length check.
          if (results.Length < 7 || results[0] != 32834)
          {
            success = false;
            res = ResultInfo.Add(res, new ResultInfo(SystemMessageId.InitializePortError, new string[] { "c0 error code by WriteMultiRegister Address: " + readAddress + " function: " + function + " result#: " + results.Length }, false));
          }
          if (success)
          {
            // Words 1 to 3 are all compared, and each mismatch is reported; SetProcessDataString
            // stops at the first one instead.
            for (int i = 1; i < 4; ++i)
            {
              if (results[i] != settingsUshort[i])
              {
                success = false;
                res = ResultInfo.Add(res, new ResultInfo(SystemMessageId.InitializePortError, new string[] { "c0 comparison value failed by WriteMultiRegister Address: " + readAddress + " function: " + function + " item: " + i }, false));

              }

            }
            if (success)
            {
              // Word 4 is split into high and low bytes, but neither affects the result; only word
              // 5 decides success.
              ushort bytesWrittenFromReadValue = (ushort)results[4].Value;
              ushort bytesWrittenValue = (ushort)(bytesWrittenFromReadValue / 256);
              ushort bytesWrittenDevice = (ushort)(bytesWrittenFromReadValue % 256);
              ushort errorBytes = (ushort)results[5].Value;
              // Word 5 holds the error code in its high byte and a sub-code in its low byte. For
              // example, 0x0102 gives code 1 and sub-code 2, and either being non-zero fails the
              // call. Word 6 is only logged.
              byte errorCode = (byte)(errorBytes / 256);
              byte errorSubCode = (byte)(errorBytes % 256);
              ushort errorSubCode1 = (ushort)results[6].Value;
              if (errorSubCode != 0 || errorCode != 00)
              {
                success = false;
                res = ResultInfo.Add(res, new ResultInfo(SystemMessageId.InitializePortError, new string[] { $"c0 res value failed by WriteMultiRegister Address: {readAddress} function: {function} code: {errorCode} subcode: {errorSubCode} subcode: {errorSubCode1}" }, false));

              }
            }
          }
        }
        else
        {
          res = ResultInfo.Add(res, new ResultInfo(SystemMessageId.InitializePortError, new string[] { "c0 all values by WriteMultiRegister failed Address: " + readAddress + " function: " + function }, false));

        }
      }
      catch (Exception exc)
      {
        res = ResultInfo.Add(res, new ResultInfo(exc, SystemMessageId.InitializePortError, new string[] { "c0 all values by WriteMultiRegister failed Address: " + readAddress + " function: " + function }, false));

      }
      return res;
    }


    /// <summary>
    /// Read Settings of Phoenix Modul
    /// </summary>
    ResultInfo SetProcessDataString(ushort readAddress, ushort mAddress, ushort function, ushort numBytes, out string settings)
    {
      // Reads a module's settings with a 0x0041 command. A five-word request with a zero byte
      // count goes to 6000 + 10 × mAddress, and numBytes is used as the register count of the
      // reply read 200 higher. settings stays null unless every check passes.
      ResultInfo res = ResultInfo.OK;
      settings = null;
      DoubleN[] results = null;
      bool success;
      ushort position;
      ushort mybyte = 0;


      ushort registerIn = (ushort)(6000 + (mAddress * 10));
      ushort registerOut = (ushort)(registerIn + 200);

      ushort[] settingsSend = new ushort[] { 0x0041, function, 0, readAddress, 0 };
      try
      {
        success = _modbus.WriteMultiRegister(1, registerIn, settingsSend, Trace);
        if (success)
        {
          results = _modbus.ReadMulti(1, ReadFunctions.F3_Read_Holding_Registers, registerOut, numBytes, Trace);

          // The reply must hold at least seven registers and start with 32833 (0x8041, the command
          // word with bit 15 set).
          if (results.Length < 7 || results[0] != 32833)
          {
            success = false;
            res = ResultInfo.Add(res, new ResultInfo(SystemMessageId.InitializePortError, new string[] { "c1 error code by WriteMultiRegister Address: " + readAddress + " function: " + function + " result#: " + results.Length }, false));
          }





          if (success)
          {

            for (position = 1; position < 4; ++position)
            {
              if (results[position] != settingsSend[position])
              {
                success = false;
                res = ResultInfo.Add(res, new ResultInfo(SystemMessageId.InitializePortError, new string[] { "c1 comparison value failed by WriteMultiRegister Address: " + readAddress + " function: " + function + " item: " + position }, false));

                break;
              }

            }

            if (success)
            {
              ushort bytesWrittenFromReadValue = (ushort)results[4].Value;
              // The low byte of word 4 is the number of setting bytes returned; the data itself
              // starts at word 6.
              mybyte = (byte)(bytesWrittenFromReadValue % 256);
              ushort errorBytes = (ushort)results[5].Value;
              byte errorCode = (byte)(errorBytes / 256);
              byte errorSubCode = (byte)(errorBytes % 256);
              ushort errorSubCode1 = (ushort)results[6].Value;
              if (errorSubCode != 0 || errorCode != 00)
              {
                success = false;
                res = ResultInfo.Add(res, new ResultInfo(SystemMessageId.InitializePortError, new string[] { $"c1 res value failed by WriteMultiRegister Address: {readAddress} function: {function} code: {errorCode} subcode: {errorSubCode} subcode: {errorSubCode1}" }, false));

              }



            }
          }
        }
        else
        {
          success = false;
          res = ResultInfo.Add(res, new ResultInfo(SystemMessageId.InitializePortError, new string[] { "c1 all values by WriteMultiRegister failed Address: " + readAddress + " function: " + function }, false));

        }
      }
      catch (Exception exc)
      {
        success = false;
        res = ResultInfo.Add(res, new ResultInfo(exc, SystemMessageId.InitializePortError, new string[] { "c1 all values by WriteMultiRegister failed Address: " + readAddress + " function: " + function }, false));

      }

      if (success)
      {
        StringBuilder ret = new StringBuilder();
        // Turns (mybyte + 1) / 2 data words into four hex digits each. Example: a mybyte of 3
        // reads words 6 and 7, giving 8 digits, and the two trailing digits are then dropped to
        // leave 6.
        for (position = (ushort)(6); position < (6 + ((mybyte + 1) / 2)); ++position)
        {
          string s = ((ushort)results[position].Value).ToString("X4");
          ret.Append(s);
        }
        // Only an odd byte count leaves a surplus byte. With a mybyte of 0 the loop runs zero
        // times, and settings becomes an empty string.
        if (ret.Length > (mybyte + mybyte))
          ret.Remove(ret.Length - 2, 2);
        settings = ret.ToString();
      }



      return res;
    }


    public override ResultInfo UnInitializeModul(AnyModulMfc modul)
    {
      // Nothing is sent when a module is uninitialized, and the module stays in _AvailableModuls.
      return ResultInfo.OK;
    }


    public override ResultInfo SetPortConfig(BasicPortBaseMfc port)
    {
      return base.SetPortConfig(port);
    }


    


    public override ResultInfo SetPortValue(BasicPortBaseMfc port)
    {
      // Writes the port's current connector.
      return SetPortValue(port, port.Current);
    }

    /// <summary>
    /// Ports of type ModbusPortMfc go through the tunnelled direct write. All other ports are
    /// written through the Modbus connection using their first config item. A missing or closed
    /// connection returns a not-connected result without touching the port.
    /// </summary>
    public override ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
    {
      if (_modbus == null || !_modbus.IsOpen())
        return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { " not connected" });

      try
      {
        if (port is ModbusPortMfc)
          return SetPortValueDigitalPortDirect((ModbusPortMfc.ModbusPortConnector)connector);

        IModbusPortConfig ipc = port as IModbusPortConfig;


        int conId = 0;
        if (port is ModbusPortMfc)
          conId = connector.ConID - 0x20;

        ModbusPortConfigItem myConfig = ipc.ModbusConfig.Items[conId];

        ushort originalRegisterID = myConfig.RegisterID;
        try
        {
          // RegisterID is swapped to the output register for the Write call. It is restored on
          // every path, including the finally block, so the shared config item keeps its original
          // register after the call.
          myConfig.RegisterID = myConfig.RegisterIDOblerioOutput;
          if ((byte)myConfig.FunctionWrite > 0)
          {
            if (connector.Value.HasValue)
            {
              // Scales the value with the module's rules (divisor, digital bit mask or analog full
              // scale) before writing. On success the scaled number, not the user value, is stored
              // as the pin value.
              double dbl = ConvertDoubleNToModbusValue(connector.Value, myConfig, connector, port);
              try
              {
                if (_modbus.Write((byte)port.Modul.Address, myConfig, dbl, port.Trace))
                {
                  if (port!=null)
                    port.Current.PinValue = (DoubleN)dbl;
                  myConfig.RegisterID = originalRegisterID;
                  return ResultInfo.OK;
                }
              }
              catch (TimeoutException)
              {
                LogMfc.Debug(string.Format("Set  Modul: {0} Pin: {1} Register: {2}  Function: {3} failed!",
                  port.Modul.Address, myConfig.Name, myConfig.RegisterID, myConfig.FunctionRead));
              }
              catch (Exception)
              {
              }

              myConfig.RegisterID = originalRegisterID;
              // Reached when Write returns false or throws. A timeout is logged and other
              // exceptions are dropped; both give a command error.
              return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "command error: " + myConfig.RegisterID + " Modul: " + port.Modul.Address }, true);
            }

          }
        }
        finally
        { myConfig.RegisterID = originalRegisterID; }// normally set by procedure

        // A port with no write function, or a connector without a value, returns OK without any
        // bus traffic.
        return ResultInfo.OK;
      }
      catch (Exception exc)
      {
        return new ResultInfo(exc, new string[] { "failed to set port " });
      }
    }

    public override ResultInfo GetPortValue(BasicPortBaseMfc port)
    {
      return GetPortValue(port, port.Current);
    }

    /// <summary>
    /// Ports of type ModbusPortMfc are read over the tunnel. Others are decoded from the input
    /// mirror, so their values are only as fresh as the last refresh cycle.
    /// </summary>
    public override ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
    {
      if (_modbus == null || !_modbus.IsOpen())
        return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { " not connected" });

      ResultInfo ret;
      try
      {
        if (port is ModbusPortMfc)
          ret = GetPortValueDigitalPortDirect((ModbusPortMfc.ModbusPortConnector)connector);
        else
        {
          IModbusPortConfig ipc = port as IModbusPortConfig;

          int conId = 0;
          if (port is ModbusPortMfc)
            conId = connector.ConID - 0x20;

          ModbusPortConfigItem myConfig = ipc.ModbusConfig.Items[conId];
          if ((byte)myConfig.FunctionRead > 0)
          {
            // Builds the value from the cached input mirror, starting at RegisterIDOblerioInput, and
            // makes no bus request.
            DoubleN[] reag = new DoubleN[myConfig.Quantity];
            // Example: a RegisterIDOblerioInput of 8010 with a Quantity of 2 copies mirror entries
            // 8010 and 8011 into reag[0] and reag[1].
            for (int i = myConfig.RegisterIDOblerioInput; i < (myConfig.RegisterIDOblerioInput + myConfig.Quantity); ++i)
              reag[i - myConfig.RegisterIDOblerioInput] = ModbusInput.GetValue(i);
            DoubleN value = _modbus.Decode(myConfig, reag);

           
            // On non-digital modules, decoded values below -32765 are reported as a sensor error
            // instead of a reading; digital modules skip this test.
            if (value  < -32765 && !port.Modul.Options.HasFlag(Lorralor.Assemble.Model.Modules.ModulSettings.IsDigital))
            {
              value = NullReasons.SensorError;

              SetConnectorValue(value, myConfig, connector, port, (DoubleN)(DummyClass)null);
            }
            else
            {
              // The port's calibration value is passed on as an offset, which SetConnectorValue
              // adds after scaling.
              DoubleN kalibri=port.GetKalibri();
              SetConnectorValue( value, myConfig, connector, port, kalibri);
            }
          }

          ret = ResultInfo.OK;
        }
      }
      catch (Exception exc)
      {
        ret = new ResultInfo(exc, new string[] { "failed to set port " });
      }
      return ret;
    }


    /// <summary>
    /// Holds the module's connection lock for the whole exchange, so the two direct methods do not
    /// interleave on one module; the finally releases it on every return path. Current.Value
    /// becomes 100 on an accepted reply and 0 on a rejected one.
    /// </summary>
    ResultInfo SetPortValueDigitalPortDirect(ModbusPortMfc.ModbusPortConnector connector)
    {
      ModbusPortMfc port = connector.Port as ModbusPortMfc;
      MonitorExt.Enter(port.Modul.ConnectionObject.LockObject);

      ResultInfo result = ResultInfo.OK;
      try
      {
        ModbusPortConfigItem myConfig = connector.Config;
        uint requestLen = 0;
        byte[] sendHead = null;
        if ((byte)myConfig.FunctionWrite > 0)
        {
          if (connector.Value.HasValue)
          {
            // The Modbus unit address in the frame comes from the port's MAddress. The module's
            // Address is used separately to pick the toggle entries for the tunnel.
            byte mno = (byte)port.MAddress;

            double dbl = ConvertDoubleNToModbusValue(connector.Value, myConfig, connector, port);
            // Builds a complete Modbus frame whose length is requestLen. A null frame or a zero
            // length skips sending and returns OK.
            sendHead = ConnectModbusBase.BuildWriteMessage(1, mno, myConfig, dbl, port.Trace, out requestLen);

            if (sendHead != null && requestLen > 0)
            {
              // A reply is accepted only when it is exactly 8 bytes long and echoes the device
              // address and the write function.
              int answerLen = 6 + 2;
              if (Trace)
                LogMfc.Debug("Set Port: " + port.Name + " Value:" + connector.Value.Value + " Modul:" + mno.ToString() + " functionCode: " + answerLen.ToString() + " regiterAdd: " + myConfig.RegisterID.ToString("X4"));


              bool success;
              byte[] receive = SendAndReceive(connector, sendHead, requestLen, answerLen, out success);
              if (receive != null && receive.Length == answerLen && receive[0] == mno && receive[1] == (byte)myConfig.FunctionWrite)
              {
                if (Trace)
                  LogMfc.TraceBytes(receive, "Set Port: Response: ");
                port.Current.Value = 100;
                return ResultInfo.OK;
              }

              // Any other reply, including null after a tunnel timeout, is logged and reported as
              // a command error.
              LogMfc.TraceBytes(receive, "Set Port error: Response: ");
              port.Current.Value = 0;
              return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "command error: " + myConfig.RegisterID + " Modul: " + port.Modul.Address }, true);

            }
          }
        }

      }
      catch (Exception exc)
      {
        // Exceptions reset Current and are reported in result.
        SetConnectorValue(port.Current, 0, result);
        result = new ResultInfo(exc, new string[] { "failed to set port " });
      }
      finally
      {
        Monitor.Exit(port.Modul.ConnectionObject.LockObject);
      }
      return result;
    }



    /// <summary>
    /// Reads one register range over the tunnel and sets one or several connectors from the reply,
    /// holding the module's connection lock throughout. The reply must echo the unit address and
    /// the read function, be at least as long as expected, and pass the CRC check.
    /// </summary>
    ResultInfo GetPortValueDigitalPortDirect(ModbusPortMfc.ModbusPortConnector connector)
    {
      ModbusPortConfigItem myConfig;
      ModbusPortMfc port = connector.Port as ModbusPortMfc;
      MonitorExt.Enter(port.Modul.ConnectionObject.LockObject);






      int expectedAnswerlength;
      ResultInfo result = ResultInfo.OK;
      try
      {
        myConfig = connector.Config;
        uint requestLen = 0;
        byte[] sendHead = null;
        if ((byte)myConfig.FunctionRead > 0)
        {
          ushort quantity = myConfig.Quantity;
          // When MultiConfigs is not empty, one request spans from the first item's register to
          // the end of the last item. Example: first at 10, last at 14 with quantity 2, giving 14
          // - 10 + 2 = 6 registers.
          if (myConfig.MultiConfigs.Count > 0)//Sammelabfrage
          {
            var first = myConfig.MultiConfigs.Last();
            quantity = (ushort)(first.RegisterID - myConfig.MultiConfigs.First().RegisterID + first.Quantity);
          }



          byte mno = (byte)port.MAddress;

          sendHead = ConnectModbusBase.BuildReadMessage(1, mno, myConfig.RegisterID, (byte)(myConfig.FunctionRead), quantity, out requestLen);
          if (sendHead != null && requestLen > 0)
          {

            // A Modbus RTU read reply consists of address, function, byte count, two bytes per
            // register and a two-byte CRC. For 6 registers that is 6 × 2 + 5 = 17 bytes.
            expectedAnswerlength = (quantity * 2) + 5;


            bool success;
            byte[] receive = SendAndReceive(connector, sendHead, requestLen, expectedAnswerlength, out success);
            if (success && receive != null && receive.Length >= expectedAnswerlength && receive[0] == mno && receive[1] == (byte)myConfig.FunctionRead && Common.ArrayExt.CheckCRC(ref receive, expectedAnswerlength))
            {
              try
              {


                if (myConfig.MultiConfigs.Count > 0)//Sammelabfrage
                {
                  DoubleN[] results = ConnectModbusBase.DecodeMultiValue(receive, expectedAnswerlength, 1, (byte)port.MAddress, myConfig, quantity);



                  // Result position redpos maps to MultiConfigs[redpos], so DecodeMultiValue must
                  // return values in the order of that list. Items without an assigned connector
                  // are skipped.
                  for (ushort redpos =0; redpos < results.Length; ++redpos)
                  {

                      ModbusPortConfigItem actConfig = myConfig.MultiConfigs[redpos];
                      PortConnector actConnector = actConfig.AssignedConnector;
                      if (actConnector != null)
                      {
                        DoubleN value = results[redpos];
                        // Direct reads pass no calibration offset, unlike the mirror path in
                        // GetPortValue.
                        SetConnectorValue(value, actConfig, actConnector, port, (DoubleN)(DummyClass)null);

                        if (Trace)
                          LogMfc.TraceBytes(receive, "REal value: POS:" + redpos + " Value:" + value);
                      }
                  }
                 
                }
                else
                {
                  DoubleN value = ConnectModbusBase.DecodeValue(receive, expectedAnswerlength, 1, (byte)port.MAddress, myConfig);
                  SetConnectorValue( value, myConfig, connector, port, (DoubleN)(DummyClass)null);
                  if (Trace)
                    LogMfc.TraceBytes(receive, "REal value: Value:" + value);
                }
                // A Current value of 100 marks a successful exchange; each failure path below sets
                // it to 0.
                port.Current.Value = 100;
                return result;
              }
              catch (Exception exc)
              {
                port.Current.Value = 0;
                return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "command error (" + exc.Message + ") : "  + myConfig.RegisterID + " Modul: " + port.Modul.Address }, true);
              }
            }
            if (Trace)
              LogMfc.TraceBytes(receive, "response error");
            port.Current.Value = 0;
            return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "command error: "  + myConfig.RegisterID + " Modul: " + port.Modul.Address }, true);
          }

        }
      }
      catch (Exception)
      {
        SetConnectorValue(port.Current, 0, result);
      }
      finally
      {
        Monitor.Exit(port.Modul.ConnectionObject.LockObject);
      }
      return result;
    }


    /// <summary>
    /// Runs one request and reply through the tunnel in four phases. It waits until the module's
    /// send buffer is empty, polls the receive side until nothing is waiting, sends the frame in
    /// chunks, then gathers reply chunks. Two budgets of 600 ms each are used up in 60 ms and 15 ms
    /// steps: timeoutnach mostly bounds the early phases and timeoutin the reply gathering. result
    /// is true only when gathering ends without an error status; a timeout while gathering returns
    /// the partial reply with result false.
    /// </summary>
    public byte[] SendAndReceive(ModbusPortMfc.ModbusPortConnector connector,  byte[] message, uint messageLen, int expectedAnswerlength, out bool result)
    {
      ComStatusbits status;
      byte[] ret;
      ModbusPortConfigItem myConfig;
      int timeoutnach = 600;
      int timeoutin = 600;
      result = false;
      ModbusPortMfc port = connector.Port as ModbusPortMfc;
      myConfig = connector.Config;
      try
      {
        
        status = PortGetStatus(myConfig.RegisterIDOblerioInput, myConfig.RegisterIDOblerioOutput, port.Trace, "Check In status ",ref timeoutin);
        
        int timeToWait = 60;
        while ((status & ComStatusbits.Error) != ComStatusbits.Error && ((status & ComStatusbits.TxBufNotEmpty) == ComStatusbits.TxBufNotEmpty))
        {
          Log.Warn("Check in with status Sendbuffer not empty");
          // Each pass sleeps up to 60 ms out of the 600 ms budget, and the status queries draw on
          // the same budget, so at most ten passes are allowed before null is returned.
          if (!ComLoopTimeout(ref timeoutnach, (int)timeToWait))
          {
            if (Trace)
              Log.Error("SendAndReceive failed and aborted -> timeout-> sendbuffer not Empty ");
            ret = null;
            return ret;
          }
          status = PortGetStatus(myConfig.RegisterIDOblerioInput, myConfig.RegisterIDOblerioOutput, port.Trace, "Check In status", ref timeoutnach);
        }

        while ((status & ComStatusbits.Error) != ComStatusbits.Error && ((status & ComStatusbits.RxBufNotEmpty) == ComStatusbits.RxBufNotEmpty))
        {
          status = PortGetStatus(connector, "Check In status", ref timeoutnach);
          if (!ComLoopTimeout(ref timeoutnach, (int)timeToWait))
          {
            if (Trace)
              Log.Error("SendAndReceive failed and aborted -> timeout-> receivebuffer not Empty");
            ret = null;
            return ret;
          }
        }
        
        // Sends the frame; the status returned is the one reported for the last chunk.
        status = PortSendAndReceive(connector, message, messageLen, "Set Out Height and status", ref timeoutnach);

        if ((status & ComStatusbits.Error) == ComStatusbits.Error)
        {
          if (Trace)
            Log.Debug("SendAndReceive 1 com error");
          ret = null;
          return ret;
        }

        while ((status & ComStatusbits.Error) != ComStatusbits.Error && (status & ComStatusbits.TxBufNotEmpty) == ComStatusbits.TxBufNotEmpty)
        {
          if (Trace)
            Log.Debug($"SendAndReceive 2 com error");
          if (!ComLoopTimeout(ref timeoutnach, (int)timeToWait))
          {
            if (Trace)
              Log.Error("SendAndReceive failed and aborted -> timeout-> Sendbufferempty");
            ret = null;
            return ret;
          }
          status = PortGetStatus(myConfig.RegisterIDOblerioInput, myConfig.RegisterIDOblerioOutput, port.Trace, "Set Out Height and status", ref timeoutnach);
        }

        if ((status & ComStatusbits.Error) == ComStatusbits.Error)
        {
          if (Trace)
            Log.Debug($"SendAndReceive 3 com error");
          ret = null;
          return ret;
        }

        bool readMore;
        // The first reply chunk is read before the loop. The loop then runs until an error status,
        // a Modbus exception reply, or enough bytes.
        var receive = PortGetResponse(connector, ref timeoutin, out status, "Get Out Height and status", out readMore);

        // CheckRXTimeoutarrived is true for an exception reply, so a short exception answer ends
        // the gathering instead of waiting for expectedAnswerlength bytes.
        while (!(((status & ComStatusbits.Error) == ComStatusbits.Error) || CheckRXTimeoutarrived(receive, connector.Port.Trace) || receive.Length >= expectedAnswerlength))
        {
          // Waits while the controller reports neither more data nor a non-empty receive buffer.
          while (!(((status & ComStatusbits.Error) == ComStatusbits.Error) || readMore || ((status & ComStatusbits.RxBufNotEmpty) == ComStatusbits.RxBufNotEmpty)))
          {
            if (!ComLoopTimeout(ref timeoutin, (int)timeToWait))
            {
              if (Trace)
                Log.Error("SendAndReceive failed and aborted -> timeout-> recievebufferempty");
              ret = receive;
              return ret;
            }
            status = PortGetStatus(myConfig.RegisterIDOblerioInput, myConfig.RegisterIDOblerioOutput, port.Trace, "Get Out Height and status", ref timeoutnach);
          }

          // Appends chunks while the controller flags more data or a filled buffer. A chunk read
          // with an error status is not appended.
          while (((status & ComStatusbits.Error) != ComStatusbits.Error) && (readMore || ((status & ComStatusbits.RxBufNotEmpty) == ComStatusbits.RxBufNotEmpty)))
          {
            byte[] newReceive = PortGetResponse(connector, ref timeoutin, out status, "Get Out Height and status", out readMore);
            if (((status & ComStatusbits.Error) != ComStatusbits.Error))
              receive = receive.AddByteArrays(newReceive);
          }
        }


        if ((status & ComStatusbits.Error) == ComStatusbits.Error)
        { if (Trace)
            Log.Debug($"SendAndReceive 4 com error");
          ret = receive;
          return ret;
        }
        result = true;
        ret = receive;
      }
      catch (Exception exc)
      {
        Log.Error("SendAndReceive failed", exc);
        ret = null;
      }
      finally
      {
        if (Trace)
          Log.Debug("SendAndReceive result: " + (result ? "true" : "false") + " Intimeout:" + (600 - timeoutnach).ToString() + " outTimeout: " + (600 - timeoutin).ToString());
      }
      return ret;

    }


        /// <summary>
        /// Returns true only for a Modbus exception reply: at least 5 bytes with bit 0x80 set in
        /// the function byte. The exception code in byte 2 is turned into text only when tracing.
        /// Example: a reply of 01 83 02 is an illegal data address answer.
        /// </summary>
        bool CheckRXTimeoutarrived(byte[] receive, bool trace)
        {
            if (receive == null) return false;
            if (receive.Length < 5) return false;


            if ((receive[1] & 0x80) == 0x80)//Fehlermeldung
            {
                if (trace)
                {
                    string fehler;
                    switch (receive[2])
                    {
                        case 0x01:
                            fehler = "illegal function";
                            break;
                        case 0x02:
                            fehler = "illegal data address";
                            break;
                        case 0x03:
                            fehler = "illegal data value";
                            break;
                        case 0x06:
                            fehler = "slave device busy";
                            break;
                        default:
                            fehler = "unknow";
                            break;
                    }
                    Log.Debug("Error Answer from Device: " + receive[2].ToString() + " (" + fehler + ")");
                }
                return true;
            }
            return false;
        }


    /// <summary>
    /// Requests one reply chunk. The first byte alternates between 0x30 and 0x70 for each module,
    /// and the answer counts only when the controller echoes that byte, which tells a fresh answer
    /// from the previous one. The answer holds the status in byte 1, the length in byte 2 and data
    /// from byte 3. A failed or mismatched query returns null and leaves status as Error.
    /// </summary>
    byte[] PortGetResponse(ModbusPortMfc.ModbusPortConnector connector, ref int err, out ComStatusbits status, string msgPre, out bool readMore)
    {
      byte[] receive = new byte[0];
      status = ComStatusbits.Error;
      readMore = false;
      ModbusPortMfc port = connector.Port as ModbusPortMfc;
      int mAddress = (int)port.Modul.Address;
      ModbusPortConfigItem myConfig = connector.Config;
      byte[] buffer = new byte[20];
      // The toggle shares its array entry with PortGetStatus(connector, ...), so every
      // receive-side query flips it. Example: a last value of 0x30 gives 0x70, and the next call
      // gives 0x30 again.
      if (SerializerBuffer[mAddress] == 0x30)
        buffer[0] = 0x70;
      else
        buffer[0] = 0x30;
      SerializerBuffer[mAddress] = buffer[0];
      buffer[1] = 0;
      if (!TryGetControllerQuery(myConfig.RegisterIDOblerioInput, myConfig.RegisterIDOblerioOutput, port.Trace, msgPre + " Receive Status", ref err,
        buffer, out var answer))
        return null;

      if (answer[0] != buffer[0])
      {
        Log.Error(msgPre + " Receive Status error: " + answer[0] + " wait for: " + buffer[0]);
        return null;
      }
      status = (ComStatusbits)answer[1];
      int length = answer[2];
      // Bit 0x80 of the length byte flags more data; for example, 0x85 means five bytes now and
      // more to come.
      if ((length & 0x80) == 0x80)
      {
        length -= 0x80;
        readMore = true;
      }

      if (length > 0)
      {
        receive = new byte[length];
        for (int i = 0; i < length; ++i)
          receive[i] = answer[i + 3];
      }

      
      return receive;
    }


    /// <summary>
    /// Sends a frame in chunks of at most 17 bytes, each inside a 20-byte block. The block holds a
    /// toggling byte 0 (0x10 or 0x50 for each module), a zero byte 1, the length in byte 2 and data
    /// from byte 3. The controller must echo byte 0 for every chunk. Example: a 20-byte frame goes
    /// out as 17 bytes, then 3. A zero length sends nothing and returns Error.
    /// </summary>
    ComStatusbits PortSendAndReceive(ModbusPortMfc.ModbusPortConnector connector, byte[] message, uint messageLen, string msgPre, ref int err)
    {
     ComStatusbits status=ComStatusbits.Error;
      byte[] buffer = new byte[20];
      int mAddress = 0;
      ushort tmpMessageLen = 0;
      int sentLen = 0;
      byte[] sendOut;
      ModbusPortMfc port = connector.Port as ModbusPortMfc;
      mAddress = (int)port.Modul.Address;
      ModbusPortConfigItem myConfig = connector.Config;
      while (messageLen > 0)
      {
        if (DeserializerBuffer[mAddress] == 0x10)
          buffer[0] = 0x50;//wechselbit
        else
          buffer[0] = 0x10;
        DeserializerBuffer[mAddress] = buffer[0];
        // 17 data bytes plus the three header bytes fill the 20-byte block that CheckSend packs
        // into ten registers.
        tmpMessageLen = (messageLen > 17) ? (ushort)17 : (ushort)messageLen;
        messageLen -= tmpMessageLen;
        buffer[2] = (byte)tmpMessageLen;
        for (int i = 0; (i) < tmpMessageLen; ++i)
          buffer[3 + i] = message[i + sentLen];
        sentLen += tmpMessageLen;
        if (!TryGetControllerQuery(myConfig.RegisterIDOblerioInput, myConfig.RegisterIDOblerioOutput, port.Trace, msgPre + " Set out buffer Status", ref err,
          buffer, out sendOut))
          return ComStatusbits.Error;

        if (sendOut[0] != buffer[0])
        {
          Log.Error(msgPre + " Set out buffer Status error: " + sendOut[0] + " wait for: " + buffer[0]);
          return ComStatusbits.Error;
        }
        status = (ComStatusbits)sendOut[1];
      }
      return status;
    }


    /// <summary>
    /// Sends a receive-side query with the same toggling first byte as PortGetResponse and returns
    /// only the status byte; the length in byte 2 is only logged.
    /// </summary>
    ComStatusbits PortGetStatus(ModbusPortMfc.ModbusPortConnector connector, string msgPre, ref int err)
    {
      ModbusPortMfc port = connector.Port as ModbusPortMfc;
      int mAddress = (int)port.Modul.Address;
      ModbusPortConfigItem myConfig = connector.Config;
      byte[] buffer = new byte[20];
      if (SerializerBuffer[mAddress] == 0x30)
        buffer[0] = 0x70;
      else
        buffer[0] = 0x30;
      SerializerBuffer[mAddress] = buffer[0];
      if (!TryGetControllerQuery(myConfig.RegisterIDOblerioInput, myConfig.RegisterIDOblerioOutput, port.Trace, msgPre + " Get status", ref err, buffer, out var receive))
        return ComStatusbits.Error;

      if (receive[0] != buffer[0])
      {
        Log.Error(msgPre + " Get status error: " + receive[0] + " wait for: " + buffer[0]);
        return ComStatusbits.Error;
      }
      int length = receive[2];
      ComStatusbits status = (ComStatusbits)receive[1];
      if (connector.Port.Trace)
        if (length > 0 || status != ComStatusbits.Ok)
          Log.Debug(msgPre + " Get status: " + status + " with " + length);
      return status;
    }


    /// <summary>
    /// Sends an all-zero block and expects byte 0 of the reply to be zero as well, so this query
    /// carries no toggle. The length here is a 16-bit value from bytes 2 and 3, high byte first;
    /// for example, 0x01 and 0x04 give 260. It is used only for logging.
    /// </summary>
    ComStatusbits PortGetStatus(ushort registerIn, ushort registerOut, bool trace, string msgPre, ref int err)
    {
      byte[] buffer = new byte[20];
      ClearBuffer(buffer, 0);
      buffer[0] = 0;
      if (!TryGetControllerQuery(registerIn, registerOut, trace, msgPre + " Get In Height and status2", ref err, buffer, out var receive))
        return ComStatusbits.Error;

      if (receive[0] != buffer[0])
      {
        Log.Error(msgPre +  " Get In Height and status error: " + receive[0] + " wait for: " + buffer[0]);
        return ComStatusbits.Error;
      }
      int length = (receive[2] << 8) + receive[3];
      ComStatusbits status = (ComStatusbits)receive[1];
      if (Trace)
        if (length > 0 || status != ComStatusbits.Ok)
          Log.Debug(msgPre +  " Get In Height and status 3: " + status + " with " + length);
      return status;
    }


    /// <summary>
    /// Performs one tunnel exchange. CheckSend writes the 20-byte block to registerOut, then the
    /// method polls the input mirror at registerIn every 15 ms until the reply's first byte equals
    /// send[0]. Both phases draw on the caller's err budget, so one budget limits a whole sequence
    /// of queries. Returns false when the send never took effect or the budget ran out.
    /// </summary>
    bool TryGetControllerQuery(ushort registerIn, ushort registerOut, bool trace, string msgPre, ref int err, byte[] send, out byte[] receive)
    {
      receive = new byte[20];
      // Starting with 0xff makes the wait loop run at least once for the first bytes used in this
      // file (0, 0x10, 0x30, 0x50, 0x70).
      receive[0] = 0xff;

      bool company = CheckSend(registerOut, trace, send);
      int i = 0;
      int retryOver = 0;
      // A failed send is retried every 15 ms while budget remains. From the third retry on, each
      // retry is logged even without tracing.
      while (!company && ComLoopTimeout(ref err, 15))
      {
        i = i + 15;
        ++retryOver;
        if (trace || retryOver > 2)
          Log.Error(msgPre + " retry: " + retryOver);
        company = CheckSend(registerOut, trace, send);
      }
      while (company && send[0] != receive[0])
      {
        if (ComLoopTimeout(ref err, 15))
        {
          i = i + 15;
          // Copies up to ten registers into the 20-byte reply, high byte first, and stops at a
          // register with no value. After register 0 it also stops if the echo byte still differs,
          // so the outer loop waits for the next refresh.
          for (int cnt = 0; cnt < 10; ++cnt)
          {
            // The mirror is filled by the refresh thread, so replies arrive only while that thread
            // runs and registerIn lies within the range it polls from 8000.
            DoubleN val = ModbusInput.GetValue(registerIn + cnt);
            if (!val.HasValue)
              break;
            int offset = cnt << 1;
            ushort cval = (ushort)val.Value;
            receive[offset + 1] = (byte)(cval);
            receive[offset + 0] = (byte)(cval >> 8);
            if (cnt == 0 && send[0] != receive[0])
              break;
          }
        }  
        else
        {
          company = false;
          Log.Error(msgPre + " timeout");
        }
      }


      return company;



    }


    /// <summary>
    /// Packs the 20-byte block into ten registers, high byte first, writes them to registerOut,
    /// then waits until the output mirror shows all ten. Any mismatch waits 15 ms and restarts the
    /// comparison at register 0, within CheckSend's own 100 ms budget. Returns false once that
    /// budget is spent.
    /// </summary>
    bool CheckSend(ushort registerOut, bool trace, byte[] send)
    {
      int saveOut = 0;
      ushort[] sendAr = new ushort[10];
      // send must hold exactly 20 bytes to fill the ten words; every caller in this file allocates
      // 20.
      for (int i = 0; i < send.Length; i += 2)
      {
        sendAr[saveOut] = (ushort)((send[i] << 8) + send[i + 1]);
        ++saveOut;
      }
      if (_modbus.WriteMultiRegister(1, registerOut, sendAr, trace))
      {
        int i = 0;
        int i2 = 100;
        while (i < 10)
        {
          if (sendAr[i] != ModbusOutput.GetValue(i + registerOut))
          {

            if (ComLoopTimeout(ref i2, 15))
              i = 0;
            else
              return false;
          }
          else
            ++i;
        }
      }
      return true;
    }


    void ClearBuffer(byte[] buffer, byte val)
    {
      for (int i = 0; i < buffer.Length; ++i)
        buffer[i] = val;
    }


    /// <summary>
    /// Sleeps the smaller of delay and delayStep, then subtracts delayStep. Returns false without
    /// sleeping once delay is zero or below. Example: a delay of 40 with a step of 15 sleeps 15, 15
    /// and 10 ms, leaving -5, and the fourth call returns false.
    /// </summary>
    static bool ComLoopTimeout(ref int delay, int delayStep)
    {
      if (delay > delayStep)
        Thread.Sleep(delayStep);
      else if (delay > 0)
        Thread.Sleep(delay);
      else
      {
        return false;
      }


      delay = delay - delayStep;
      return true;
    }





    /// <summary>
    /// Reads 0x40 registers from 0x2030 and copies them as text until the first null or
    /// non-positive value. The later entries of the 0x7d-long array stay null.
    /// </summary>
    public override string[] GetAllModules()
    {
      string[] newVal = new string[0x7d];
      DoubleN[] results = _modbus.ReadMulti(1, ReadFunctions.F3_Read_Holding_Registers, 0x2030, 0x40, false);

      for (int i = 0; i < results.Length; i++)
      {
        if ((results[i] == (DoubleN)(DummyClass)null) || !results[i].HasValueGT0)
          break;
        newVal[i] = results[i].Value.ToString();
      }
      return newVal;
    }


    /// <summary>
    /// Multiplies by the divisor first. Digital modules then turn the value into a bit mask for the
    /// whole module, and analog modules scale it. Other modules send the multiplied value
    /// unchanged.
    /// </summary>
    protected override double ConvertDoubleNToModbusValue(DoubleN value, ModbusPortConfigItem config,  PortConnector connector, BasicPortBaseMfc port)
    {
      value = (DoubleN)(value.Value * config.Divisor);
     
      if (port.Modul.Options.HasFlag(Lorralor.Assemble.Model.Modules.ModulSettings.IsDigital))
      {
        if (port.Trace)
          LogMfc.Debug("digital Convert: Value: " + value.ToString() + " get: " + CreateDigital(value > 0, port, config));
        // Any value above zero switches the pin on. The mask also carries the current state of the
        // other pins that share the output register.
        value = CreateDigital(value > 0, port, config);
        if (port.Trace)
          LogMfc.Debug("digital Convert: get: " + value.Value);

      }
      else if (port.Modul.Options.HasFlag(Lorralor.Assemble.Model.Modules.ModulSettings.IsAnalog))
      {
        double multi;
        // Sets the full-scale raw value for each module type; analog types not listed here use
        // 10000.
        switch ((ModulTypes)port.Modul.ModulType)
        {
          case ModulTypes.PhoenixAXLFAI2AO2:
            multi = 30000;
            break;

          case ModulTypes.PhoenixAXLSEAO4I420:
            multi = 16000;
            break;

          case ModulTypes.PhoenixAXLSEAI4U010:
          case ModulTypes.PhoenixAXLSEAO4U010:
          default:
            multi = 10000;
            break;
        }

        double multiplier = multi / (connector.Max - connector.Min);
        if (port.Trace)
          LogMfc.Debug("analog Convert: Value: " + value.ToString() + " Multi: " + multiplier);
        // Maps Min..Max linearly onto 0..full scale. Example: a full scale of 16000 with Min 4 and
        // Max 20 gives a multiplier of 1000, so a value of 12 becomes (12 - 4) × 1000 = 8000. A
        // Min equal to Max gives an infinite multiplier.
        value = (DoubleN)((value.Value - connector.Min) * multiplier);
        if (port.Trace)
          LogMfc.Debug("analog Convert: Value: " + value.Value);
      }
      return value.Value;
    }


    /// <summary>
    /// Reverses the write conversion. Digital values become 100 or 0 for the port's pin, analog
    /// values are mapped back into Min..Max, and RTD values are divided by 10. Every result is
    /// divided by the divisor last. Example: an RTD raw value of 235 with a divisor of 1 gives
    /// 23.5.
    /// </summary>
    protected override DoubleN ConvertModbusValueToDoubleN(DoubleN value, ModbusPortConfigItem config, PortConnector connector, BasicPortBaseMfc port)
    {
      if (port.Modul.Options.HasFlag(Lorralor.Assemble.Model.Modules.ModulSettings.IsDigital))
      {
        // The bit layout here is chosen by module type, while CreateDigital(bool, ...) picks it by
        // pin count for the other pins.
        if (port.Modul.ModulType == (ushort)ModulTypes.MOXAMB3180)
          value = GetDigitalResult3120(value, port.TempMAddress);
        else if (port.Modul.ModulType == (ushort)ModulTypes.MOXAMB3160 || port.Modul.ModulType == (ushort)ModulTypes.MOXAMB3170)
          value = GetDigitalResult(value, port.TempMAddress);
        else if (port.Modul.ModulType == (ushort)ModulTypes.MOXAMB3120 || port.Modul.ModulType == (ushort)ModulTypes.MOXAMB3121)
          value = GetDigitalResult_3160(value, port.TempMAddress);
        else
          LogMfc.Debug("Modul not defined: " + port.Modul.ModulType);
      }
      else if (port.Modul.Options.HasFlag(Lorralor.Assemble.Model.Modules.ModulSettings.IsAnalog))
      {
        if (port.Modul.ModulType == (ushort)ModulTypes.PhoenixAXLSEAO4I420)
        {
          // Inverse of the write scaling, with the same full scale per module type. Example:
          // 16000 with Min 0 and Max 10 maps raw 8000 to 5.
          double multi = 16000 / (connector.Max - connector.Min);
          value = (value / (DoubleN)multi) + connector.Min;
        }
        else if (port.Modul.ModulType != (ushort)ModulTypes.PhoenixAXLFAI2AO2)
        {
          double multi = 10000 / (connector.Max - connector.Min);
          value = (value / (DoubleN)multi) + connector.Min;
        }
        else
        {
          double multi = 30000 / (connector.Max - connector.Min);
          value = (value / (DoubleN)multi) + connector.Min;
        }
      }
      else if (port.Modul.Options.HasFlag(Lorralor.Assemble.Model.Modules.ModulSettings.IsRTD))
      {
        value = value / 10;
      }
      return (DoubleN)(value / (DoubleN)(double)config.Divisor);
    }

    /// <summary>
    /// Converts a raw reading and stores it on the connector. Custom temperature ports go through
    /// their scale table, then the offset is added, and the result is clamped or rejected by range.
    /// Example with Min 0, Max 100 and an upper tolerance of 5: 103 is stored as 100, while 106 is
    /// stored as BadValue. A reading without a value passes its null reason on unchanged.
    /// </summary>
    void SetConnectorValue(DoubleN readvalue, ModbusPortConfigItem config, PortConnector connector, BasicPortBaseMfc port,DoubleN offsetTemperatur)
    {

      if (readvalue.HasValue)
      {
        DoubleN value = ConvertModbusValueToDoubleN(readvalue, config, connector, port);
        var tempPort = port as TemperaturePortCustomMfc;
        if (tempPort != null && value.HasValue)
        {
          // A table needs at least two points. With fewer, the connector gets NoCalibration, and
          // no offset or range check follows.
          if (tempPort.ScaleList.Count > 1)
          {
            var newValue = tempPort.ScaleList.ConvertLine(value.Value, port.Current.DecimalPlaces);
            if (port.Trace)
              MsgMfc.SendTraceMessage(this, "Analog PRE-Value:" + newValue.Value + " readValue: " + value + ", change via Table");
            value = newValue;
          }
          else
          {
            value = NullReasons.NoCalibration;
            connector.SetValueFromPin(value, port.ReadBeforeWrite, true);
            return;
          }
        }

        if (port.Trace)
          LogMfc.Debug($"MA: {port.Modul.Address} PIN: {config.RegisterIDOblerioInput}  F: {config.FunctionRead} ConPin: {readvalue}  Min: {connector.Min} Max: {connector.Max} Val: {value}");




        // The comparison against a null DoubleN skips the offset for the direct reads, which pass
        // null.
        if (offsetTemperatur != (DummyClass)null && offsetTemperatur.HasValue)
        {
            value = value + offsetTemperatur.Value;
        }

        if (value > connector.Max || value < connector.Min)
        {
          if (value < connector.Min - connector.Port.OutOfRangeToleranceDown || value > connector.Max + connector.Port.OutOfRangeToleranceUp)
          {
            connector.SetValueFromPin(NullReasons.BadValue, port.ReadBeforeWrite);
            return;
          }
          if (value < connector.Min)
          {
            value = connector.Min;
            connector.SetValueFromPin(value, port.ReadBeforeWrite, true);
            return;
          }
          else if (value > connector.Max)
          {
            value = connector.Max;
            connector.SetValueFromPin(value, port.ReadBeforeWrite, true);
            return;
          }
        }
        else
        { connector.SetValueFromPin(value, port.ReadBeforeWrite, true); return; }
      }
      else if (connector != null)
        connector.SetValueFromPin(readvalue, port.ReadBeforeWrite, true);
    }

    /// <summary>
    /// Stores a plain value. A result that must stop marks the connector NoComunication. A value
    /// beyond the tolerance is marked BadValue and adds ValueOutOfRange to the result. A value
    /// inside Min..Max is stored. A value outside Min..Max but within the tolerance leaves the
    /// connector unchanged.
    /// </summary>
    ResultInfo SetConnectorValue(PortConnector connector, double value, ResultInfo result)
    {
      if (result.MustStop)
      {
        connector.SetValueFromPin(NullReasons.NoComunication, false);
        return result;
      }
      if (value < connector.Min || value > connector.Max)
      {
        if (value < connector.Min - connector.Port.OutOfRangeToleranceDown || value > connector.Max + connector.Port.OutOfRangeToleranceUp)
        {
          connector.SetValueFromPin(NullReasons.BadValue, false);
          result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.ValueOutOfRange, new string[] { value.ToString(), connector.Port.GetModulInfo() }, true));
        }
      }
      else
        connector.SetValueFromPin((DoubleN)value, false);

      return result;
    }


    public override void CreateIndexes(CommunicationInterface interf)
    {
      // generate a list of all Moduls managed by this communicationinterface
      List<AnyModulMfc> moduls = new List<AnyModulMfc>();
      foreach (AnyModulMfc modul in interf.Schema.ModulesMfc.Values)
      {
        // Collects the modules of this interface that belong to the matching hardware series.
        if (modul != null && modul.ConnectionObject.ID == interf.ID && modul.HWSerie == Assemble.Model.Modules.HWSeries.PhoenixAxioline)
          moduls.Add(modul);
      }
      if (moduls.Count > 0)
      {
        LogMfc.Debug("CreateIndexes with: " + moduls.Count + " Moduls ");
        // The IndexManager's maximum indexes then set how many registers the refresh thread polls.
        // With no matching module, the manager is left as it was.
        IndexManagerPhoenix.GenerateIndexes(moduls);

        LogMfc.Debug("CreateIndexes with: " + IndexManagerPhoenix.Cache.Count + " cached entries: ");
        foreach (string item in IndexManagerPhoenix.Cache)
          LogMfc.Debug(item);
      }
    }


    /// <summary>
    /// Treats the raw value as a pin mask and returns 100 when the bit for modulPin is set, 0
    /// otherwise. A pin outside the mapping gives None and therefore 0. The three variants differ
    /// only in the mapping helper they call.
    /// </summary>
    int GetDigitalResult(DoubleN value, ushort modulPin)
    {
      DigitalPins pins = (DigitalPins)(uint)(int)value.Value;
      DigitalPins pin = CreateDigital(DigitalPins.None, modulPin, true, false);
      if (pin != DigitalPins.None && (pins & pin) == pin)
        return 100;
      return 0;
    }

    int GetDigitalResult_3160(DoubleN value, ushort modulPin)
    {
      DigitalPins pins = (DigitalPins)(uint)(int)value.Value;
      DigitalPins pin = CreateDigital_3160(DigitalPins.None, modulPin, true, false);
      if (pin != DigitalPins.None && (pins & pin) == pin)
        return 100;
      return 0;
    }

    int GetDigitalResult3120(DoubleN value, ushort modulPin)
    {
      DigitalPins pins = (DigitalPins)(uint)(int)value.Value;
      DigitalPins pin = CreateDigital3120(DigitalPins.None, modulPin, true, false);
      if (pin != DigitalPins.None && (pins & pin) == pin)
        return 100;
      return 0;
    }



    /// <summary>
    /// Builds the whole output word for a write. First, each port of the module whose first config
    /// item uses the same output register adds its bit if its current value is above zero; this
    /// layout is picked by the module's pin count (8, 16 or 32). Then the target pin is added from
    /// count, with the layout picked by module type.
    /// </summary>
    ushort CreateDigital(bool count, BasicPortBaseMfc myPort, ModbusPortConfigItem modbusConfigItem)
    {

      DigitalPins result = DigitalPins.None;

      foreach (PortBaseMfc port in myPort.Modul.PortListMfc.Values)
      {
        BasicPortBaseMfc portMfc = (BasicPortBaseMfc)port;


        if (portMfc != null)
        {
          // Only the first config item of each port is compared with the target's output register.
          ModbusPortConfigItem configItem = ((IModbusPortConfig)portMfc).ModbusConfig.Items[0];
          if (modbusConfigItem.RegisterIDOblerioOutput == configItem.RegisterIDOblerioOutput)
          {
            if (myPort.Modul.PinCount == 8)
              result = CreateDigital(result, portMfc.TempMAddress, portMfc.Current.Value.HasValueGT0, myPort.Trace);
            if (myPort.Modul.PinCount == 16)
              result = CreateDigital_3160(result, portMfc.TempMAddress, portMfc.Current.Value.HasValueGT0, myPort.Trace);
            if (myPort.Modul.PinCount == 32)
              result = CreateDigital3120(result, portMfc.TempMAddress, portMfc.Current.Value.HasValueGT0, myPort.Trace);
            if (myPort.Trace)
              LogMfc.Debug("GetBitPos: " + portMfc.Name + " M: " + portMfc.Modul.Address + " Pin: " + portMfc.TempMAddress + " value: " + portMfc.Current.Value.HasValueGT0 + "-> digitalResult: " + result);
          }
        }
      }

      if (myPort.Modul.ModulType == (ushort)ModulTypes.MOXAMB3180)
        result = CreateDigital3120(result, myPort.TempMAddress, count, myPort.Trace);
      else if (myPort.Modul.ModulType == (ushort)ModulTypes.MOXAMB3160 || myPort.Modul.ModulType == (ushort)ModulTypes.MOXAMB3170)
        result = CreateDigital(result, myPort.TempMAddress, count, myPort.Trace);
      else if (myPort.Modul.ModulType == (ushort)ModulTypes.MOXAMB3120 || myPort.Modul.ModulType == (ushort)ModulTypes.MOXAMB3121)
        result = CreateDigital_3160(result, myPort.TempMAddress, count, myPort.Trace);
      else
        LogMfc.Debug("Modul not defined: " + myPort.Modul.ModulType);

      if (myPort.Trace)
      {
        LogMfc.Debug("1*GetBitPos: " + myPort.Name + " M: " + myPort.Modul.Address + " Pin: " + myPort.TempMAddress + " value: " + count + "--> " + result);
      }
      return (ushort)(int)result;
    }


    /// <summary>
    /// Maps module pins 1 to 8 one to one onto Pin1 to Pin8 and ORs that bit into trace when value
    /// is true. When value is false, the OR adds only bits already present, so trace comes back
    /// unchanged and a set bit is never cleared here. Pins outside 1 to 8 map to None and add
    /// nothing.
    /// </summary>
    private DigitalPins CreateDigital(DigitalPins trace, ushort modulPin, bool value, bool trag)
    {
      DigitalPins result = DigitalPins.None;
      switch (modulPin)
      {
        case 1:    result = DigitalPins.Pin1;    break;
        case 2:    result = DigitalPins.Pin2;    break;
        case 3:  result = DigitalPins.Pin3; break;
        case 4:  result = DigitalPins.Pin4; break;
        case 5:  result = DigitalPins.Pin5; break;
        case 6:  result = DigitalPins.Pin6; break;
        case 7:    result = DigitalPins.Pin7;    break;
        case 8:    result = DigitalPins.Pin8;    break;
      }
      
      if (value)
      {
        trace |= result;
      }
      else
      {
        trace |= (trace & result);
      }

      return (trace);
    }
    /// <summary>
    /// Follows the same rule with the two bytes swapped: module pins 9 to 16 become Pin1 to Pin8,
    /// and pins 1 to 8 become Pin9 to Pin16.
    /// </summary>
    private DigitalPins CreateDigital_3160(DigitalPins trace, ushort modulPin, bool value, bool trag)
    {
      DigitalPins result = DigitalPins.None;
      switch (modulPin)
      {
        case 9: result = DigitalPins.Pin1; break;
        case 10: result = DigitalPins.Pin2; break;
        case 11: result = DigitalPins.Pin3; break;
        case 12: result = DigitalPins.Pin4; break;
        case 13: result = DigitalPins.Pin5; break;
        case 14: result = DigitalPins.Pin6; break;
        case 15: result = DigitalPins.Pin7; break;
        case 16: result = DigitalPins.Pin8; break;
        case 1: result = DigitalPins.Pin9; break;
        case 2: result = DigitalPins.Pin10; break;
        case 3: result = DigitalPins.Pin11; break;
        case 4: result = DigitalPins.Pin12; break;
        case 5: result = DigitalPins.Pin13; break;
        case 6: result = DigitalPins.Pin14; break;
        case 7: result = DigitalPins.Pin15; break;
        case 8: result = DigitalPins.Pin16; break;
      }

      if (value)
      {
        trace |= result;
      }
      else
      {
        trace |= (trace & result);
      }

      return (trace);
    }


    /// <summary>
    /// Extends the swapped layout to 32 pins: 9 to 16 become Pin1 to Pin8, 1 to 8 become Pin9 to
    /// Pin16, 25 to 32 become Pin17 to Pin24, and 17 to 24 become Pin25 to Pin32.
    /// </summary>
    private DigitalPins CreateDigital3120(DigitalPins trace, ushort modulPin, bool value, bool trag)
    {
      DigitalPins result = DigitalPins.None;
      switch (modulPin)
      {
        case 9: result = DigitalPins.Pin1; break;
        case 10: result = DigitalPins.Pin2; break;
        case 11: result = DigitalPins.Pin3; break;
        case 12: result = DigitalPins.Pin4; break;
        case 13: result = DigitalPins.Pin5; break;
        case 14: result = DigitalPins.Pin6; break;
        case 15: result = DigitalPins.Pin7; break;
        case 16: result = DigitalPins.Pin8; break;
        case 1: result = DigitalPins.Pin9; break;
        case 2: result = DigitalPins.Pin10; break;
        case 3: result = DigitalPins.Pin11; break;
        case 4: result = DigitalPins.Pin12; break;
        case 5: result = DigitalPins.Pin13; break;
        case 6: result = DigitalPins.Pin14; break;
        case 7: result = DigitalPins.Pin15; break;
        case 8: result = DigitalPins.Pin16; break;
        case 25: result = DigitalPins.Pin17; break;
        case 26: result = DigitalPins.Pin18; break;
        case 27: result = DigitalPins.Pin19; break;
        case 28: result = DigitalPins.Pin20; break;
        case 29: result = DigitalPins.Pin21; break;
        case 30: result = DigitalPins.Pin22; break;
        case 31: result = DigitalPins.Pin23; break;
        case 32: result = DigitalPins.Pin24; break;
        case 17: result = DigitalPins.Pin25; break;
        case 18: result = DigitalPins.Pin26; break;
        case 19: result = DigitalPins.Pin27; break;
        case 20: result = DigitalPins.Pin28; break;
        case 21: result = DigitalPins.Pin29; break;
        case 22: result = DigitalPins.Pin30; break;
        case 23: result = DigitalPins.Pin31; break;
        case 24: result = DigitalPins.Pin32; break;
      }

      if (value)
      {
        trace |= result;
      }
      else
      {
        trace |= (trace & result);
      }

      return (trace);
    }
  }
}
