using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
	/// <summary>
	/// Converts a colour between its channels Red, Green, Blue (and White), 0..255 each, and one
	/// number on Current. INRGB packs the channel inputs into Current as 0xRRGGBB; INWORD splits a
	/// 16 bit RGB565 word on Current; INCUR splits 0xRRGGBB on Current; CUR2RGBW splits 0xRRGGBB and
	/// moves the common part of the three channels to White.
	/// </summary>
	public class ColorPortMfc : VersionedLogicPortMfc, ISerializeMfc, IDisposable
	{
		public enum Connectors : byte
		{
			Current = 1,
			Freigabe,
			Red = 11,
			Green,
			Blue,
			White
		}

		public PortConnector Red;
		public PortConnector Green;
		public PortConnector Blue;
		public PortConnector White;

		public ColorPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
			: base(fb, iFBAddress, PortTypes.Color)
		{
			Current = new PortConnector(this, 1, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0.0, 16777215.0));
			Current.CanChangeLimits = false;
			Current.IsImportantForLogic = true;
			Red = CreateChannel(11, true);
			Green = CreateChannel(12, true);
			Blue = CreateChannel(13, true);
			White = CreateChannel(14, false);
			ConnectorList.Add(Current);
			ConnectorList.Add(Red);
			ConnectorList.Add(Green);
			ConnectorList.Add(Blue);
			ConnectorList.Add(White);
			ConfigChanged += onConfigChanged;
		}

		private PortConnector CreateChannel(byte conId, bool isInput)
		{
			PortConnector pc = new PortConnector(this, conId, isInput, !isInput, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0.0, 255.0));
			pc.CanChangeLimits = false;
			pc.IsImportantForLogic = isInput;
			return pc;
		}

		public override void Dispose()
		{
			ConfigChanged -= onConfigChanged;
			DisposeConnector(ref Red);
			DisposeConnector(ref Green);
			DisposeConnector(ref Blue);
			DisposeConnector(ref White);
			base.Dispose();
		}

		/// <summary>
		/// INRGB takes the channels as inputs and gives Current; every other type takes Current and
		/// gives the channels. The connectors are added again so their list entries follow.
		/// </summary>
		private void onConfigChanged(object sender)
		{
			bool rgbIn = ConfigType == (byte)ColorPortTypes.INRGB;
			PortConnector[] pcs = new PortConnector[] { Current, Red, Green, Blue };
			foreach (PortConnector pc in pcs)
			{
				ConnectorList.Remove(pc);
				pc.IsInput = pc == Current ? !rgbIn : rgbIn;
				pc.IsOutput = !pc.IsInput;
				pc.IsImportantForLogic = pc.IsInput;
				ConnectorList.Add(pc);
			}
			ComputeResult();
		}

		public override void ConnectorValueChanged(PortConnector connector)
		{
			ConnectorValueChanged(connector, connector.IsInput);
		}

		protected override void Compute()
		{
			if (ConfigType == (byte)ColorPortTypes.INRGB)
			{
				if (Red.Value.HasValue && Green.Value.HasValue && Blue.Value.HasValue)
				{
					Current.Value = (DoubleN)(double)((ToByte(Red.Value.Value) << 16) | (ToByte(Green.Value.Value) << 8) | ToByte(Blue.Value.Value));
				}
				else
				{
					Current.Value = NullReasons.UnableToCalculate;
				}
				return;
			}
			if (!Current.Value.HasValue)
			{
				Red.Value = Green.Value = Blue.Value = White.Value = NullReasons.UnableToCalculate;
				return;
			}
			int word = (int)Math.Max(0.0, Math.Min(16777215.0, Current.Value.Value));
			int r, g, b, w = 0;
			if (ConfigType == (byte)ColorPortTypes.INWORD)
			{
				// RGB565: 5 bits red, 6 bits green, 5 bits blue, each stretched to 0..255.
				r = ((word >> 11) & 0x1F) * 255 / 31;
				g = ((word >> 5) & 0x3F) * 255 / 63;
				b = (word & 0x1F) * 255 / 31;
			}
			else
			{
				r = (word >> 16) & 0xFF;
				g = (word >> 8) & 0xFF;
				b = word & 0xFF;
				if (ConfigType == (byte)ColorPortTypes.CUR2RGBW)
				{
					w = Math.Min(r, Math.Min(g, b));
					r -= w;
					g -= w;
					b -= w;
				}
			}
			Red.Value = (DoubleN)(double)r;
			Green.Value = (DoubleN)(double)g;
			Blue.Value = (DoubleN)(double)b;
			White.Value = ConfigType == (byte)ColorPortTypes.CUR2RGBW ? (DoubleN)(double)w : (DoubleN)NullReasons.NoValue;
			if (Trace)
			{
				MsgMfc.SendTraceMessage(this, "ColorPort Current=" + Current.Value + " R=" + r + " G=" + g + " B=" + b + " W=" + w);
			}
		}

		private static int ToByte(double value)
		{
			return (int)Math.Max(0.0, Math.Min(255.0, Math.Round(value)));
		}
	}
}
