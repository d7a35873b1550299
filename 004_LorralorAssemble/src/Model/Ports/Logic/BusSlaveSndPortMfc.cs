/*
 * Sends the value of the Current connector to the schema's Modbus slave under the register in
 * RegisterID. It sends when Current changes, and again from a one-shot timer that is re-armed
 * after each send, so the value is repeated while nothing else goes out. The timer is armed when
 * the schema starts, and stopped when the schema stops or the port is disposed. The value-change
 * handler, the timer callback and ComputeResult all take LockObject. Serialization writes a
 * version byte and the register byte ahead of the base data.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
  /// <summary> Bus Slave Sender </summary>	
  public class BusSlaveSndPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable
	{
		#region Attributes

		private byte _ver = 1;

		#region RegisterID

		private byte rID;
		/// <summary>
		/// Modbus - RegisterID
		/// </summary>
		public byte RegisterID
		{
			get
			{
				return rID;
			}
			set
			{
				// Clamps the register into 1..100, so 150 is stored as 100 and 0 as 1.
				if (value > 100)
				{
					value = 100;
				}
        else if (value < 1)
        {
          value = 1;
        }
				rID=value;
			}
		}
		#endregion



		#endregion



		#region Constructor

		/// <summary>
		/// Bus Slave Snd Port
		/// </summary>
		/// <param name="fb">Builder</param>
		/// <param name="iFBAddress">FBAdresse des zugeordneten System FBs</param>
		public BusSlaveSndPortMfc(FunctionBlockMfc fb, ushort iFBAddress): base(fb, iFBAddress, PortTypes.BusSlaveSnd)
		{
			// The timer is built with period Infinite, so each Start fires the callback once;
			// OnTimerSendAlive re-arms it to keep the repeat going.
			timerSendAlive = new TimerMfc(new System.Threading.TimerCallback(OnTimerSendAlive), null, 10000, System.Threading.Timeout.Infinite);

			// The range -32768..32767 is the span of a signed 16-bit value, and the limits are
			// locked by CanChangeLimits.
			this.Current=new PortConnector(this,(byte)Connectors.Current,true,false,new PortConnectorValues(PortConnectorValueTypes.Number,0,-32768d,32767d));
			Current.Send2Flash=true;
			Current.CanChangeLimits = false;
			this.ConnectorList.Add(this.Current); 

			// Marks the schema as holding at least one slave port.
			FunctionBlock.Schema.HasSlavePorts=true;
		}

		#endregion

		public enum Connectors : byte
		{
			Current=1
		}

		private TimerMfc timerSendAlive; //schickt ein JBUS-Alive, falls kein besonders Kommunikation ansteht

		#region Methods
		public override void SchemaStarted()
		{
			base.SchemaStarted();
			timerSendAlive.Start(20000);
		}
		
		public override void SchemaStopping()
		{
			base.SchemaStopping(); 
			timerSendAlive.Stop();
		}

		/// <summary>
		/// Diposes all system resources used by this class
		/// </summary>
		public override void Dispose()
		{
			timerSendAlive.Stop();
			timerSendAlive.Dispose();
			base.Dispose();
		}

		public override void ConnectorValueChanged(PortConnector connector)
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				base.ConnectorValueChanged(connector);
        // Only changes of Current are sent. The timer is stopped before the send and restarted
        // after it, so the repeat send is pushed back behind each real send.
        if (ReferenceEquals(connector, Current))
          {
            timerSendAlive.Stop();
            ComputeResult();
            timerSendAlive.Start(10000);
          }
			}
			catch (Exception ex)
      {
        MsgMfc.SendCVCException(connector, ex);
      }
      finally
      {
        System.Threading.Monitor.Exit(this.LockObject);
      }
		}
		private void OnTimerSendAlive(object e)
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				// Repeats the last value and arms the next repeat.
				ComputeResult();
				timerSendAlive.Start(10000);
			}
			finally
			{
				System.Threading.Monitor.Exit(this.LockObject);
			}
		}

		public override void ComputeResult()
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				// A disposed port shuts its timer down instead of sending.
				if (IsDisposed)
				{
					timerSendAlive.Stop();
					timerSendAlive.Dispose();
				}
				else if (FunctionBlock.Schema.IsRunning)
				{
					// Nothing is sent while the schema has no Modbus slave.
					if (FunctionBlock.Schema.ModbusSlave != null)
						FunctionBlock.Schema.ModbusSlave.SendValue(RegisterID, this.Current);
				}
			}
			catch (Exception e)
      {
        MsgMfc.SendCRException(this, e);
      }
      finally
      {
        System.Threading.Monitor.Exit(this.LockObject);
      }
		}

		private void DoThisAlive(NetSndHost nh)
		{
		}
		#endregion

		#region Serializer

		/// <summary>
		/// FBiPortResource wird in binären Format serialisiert.
		/// </summary>
		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(_ver);
			// The field is written directly, so the byte is the stored register, not a re-clamped
			// value.
			stream.WriteByte(rID);
			base.Serialize(serializer, stream);
		}

		/// <summary>
		/// Lädt die Instanzdaten aus dem Stream
		/// </summary>
		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// ReadByte returns -1 at end of stream, which casts to 255 and ends in the
			// NotSupportedException.
			byte ver=(byte)stream.ReadByte();
			if (ver == 0x01)
			{
				// The register is read into the field directly, bypassing the 1..100 clamp of the
				// property.
				rID=(byte)stream.ReadByte();
				base.DeSerialize(serializer, stream);
			}
			else 
				throw new NotSupportedException("Data Format" + ver) ;
		}

		#endregion
	}
}
