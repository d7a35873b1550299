/*
 * Models two kinds of input port. A fast digital-input port keeps a boolean Current connector and
 * hands alarm handling to an AlarmBaseMfc built on that connector. On schemas above version 19 it
 * also adds an InterruptActive connector, and a change of that connector reconfigures the port. An
 * impulse port, derived from TemperaturePortMfc, turns raw counter readings into a running Total,
 * using TotStart as the reference from the previous reading. Both classes write a one-byte type ID
 * before base serialization and reject any other ID on read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lorralor.Assemble.Model.Compatibility;
using System.IO;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Oblerio;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Extentions;
using Lorralor.Assemble.Model.Ports.Extensions;
namespace Lorralor.Assemble.Model.Ports.Torvonix
{
  /// <summary>
  /// Fast digital-input port. Its TimedGetValue counts down from GetValueInterval between reads,
  /// and its connector changes are handled under two locks taken in a fixed order.
  /// </summary>
  public class FastDIPortMfc: BasicPortBaseMfc, ITimedGetValue, ISerializeMfc,  IAlarmBaseMfc, IDisposable, IModbusPortConfig, IInterruptMfc
 {
   // Variables
   protected AlarmBaseMfc _alarmBase;
   /// <summary>
   /// This class never assigns this field. ConnectorValueChanged passes changes of this connector
   /// to the base only, never to the alarm or config logic.
   /// </summary>
   public PortConnector Kalibri;
   /// <summary>
   /// InterruptActive is not listed here. It uses the literal connector ID 9 set in SetValuesV20.
   /// </summary>
   public enum Connectors : byte
   {
   Current = 1,   Kalibri = 7   
   };
   // Constructors
   public FastDIPortMfc(AnyModulMfc parent, UInt16 iMAddress, PortTypes portType)
   : base(parent, iMAddress, portType)
   {
   // Every constructor runs SetValues after the base constructor, so FunctionBlock.Schema and
   // ConnectorList are already available to it.
   SetValues();
   }
   // Migration: Ursprünglicher Konstruktor 1
   public FastDIPortMfc(AnyModulMfc parent, UInt16 iMAddress):
   base(parent, iMAddress, PortTypes.FastDIP)
   {
   SetValues();
   }
   // Constructors
   public FastDIPortMfc(FunctionBlockMfc fb, UInt16 iFBAddress)
   : base(fb, iFBAddress, PortTypes.FastDIP)
   {
   SetValues();
   }
   // Constructors
   public FastDIPortMfc(FunctionBlockMfc fb, UInt16 iFBAddress, PortTypes portType)
   : base(fb, iFBAddress, portType)
   {
   SetValues();
   }
   // Properties
   ModbusPortConfig _modbusConfig = new ModbusPortConfig();
   public ModbusPortConfig ModbusConfig
   {
         get { return _modbusConfig; }
   }
   /// <summary>
   /// Stays null unless SetValuesV20 ran, which happens on schema versions above 19 or when
   /// SetSerializeCompatiblity handles V500 or later.
   /// </summary>
   public PortConnector _interruptActive;
   /// <summary>
   /// Wird von IInterrupt gebraucht
   /// </summary>		
   public PortConnector InterruptActive
   {
   get
   {
   return _interruptActive;
   }
   }
   public object GetAlarmBase()
   {
   return _alarmBase;
   }
   /// <summary>
   /// Order matters here. SetValuesV20 must create InterruptActive before it is added to
   /// ConnectorList, or null would be added. _alarmBase is created last because it wraps Current.
   /// </summary>
   private void SetValues()
   {
     // This is the starting value of the TimedGetValue countdown, not a time unit the port
     // measures itself.
     GetValueInterval = 100;		
     Current = new PortConnector(this, (byte)Connectors.Current, false, true
     , new PortConnectorValues(PortConnectorValueTypes.Boolean, 0, 0d, 100d));
     Current.CanChangeLimits = false;
     Current.CanSend2Flash = false;
     if (FunctionBlock.Schema.VersionNumber > 19) SetValuesV20();
     ConnectorList.Add(Current);
     // This repeats the version check from SetValuesV20, so InterruptActive is only added when it
     // was created.
     if (FunctionBlock.Schema.VersionNumber > 19) ConnectorList.Add(InterruptActive);
     ConfigType = (byte)4;
     CanChangeConfig = true;
     _alarmBase = new AlarmBaseMfc(Current);
   }
   public override void SchemaStarted()
   {
     base.SchemaStarted();
     _alarmBase.SchemaStarted();
   }
   public override void SchemaStopping()
   {
   base.SchemaStopping();
     _alarmBase.SchemaStopping();
   }
   /// <summary>
   /// Disposes the alarm base and the interrupt connector before the base. Nulling _alarmBase makes
   /// later ConnectorValueChanged calls skip alarm forwarding through its null check.
   /// </summary>
   public override void Dispose()
   {
     _alarmBase.Dispose();
     _alarmBase = null;
     DisposeConnector(ref _interruptActive);
     base.Dispose();
   }
   public override void OnFreigabeChanged()
   {
     // The lock is entered through MonitorExt.Enter2 and released with Monitor.Exit in the finally
     // block, so it is freed even if the alarm base throws.
     MonitorExt.Enter2(LockObject, this);
     try
   {
     base.OnFreigabeChanged();
     _alarmBase.OnFreigabeChanged();
   }
     finally
   {
     Monitor.Exit(LockObject);
   }
   }
   /// <summary>		
   /// Invoked when a connector within the port fires an events that it was changed in its value
   /// <param name="connector">Connector that has been changed</param>		
   /// </summary>	
   public override void ConnectorValueChanged(PortConnector connector)
   { 
     // Takes the port lock first and the module connection lock second; the finally block releases
     // them in reverse order.
     MonitorExt.Enter2(LockObject, this);
     MonitorExt.Enter2(Modul.ConnectionObject.LockObject, this);
       try
   {
       base.ConnectorValueChanged(connector);
       if (connector != Kalibri
       ) {             
       // A change of InterruptActive rewrites the port configuration instead of going to the alarm
       // logic.
       if (connector == _interruptActive)
       {
       SetPortConfig();
       }
       else if (_alarmBase != null)
       {
       _alarmBase.ConnectorValueChanged(connector);
       }
       }
   }
      catch (Exception ex)
   {
   // Exceptions are reported through MsgMfc and not rethrown, so callers do not see a failed
   // change.
   MsgMfc.SendCVCException(connector, ex);
   }
      finally
   {
   Monitor.Exit(Modul.ConnectionObject.LockObject);
   Monitor.Exit(LockObject);
   }
   } 
   /// <summary>
   /// Triggers the next timer interval
   /// </summary>
   public override bool TimedGetValue()
   {
     // Returns false when there is no module, the port is unavailable or not enabled, or the
     // interval is 0, which turns timed reading off.
     if (Modul == null) return false;
   if (IsNotAvailable) return false;
   if (!FreigabeEIC) return false;
   bool b = false;
   if ((GetValueInterval == 0)) return b;
   // Immediately get first values, then decrement time and as soon as the time is elapsed it is read
   if ((_getTimedValueCount < 2))
   {
       // A count below 2 means the countdown has finished, since it ends at 1. Reloading before
       // the read restarts the cycle. The read result is returned, while countdown calls return
       // true.
       _getTimedValueCount = GetValueInterval; // Reset timer
       b = GetPortValue(); // Read variable
   }
   else
   {
       b = true;
       // Oblerio ports step 20 per call and other ports step 50. Example: with interval 100 on a
       // non-Oblerio port the count goes read, 50, 0, read, so every third call reads. On Oblerio it
       // goes 100, 80, 60, 40, 20, 0, so every sixth call reads.
       if (Modul.ComPort is OblerioComPort || Modul.ComPort is OblerioModbusComPort)
       {
           if (_getTimedValueCount < 20)
           {
               // A remainder smaller than the step ends at 1 rather than 0, so the next call
               // reads. With interval 110 on a non-Oblerio port: read, 60, 10, 1, read.
               _getTimedValueCount = 1;
           }
           else
           {
               _getTimedValueCount -= 20;
           }
       }
       else
       {
           if (_getTimedValueCount < 50)
           {
               _getTimedValueCount = 1;
           }
           else
           {
               _getTimedValueCount -= 50;
           }
       }
   }
   return b;
   }
   /// <summary>
   /// Creates the interrupt connector with ID 9, value 0 and flash storage on. It does not add it
   /// to ConnectorList; callers do that.
   /// </summary>
   private void SetValuesV20()
   {
     _interruptActive = new PortConnector(this, (byte)9, false, false, PortConnectorValueTypes.Boolean);
     _interruptActive.CanChangeLimits = false;
     _interruptActive.Send2Flash = true;
     _interruptActive.Value = (DoubleN)((double)0);
   }
   /// <summary>
   /// The port serilized with different versions and therefor older versions must remove new feature connectors from the connector list.
   /// On the other side newer versions so be sure that the connectors are instanziated.
   /// </summary>        
   public override void SetSerializeCompatiblity(SerializeVersion version)
   {
     base.SetSerializeCompatiblity(version);
     // Data older than V500 has no interrupt connector, so it is removed. V500 and later recreate
     // it when it is missing.
     if (version < SerializeVersion.V500)
     {
       RemoveNewFeatureConnector(ref _interruptActive);
     }
     else if (version <= SerializeVersion.V500)
     {
       if (InterruptActive == null)
       {
         SetValuesV20();
         ConnectorList.Add(InterruptActive);
       }
     }
     else
     {
       if (InterruptActive == null)
       {
         SetValuesV20();
         ConnectorList.Add(InterruptActive);
       }
     }
   }
   /// <summary>
   /// Type ID 1 is written before the base data, and DeSerialize expects the same byte.
   /// </summary>
   byte _typeID = (byte)0x1;   
   public void Serialize(SerializeMfc serializer, Stream stream)
   {
       stream.WriteByte(_typeID);
       base.Serialize(serializer, stream);
   }    
   public void DeSerialize(SerializeMfc serializer, Stream stream)
   {
       // ReadByte returns -1 at end of stream, which casts to 255 and so raises
       // NotSupportedException like any other unknown ID.
       byte b = (byte)stream.ReadByte();
       if (b == 1)
       {
           base.DeSerialize(serializer, stream);
       }
       else
       {
           throw new NotSupportedException("Version is not supported: " + b.ToString());
       }
   }
 }// class FastDIPortMfc
 /// <summary>
 /// Impulse port that adds Total and TotStart counters, limited to 0..2147483647, and a Reset flag
 /// connector. ConfigType 5 switches Current to a plain counter number.
 /// </summary>
 public class ImpulsPortMfc: TemperaturePortMfc, ITimedGetValue, ISerializeMfc,  IDisposable, IModbusPortConfig
 {
   // Variables
   public enum Connectors : byte
   {
   Current = 1,   Total = 11,   TotStart = 16,   Reset = 19   
   };
   public PortConnector Total;
   public PortConnector TotStart;
   public PortConnector Reset;
   /// <summary>
   /// When true, the next Total_Impulse starts Total from the current reading instead of adding to
   /// it, then clears this flag and Reset.
   /// </summary>
   public bool Resetted = false;
   // Constructors
   public ImpulsPortMfc(AnyModulMfc parent, UInt16 iMAddress, PortTypes portType)
   : base(parent, iMAddress, portType)
   {
   SetValues();
   }
   public ImpulsPortMfc(FunctionBlockMfc fb, UInt16 iFBAddress, PortTypes portType)
   : base(fb, iFBAddress, portType)
   {
   SetValues();
   }
   public ImpulsPortMfc(AnyModulMfc parent, UInt16 iMAddress):
   base(parent, iMAddress, PortTypes.ImpulsP)
   {
   SetValues();
   }
   // Constructors
   public ImpulsPortMfc(FunctionBlockMfc fb, UInt16 iFBAddress)
   : base(fb, iFBAddress, PortTypes.ImpulsP)
   {
   SetValues();
   }
   // Properties
   ModbusPortConfig _modbusConfig = new ModbusPortConfig();
   public ModbusPortConfig ModbusConfig
   {
         get { return _modbusConfig; }
   }
   private void SetValues()
   {
   // Total ConID = 11
   // Initialize properties
   Total = new PortConnector(this, (byte)Connectors.Total, false, true
   , new PortConnectorValues(PortConnectorValueTypes.Counter, 0, 0d, 2147483647d));
   Total.IsOutput = false;
   Total.CanChangeLimits = false;
   Total.Send2Flash = true;
   // TotStart ConID = 16
   // Initialize properties
   TotStart = new PortConnector(this, (byte)Connectors.TotStart, false, true
   , new PortConnectorValues(PortConnectorValueTypes.Counter, 0, 0d, 2147483647d));
   TotStart.IsOutput = false;
   TotStart.CanChangeLimits = false;
   TotStart.Send2Flash = true;
   // Reset ConID = 19
   // Initialize properties
   Reset = new PortConnector(this, (byte)Connectors.Reset, false, false
   , PortConnectorValueTypes.Boolean);
   Reset.CanChangeLimits = false;
   // Reset starts at its minimum, which Total_Impulse restores after a reset has been applied.
   Reset.Value = Reset.Min;
   // Configure connector list	
   ConnectorList.Add(Total);
   ConnectorList.Add(TotStart);
   ConnectorList.Add(Reset);
   DisableInterrupt();
   }
   public override void Dispose()
   {
   DisposeConnector(ref Total);
   DisposeConnector(ref TotStart);
   DisposeConnector(ref Reset);
   base.Dispose();
   }
   /// <summary>
   /// A complete reset goes to the base. A partial reset clears dynamic connectors only while
   /// FreigabeExt is set, and skips Total and TotStart so the accumulated count survives.
   /// </summary>
   public override void ResetValues(bool complete)
   {
   if (complete)
   {
   base.ResetValues(complete);
   }
   else
   {
   if (Trace)
   {
   MsgMfc.SendMessage(this, SystemMessageId.ResetOutput);
   }
   if (FreigabeExt)
   {
   for (int i = 0; i < ConnectorList.Count; i++)
   {
   PortConnectorEntry entry = ConnectorList.Get(i);
   if (entry.Connector.IsDynamicValue && entry.Connector.ConID != (byte)Connectors.Total && entry.Connector.ConID != (byte)Connectors.TotStart)
   {
   // Dynamic values are set to null-reason 0 rather than a number.
   entry.Connector.Value = (DoubleN)((NullReasons)0);
   }
   }
   }
   }        
   }
   /// <summary>
   /// ConfigType 5 turns Current into a number range, makes Total an output, switches off alarms
   /// and calibration, and lists Reset. Any other type uses the base settings and drops Reset from
   /// the list.
   /// </summary>
   protected override void SetTypeProperties()
   {
   if (ConfigType == 5)        
   {
   Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0d, 2147483647d, 0, true);
   Total.IsOutput = true;
   _alarmBase.Deactivate();
   DisableKalibri();
   ConnectorList.Add(Reset);
   }
   else
   {
   Total.IsOutput = false;
   base.SetTypeProperties();
   ConnectorList.Remove(Reset);
   }
   }
   /// <summary>
   /// Adds the newest raw reading to Total and returns the increase. Example: Total 100, TotStart
   /// 40, reading 55 gives Total 115, delta 15 and TotStart 55. With reading 10, below TotStart 40,
   /// the count is taken as restarted: Total 110, delta 10. When ri.CanContinue is false, nothing
   /// is written and 0 is returned.
   /// </summary>
   internal double Total_Impulse(ResultInfo ri, double impuls)
   {
   double result;
   double delta = 0d;
   if (ri.CanContinue)
   {
       if (Resetted)
       {
           // Zähler wurde bereits zurückgesetzt
           Resetted = false;
           // After a reset, Total equals the reading itself, and the delta is that same reading.
           result = impuls;
           delta = impuls;
           Reset.Value = Reset.Min;
           if (Trace)
           {
               MsgMfc.SendTraceMessage(this, "Delta: " + result.ToString());
           }
       }
       else
       {
           result = 0d;
           if (Total.Value.HasValue)
           {
               result = Total.Value.Value;
           }
           if (TotStart.Value.HasValue)
           {
               if (TotStart.Value.Value > impuls)
               {
                   // akt. Zählerwert ist kleiner als der Ref.Wert, demnach wurde der akt. Zählerstand noch nicht gelesen und dem Total hinzugefügt
                   result += impuls;
                   delta = impuls;

                   if (Trace)
                   {
                       MsgMfc.SendTraceMessage(this, "Delta = " + result.ToString() + "  Neu = " + TotStart.Value.Value.ToString() + "  Alt = " + impuls.ToString());
                   }
               }
               else
               {
                   // Normal case: only the part counted since the last stored reading is added.
                   result += (impuls - TotStart.Value.Value);
                   delta = impuls - TotStart.Value.Value;
                   if (Trace && delta != 0)
                   {
                       MsgMfc.SendTraceMessage(this, "Delta = " + result.ToString() + "  Neu = " + TotStart.Value.Value.ToString() + "  Alt = " + impuls.ToString());
                   }
               }
           }
           else
           {
               // With no reference stored yet, the whole reading counts as new.
               result += impuls;
               delta = impuls;
               if (Trace)
               {
                   MsgMfc.SendTraceMessage(this, "Total = " + result.ToString() + " Puls = " + impuls.ToString());
               }
           }
       }
       // Total and TotStart are both written with ReadBeforeWrite, and TotStart becomes the
       // reference for the next call.
       Total.SetValueFromPin(result, ReadBeforeWrite);
       // Startwert auf den aktuellen Wert des Zählers setzen
       TotStart.SetValueFromPin(impuls, ReadBeforeWrite);
   }
   return delta;
   }   
   /// <summary>
   /// Type ID 1 precedes the base data, and DeSerialize rejects any other byte, including the 255
   /// that an empty stream gives.
   /// </summary>
   byte _typeID = (byte)0x1;   
   public void Serialize(SerializeMfc serializer, Stream stream)
   {
       stream.WriteByte(_typeID);
       base.Serialize(serializer, stream);
   }    
   public void DeSerialize(SerializeMfc serializer, Stream stream)
   {
       byte b = (byte)stream.ReadByte();
       if (b == 1)
       {
           base.DeSerialize(serializer, stream);
       }
       else
       {
           throw new NotSupportedException("Version is not supported: " + b.ToString());
       }
   }
 }// class ImpulsPortMfc
}
