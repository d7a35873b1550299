using System;
using System.Text;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
	/// <summary>
	/// Converts the text on Current into its character codes on Values and back. OUTBYTES and
	/// OUTWORDS take the text on Current and give one byte, or two bytes high byte first as a word,
	/// per connector; INBYTES and INWORDS build Current from the connectors up to the first 0.
	/// Characters are ISO 8859-1, one byte each.
	/// </summary>
	public class TextPortMfc : VersionedLogicPortMfc, ISerializeMfc, IDisposable
	{
		public enum Connectors : byte { Current = 1, Freigabe = 2, Values = 32 }

		public PortConnector[] Values = new PortConnector[0];

		private static readonly Encoding TextEncoding = Encoding.GetEncoding(28591);

		public TextPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
			: base(fb, iFBAddress, PortTypes.Text)
		{
			Current = new PortConnector(this, 1, true, false, PortConnectorValueTypes.String);
			Current.IsImportantForLogic = true;
			ConnectorList.Add(Current);
			ConnectorCountChanged += onConnectorCountChanged;
			ConfigChanged += onConfigChanged;
			ConnectorCount = 8;
		}

		private bool IsTextInput
		{
			get { return ConfigType == (byte)TextPortTypes.OUTBYTES || ConfigType == (byte)TextPortTypes.OUTWORDS; }
		}

		private bool IsWords
		{
			get { return ConfigType == (byte)TextPortTypes.OUTWORDS || ConfigType == (byte)TextPortTypes.INWORDS; }
		}

		public override void Dispose()
		{
			ConnectorCountChanged -= onConnectorCountChanged;
			ConfigChanged -= onConfigChanged;
			DisposeConnectors(Values);
			base.Dispose();
		}

		private void onConnectorCountChanged(object sender)
		{
			ManageMultiPortConnector(ref Values, new CreateMultiPortConnector(CreateValue));
			ComputeResult();
		}

		private PortConnector CreateValue(int no)
		{
			PortConnector pc = new PortConnector(this, (byte)((byte)Connectors.Values + no), !IsTextInput, IsTextInput,
				new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0.0, IsWords ? 65535.0 : 255.0));
			pc.CanChangeLimits = false;
			pc.IsImportantForLogic = !IsTextInput;
			return pc;
		}

		/// <summary>
		/// The value connectors are built again for the new direction and range; Current turns the
		/// other way.
		/// </summary>
		private void onConfigChanged(object sender)
		{
			ushort count = ConnectorCount;
			ConnectorCount = 0;
			ConnectorList.Remove(Current);
			Current.IsInput = IsTextInput;
			Current.IsOutput = !IsTextInput;
			ConnectorList.Add(Current);
			ConnectorCount = count;
		}

		public override void ConnectorValueChanged(PortConnector connector)
		{
			ConnectorValueChanged(connector, connector.IsInput);
		}

		protected override void Compute()
		{
			int size = IsWords ? 2 : 1;
			if (IsTextInput)
			{
				byte[] bytes = Current.Value.HasValue ? TextEncoding.GetBytes(Current.Value.ToString()) : new byte[0];
				for (int i = 0; i < Values.Length; i++)
				{
					int value = 0;
					for (int j = 0; j < size; j++)
					{
						int k = i * size + j;
						value = (value << 8) | (k < bytes.Length ? bytes[k] : 0);
					}
					Values[i].Value = (DoubleN)(double)value;
				}
				return;
			}
			byte[] text = new byte[Values.Length * size];
			int length = 0;
			for (int i = 0; i < Values.Length && length == i * size; i++)
			{
				int value = Values[i].Value.HasValue ? (int)Values[i].Value.Value : 0;
				for (int j = size - 1; j >= 0; j--)
				{
					byte b = (byte)(value >> (8 * j));
					if (b == 0)
						break;
					text[length++] = b;
				}
			}
			Current.Value = new DoubleN(TextEncoding.GetString(text, 0, length));
			if (Trace)
			{
				MsgMfc.SendTraceMessage(this, "TextPort Current=" + Current.Value);
			}
		}
	}
}
