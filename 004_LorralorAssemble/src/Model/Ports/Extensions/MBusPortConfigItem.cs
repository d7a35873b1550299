/*
 * Holds the M-Bus settings for one port item (Id, Unit, EnergyType, FunctionField, CField) and
 * stores them in a versioned binary format. SetSerializeCompatiblity picks the format that
 * Serialize writes: format 1 leaves out CField and format 2 includes it. DeSerialize accepts both
 * formats. IsEditable is not serialized.
 */
using Lorralor.Assemble.Model.Communication.MBus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using System;
using System.IO;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
	public class MBusPortConfigItem : ISerializeMfc
	{
		private bool _isEditable;
		private int _id;
		private Units _unit;
		private EnergyTypes _energyType;
		private FunctionFields _functionField;
		private CFields _cField;
		/// <summary>
		/// Set to 2 by default, so CField is written unless SetSerializeCompatiblity picks format
		/// 1.
		/// </summary>
		private byte _serializeVersion = 2 ;
		public bool IsEditable
		{
			get
			{
				return this._isEditable;
			}
			set
			{
				this._isEditable = value;
			}
		}
		public int Id
		{
			get
			{
				return this._id;
			}
			set
			{
				this._id = value;
			}
		}
		public Units Unit
		{
			get
			{
				return this._unit;
			}
			set
			{
				this._unit = value;
			}
		}
		public EnergyTypes EnergyType
		{
			get
			{
				return this._energyType;
			}
			set
			{
				this._energyType = value;
			}
		}
		public FunctionFields FunctionField
		{
			get
			{
				return this._functionField;
			}
			set
			{
				this._functionField = value;
			}
		}
		public CFields CField
		{
			get
			{
				return this._cField;
			}
			set
			{
				this._cField = value;
			}
		}
		public MBusPortConfigItem()
		{
			// These defaults remain when format 1 data, which has no CField, is read.
			this.IsEditable = true;
			this.CField = CFields.CFMU;
		}
		public void SetSerializeCompatiblity(SerializeVersion version)
		{
			// Only V312 selects format 1. Every other version selects format 2.
			switch (version)
			{
			case SerializeVersion.V312:
				this._serializeVersion = 1;
				break;
			case SerializeVersion.V32x:
			case SerializeVersion.V33x:
				this._serializeVersion = 2;
				break;
			case SerializeVersion.V400:
				this._serializeVersion = 2;
				break;
			default:
				this._serializeVersion = 2;
				break;
			}
		}
		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(this._serializeVersion);
			// Id and Unit are written as ints and the other fields as single bytes, in the order
			// DeSerialize reads them.
			stream.Write(serializer.SerializeInt(this.Id).AsSpan<byte>());
			stream.Write(serializer.SerializeInt((int)this.Unit).AsSpan<byte>());
			stream.Write(serializer.SerializeByte((byte)this.EnergyType).AsSpan<byte>());
			stream.Write(serializer.SerializeByte((byte)this.FunctionField).AsSpan<byte>());
			if (this._serializeVersion > 1)
			{
				stream.Write(serializer.SerializeByte((byte)this.CField).AsSpan<byte>());
			}
		}
		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// The byte fields are read directly from the stream. A format 1 read leaves CField
			// unchanged. Any other version byte, including 255 from end of stream, throws
			// NotSupportedException with that byte.
			byte b = (byte)stream.ReadByte();
			if (b != 1)
			{
				if (b == 2)
				{
					this.Id = serializer.DeSerializeInt(stream);
					this.Unit = (Units)serializer.DeSerializeInt(stream);
					this.EnergyType = (EnergyTypes)((byte)stream.ReadByte());
					this.FunctionField = (FunctionFields)((byte)stream.ReadByte());
					this.CField = (CFields)((byte)stream.ReadByte());
					return;
				}
			}
			else
			{
				this.Id = serializer.DeSerializeInt(stream);
				this.Unit = (Units)serializer.DeSerializeInt(stream);
				this.EnergyType = (EnergyTypes)((byte)stream.ReadByte());
				this.FunctionField = (FunctionFields)((byte)stream.ReadByte());
				return;
			}
			throw new NotSupportedException(ce.zs(1204943998) + b.ToString());
		}
	}
}
