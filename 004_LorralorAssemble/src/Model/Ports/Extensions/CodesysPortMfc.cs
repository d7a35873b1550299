/*
 * Drives a port on a module or function block through the module's communication port. A fixed
 * Current connector reports the outcome of the last exchange, 100 after success and 0 after
 * failure or a busy read. A variable list of multi connectors, numbered from 32, is built from a
 * CodesysPortConfig whose items give each connector's direction, type and limits. An input change
 * is written through the base SetPortValue, or, if a read is in progress, marked pending in
 * _manual and sent after the next received response in GetPortValue. Each exchange holds the port
 * lock first, then the module's connection lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
   /// <summary>
   /// MultiInputs starts as an empty array and is rebuilt through the ConnectorCountChanged handler
   /// whenever a loaded config sets a different count.
   /// </summary>
   public class CodesysPortMfc : BasicPortBaseMfc, ITimedGetValue, ISerializeMfc, IDisposable
   {
      /// <summary>
      /// True while an input change still has to be written: set when the change arrives during a
      /// read or when the base write fails, cleared once a later base write succeeds.
      /// </summary>
      private bool _manual;
      /// <summary>
      /// Written as the first byte by Serialize; DeSerialize accepts only the value 1.
      /// </summary>
      private byte _serializeVersion =1;
      private CodesysPortConfig _config = new CodesysPortConfig();
      /// <summary>
      /// One connector per config item, index n getting connector number 32 + n, kept in step with
      /// _config by the count handler and UpdateConnectorCount.
      /// </summary>
      public PortConnector[] MultiInputs = new PortConnector[0];

      #region Constructor / Init

      public CodesysPortMfc(AnyModulMfc parent, ushort iMAddress, PortTypes portType)
         : base(parent, iMAddress, portType)
      {
         InitPort();
      }
      public CodesysPortMfc(AnyModulMfc parent, ushort iMAddress)
         : base(parent, iMAddress, PortTypes.CodesysPort)
      {
         InitPort();
      }
      public CodesysPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
         : base(fb, iFBAddress, PortTypes.CodesysPort)
      {
         InitPort();
      }
      public CodesysPortMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
         : base(fb, iFBAddress, portType)
      {
         InitPort();
      }

      public override bool Trace
      {
         get
         {
            return base.Trace;
         }
         // Also passes the flag to the module's communication port, if there is one, so its
         // traffic is traced together with this port.
         set
         {
            if (Modul != null && Modul.ComPort != null) Modul.ComPort.Trace = value;
            base.Trace = value;
         }
      }

      #endregion

      public CodesysPortConfig Config
      {
         get
         {
            return _config;
         }
      }

      #region Public Methods
      /// <summary>
      /// Connector numbers on this port; multi connector n gets MultiInputs + n, so the item at
      /// index 2 gets 34.
      /// </summary>
      public enum Connectors : byte
      {
         Current = 1,
         Freigabe = 2,
         MultiInputs = 32
      }

      /// <summary>
      /// Current is an output-only boolean that starts at its minimum and is not sent to flash; the
      /// handler is subscribed before ConnectorCount is set so that a count change reaches it.
      /// </summary>
      private void InitPort()
      {
         CanChangeConfig = false;

         Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Boolean);
         Current.CanChangeLimits = false;
         Current.Value = (DoubleN)Current.Min;
         Current.CanSend2Flash = false;
         ConnectorList.Add(Current);

         ConnectorCountChanged += CodesysPortMfc_ConnectorCountChanged;
         ConnectorCount = 0;
      }

      public override void SchemaStarted()
      {
         base.SchemaStarted();
      }

      public override void SchemaStopping()
      {
         base.SchemaStopping();

         ResetPort();
      }

      /// <summary>
      /// Unsubscribes the count handler before disposing the multi connectors and the base, so no
      /// later count change rebuilds MultiInputs.
      /// </summary>
      public override void Dispose()
      {
         ConnectorCountChanged -= CodesysPortMfc_ConnectorCountChanged;

         DisposeConnectors(MultiInputs);
         base.Dispose();
      }

      #endregion

      #region Not Public Methods

      public override void OnFreigabeChanged()
      {
         lock (LockObject)
         {
            base.OnFreigabeChanged();
         }
      }

      /// <summary>
      /// For input connectors, writes the new value at once unless a read is running; any exception
      /// is reported for the connector instead of being thrown.
      /// </summary>
      public override void ConnectorValueChanged(PortConnector connector)
      {
         lock (LockObject)
         {
            // Same nesting as in GetPortValue and SetPortValue: port lock first, then the module's
            // connection lock; without a module the port lock is entered again, which Monitor
            // allows on the same thread.
            lock (Modul != null ? (object)Modul.ConnectionObject.LockObject : LockObject)
            {
               try
               {
                  base.ConnectorValueChanged(connector);
                  if (connector.IsInput)
                  {
                     if (_isReading) //Die Antwort kommt in der Queue zurück und ändert damit das anliegende Signal.
                     {
                        // Only marks the write as pending; GetPortValue sends it after the next
                        // received response.
                        _manual = true;
                        if (Trace) MsgMfc.SendTraceMessage(this, "ConnectorValueChanged, Port busy!");
                     }
                     else
                     {
                        // A false result from the base write leaves _manual set, so the next
                        // successful GetPortValue tries again.
                        _manual = !base.SetPortValue();
                        if (_manual)
                           Current.Value = 0;
                        else
                           Current.Value = 100;

                        if (Trace) MsgMfc.SendTraceMessage(this, "ConnectorValueChanged, Manuelles Ansteuern=" + (_manual ? "Ein" : "Aus"));
                     }
                  }
               }
               catch (Exception ex)
               {
                  MsgMfc.SendCVCException(connector, ex);
               }
            }
         }
      }

      /// <summary>
      /// On a received response a pending manual write is sent and Current follows its result; with
      /// nothing pending Current becomes 100, and a poll that fails or is still reading sets 0.
      /// Without a module or communication port nothing happens. The result is always false, so
      /// callers see the outcome only in Current.
      /// </summary>
      public override bool GetPortValue()
      {
         lock (LockObject)
         {
            lock (Modul != null ? (object)Modul.ConnectionObject.LockObject : LockObject)
            {
               #region Check all

               #region MODBUS TCP Master

               if (Modul != null && Modul.ComPort != null)
               {
                  if (base.GetPortValue())                  //Wenn bereit, kommando gesendet, dann warte auf Antwort....
                  {
                     if (Trace) MsgMfc.SendTraceMessage(this, "GetPortValue, Response received..>");
                     if (_manual)
                     {
                        //Die Antwort muss verarbeitet werden...
                        _manual = !base.SetPortValue();
                        if (_manual)
                           Current.Value = 0;
                        else
                           Current.Value = 100;
                        if (Trace) MsgMfc.SendTraceMessage(this, "GetPortValue, Manuelles Ansteuern=" + (_manual ? "Ein" : "Aus"));
                     }
                     else
                     {
                        Current.Value = 100;
                     }
                  }
                  else
                  {
                     //Ein fehler ist aufgetreten.....
                     Current.Value = 0;
                     if (Trace) MsgMfc.SendTraceMessage(this, "GetPortValue, wird gerade gelesen!");
                  }
               }
               #endregion
               #endregion
               return false;
            }
         }
      }

      /// <summary>
      /// Mirrors the base write in Current (100 on success, 0 on failure), does nothing without a
      /// module or communication port, and always returns false.
      /// </summary>
      public override bool SetPortValue()
      {
         lock (LockObject)
         {
            lock (Modul != null ? (object)Modul.ConnectionObject.LockObject : LockObject)
            {
               #region Check all

               #region MODBUS TCP Master

               if (Modul != null && Modul.ComPort != null)
               {
                  if (base.SetPortValue())
                     Current.Value = 100;
                  else
                     Current.Value = 0;
               }
               #endregion
               #endregion
               return false;
            }
         }
      }
      private void ResetPort()
      {
      }
      #endregion

      #region Timed Commands

      /// <summary>
      /// Enqueues the command on the module's connection queue at the current time in ticks with
      /// this port's trace flag; null commands and ones already queued are ignored.
      /// </summary>
      private void TimedCommand_CmdEnqueued(TimedCommandItem c)
      {
         if (c == null || c.InQueue) return;

         c.Trace = Trace;
         Modul.ConnectionObject.CommandQueue.EnqueueTicks(c, DateTime.Now.Ticks);
      }

      #endregion
      #region Multi Ports

      private void CodesysPortMfc_ConnectorCountChanged(object sender)
      {
         ManageMultiPortConnector(ref MultiInputs, CreateMultiConnector);
      }

      /// <summary>
      /// Builds connector n from _config.Items[n]: boolean items get limits 0 to 100 with no
      /// decimals, others the item's Min, Max and DecimalPlaces; AlternateValueTypes holds only the
      /// chosen type.
      /// </summary>
      private PortConnector CreateMultiConnector(int n)
      {
         CodesysPortConfigItem cpci = _config.Items[n];

         // The number is computed in byte arithmetic, so n = 224 wraps to 0.
         MultiConnector c = new MultiConnector(cpci, this, (byte)((byte)Connectors.MultiInputs + n),
                                          cpci.IsInput, cpci.IsOutput,
                                          PortConnectorValueTypes.Number);
         c.CanChangeLimits = false;
         if (cpci.IsBoolean)
         {
            c.SetValueTypeOrLimits(PortConnectorValueTypes.Boolean, 0, 100, 0, true);
            c.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Boolean };
         }
         else
         {
            c.SetValueTypeOrLimits(PortConnectorValueTypes.Number, cpci.Min, cpci.Max, cpci.DecimalPlaces, true);
            c.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
         }

         return c;
      }

      /// <summary>
      /// Keeps the given object itself as _config, so later edits to it or a later DeSerialize act
      /// on the same instance.
      /// </summary>
      public void LoadCodesysConfig(CodesysPortConfig config)
      {
         _config = config;
         UpdateConnectorCount();
      }
      /// <summary>
      /// The fresh config is assigned only after deserializing succeeds, so an exception leaves
      /// _config and the connectors unchanged.
      /// </summary>
      public override void LoadConfig(byte[] pConfig)
      {
         CodesysPortConfig config=new CodesysPortConfig();
         using (MemoryStream m = new MemoryStream(pConfig))
         {
            FunctionBlock.Serializer.DeSerialize(m, config);
         }
         _config = config;
         UpdateConnectorCount();
      }

      private void UpdateConnectorCount()
      {
         // Setting the count fires ConnectorCountChanged only when it differs, and even then the
         // existing connectors are kept, so each kept connector is given its new config item, its
         // direction and, through UpdateConnectors, its type and limits.
         ConnectorCount = (ushort)_config.Array.Length;
         // Indexes are matched one to one, so _config.Items must be at least as long as
         // MultiInputs.
         for (int i = 0; i < MultiInputs.Length; i++)
         {
            MultiConnector c = (MultiConnector)MultiInputs[i];
            c.ConfigItem = _config.Items[i];
            c.IsInput = c.ConfigItem.IsInput;
            c.IsOutput = c.ConfigItem.IsOutput;
         }
         UpdateConnectors();
      }

      /// <summary>
      /// Reapplies type and limits from each connector's current item by the same rules as
      /// CreateMultiConnector; this class subscribes to no item changes, so callers must run it
      /// after editing items in place.
      /// </summary>
      public void UpdateConnectors()
      {
         foreach (MultiConnector c in MultiInputs)
         {
            CodesysPortConfigItem d = c.ConfigItem;
            if (d.IsBoolean)
            {
               c.SetValueTypeOrLimits(PortConnectorValueTypes.Boolean, 0, 100, 0, true);
               c.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Boolean };
            }
            else
            {
               c.SetValueTypeOrLimits(PortConnectorValueTypes.Number, d.Min, d.Max, d.DecimalPlaces,true);
               c.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
            }
         }
      }

      /// <summary>
      /// Setting the same count does nothing, which is why UpdateConnectorCount retypes existing
      /// connectors itself.
      /// </summary>
      public override ushort ConnectorCount
      {
         get
         {
            return base.ConnectorCount;
         }
         set
         {
            if (value != _connectorCount)
            {
               _connectorCount = value;
               SignalConnectorCountChanged();
            }
         }
      }

      #endregion
      public override void SetSerializeCompatiblity(SerializeVersion version)
      {
         base.SetSerializeCompatiblity(version);
      }

      /// <summary>
      /// Layout: version byte, the config through the serializer, then the base port data;
      /// DeSerialize reads the same order.
      /// </summary>
      public void Serialize(SerializeMfc serializer, Stream stream)
      {
         stream.WriteByte(_serializeVersion);
         serializer.Serialize(stream, _config);
         base.Serialize(serializer, stream);
      }

      /// <summary>
      /// Fills the existing _config in place rather than replacing it, and leaves the connector
      /// list as it is.
      /// </summary>
      public void DeSerialize(SerializeMfc serializer, Stream stream)
      {
         // ReadByte returns -1 at end of stream, which becomes 255 here and is rejected as
         // unsupported.
         byte i = (byte)stream.ReadByte();
         if (i == 1)
         {
            serializer.DeSerialize(stream, _config);
            base.DeSerialize(serializer, stream);
         }
         else
            throw new NotSupportedException("DeSerialize, unsupported version:" + i);
      }
      /// <summary>
      /// Keeps a reference to its config item (the one it was built from, or the one a later config
      /// gives it) so later limit updates can read it.
      /// </summary>
      internal sealed class MultiConnector : PortConnector
      {
         /// <summary>
         /// Set at construction and replaced by UpdateConnectorCount when a new config arrives.
         /// </summary>
         private CodesysPortConfigItem _configItem;
         public MultiConnector(CodesysPortConfigItem portConfigItem, PortBaseMfc parent, byte n, bool isInput, bool isOutput, PortConnectorValueTypes valueType)
            : base(parent, n, isInput, isOutput, valueType)
         {
            _configItem = portConfigItem;
         }
         public MultiConnector(CodesysPortConfigItem portConfigItem, PortBaseMfc parent, byte n, bool isInput, bool isOutput, PortConnectorValues values)
            : base(parent, n, isInput, isOutput, values)
         {
            _configItem = portConfigItem;
         }

         public CodesysPortConfigItem ConfigItem
         {
            get
            {
               return _configItem;
            }
            set
            {
               _configItem = value;
            }
         }
      }
   }
}
