/*
 * Holds one voice command's text, answer, address, connection id, optional trigger value and
 * expert flag, and every setter raises PropertyChanged even when the value is unchanged. Serialize
 * writes a versioned binary record through SerializeMfc, and DeSerialize reads the same fields
 * back in the same order, so the two must change together. The Connector reference is never
 * serialized, and Dispose only drops that reference.
 */
using System;
using System.ComponentModel;
using System.IO;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.VoiceControl
{
	public class VoiceCommand : INotifyPropertyChanged, ISerializeMfc, IDisposable
	{
		private PortConnector connector;

		private string text = string.Empty;

		private string answer = string.Empty;

		private bool isExpert;

		private double? triggerValue;

		private ushort fbAddress;

		private byte conId;

		/// <summary>
		/// Record format version that Serialize writes first; DeSerialize accepts only 1.
		/// </summary>
		private byte version = 1;

		public PortConnector Connector
		{
			get
			{
				return connector;
			}
			set
			{
				connector = value;
			}
		}

		public bool IsExpert
		{
			get
			{
				return isExpert;
			}
			set
			{
				isExpert = value;
				OnPropertyChanged("IsExpert");
			}
		}

		public string Text
		{
			get
			{
				return text;
			}
			set
			{
				text = value;
				OnPropertyChanged("Text");
			}
		}

		public string Answer
		{
			get
			{
				return answer;
			}
			set
			{
				answer = value;
				OnPropertyChanged("Answer");
			}
		}

		public double? TriggerValue
		{
			get
			{
				return triggerValue;
			}
			set
			{
				triggerValue = value;
				OnPropertyChanged("TriggerValue");
			}
		}

		public ushort FBAddress
		{
			get
			{
				return fbAddress;
			}
			set
			{
				fbAddress = value;
				OnPropertyChanged("FBAddress");
			}
		}

		public byte ConId
		{
			get
			{
				return conId;
			}
			set
			{
				conId = value;
				OnPropertyChanged("ConId");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			// Field order: version, Text, Answer, FBAddress, ConId, trigger flag, the trigger
			// value only when the flag is set, then IsExpert.
			stream.WriteByte(version);
			stream.Write(serializer.SerializeString(Text));
			stream.Write(serializer.SerializeString(Answer));
			stream.Write(serializer.SerializeUshort(FBAddress));
			stream.WriteByte(ConId);
			stream.WriteByte(serializer.SerializeBoolToByte(TriggerValue.HasValue));
			if (TriggerValue.HasValue)
			{
				stream.Write(serializer.SerializeDouble(TriggerValue.Value));
			}
			stream.WriteByte(serializer.SerializeBoolToByte(IsExpert));
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// ReadByte returns -1 at end of stream, and the cast turns that into 255, so an empty
			// stream ends in NotSupportedException before any field is read.
			byte b = (byte)stream.ReadByte();
			if (b == 1)
			{
				Text = serializer.DeSerializeString(stream);
				Answer = serializer.DeSerializeString(stream);
				FBAddress = serializer.DeSerializeUshort(stream);
				ConId = (byte)stream.ReadByte();
				// When the flag byte is false no double follows, and TriggerValue keeps whatever
				// value it held before this call.
				if (serializer.DeSerializeBool(stream))
				{
					TriggerValue = serializer.DeSerializeDouble(stream);
				}
				IsExpert = serializer.DeSerializeBool(stream);
				return;
			}
			throw new NotSupportedException("Version is not supported for deserialization: " + b);
		}

		public void Dispose()
		{
			Connector = null;
		}

		public void RaisePropertyChanged(string propertyName)
		{
			OnPropertyChanged(propertyName);
		}

		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
