/*
 * Reads a key:value text file once per process into a dictionary and derives processor, firmware
 * revision, serial number, board model and connector pinout from it. Keys from the line that
 * matches a marker name onward get a suffix built from that line's value until a blank or
 * colon-free line ends the block. Any read or parse failure, including a duplicate key thrown by
 * Dictionary.Add, yields an empty board: ProcessorName null, Processor Unknown and Firmware 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.Raspberry
{
	public class Board
	{
		private readonly Dictionary<string, string> _properties;

		private readonly Lazy<Model> _boardModel;

		private readonly Lazy<ConnectorPinout> _connectorPinout;

		/// <summary>
		/// ReadBoard runs once, on the first access to Current.
		/// </summary>
		private static readonly Lazy<Board> _current = new Lazy<Board>(ReadBoard);

		public static Board Current => _current.Value;

		public bool IsRaspberryPi => Processor != Processor.Unknown;

		public string ProcessorName
		{
			get
			{
				if (!_properties.TryGetValue(flashmap.Get(1204907753), out string value))
				{
					return null;
				}
				return value;
			}
		}

		public Processor Processor
		{
			get
			{
				// Matching ignores case; a null or unknown name gives Unknown, which makes
				// IsRaspberryPi false.
				if (!Enum.TryParse(ProcessorName, true, out Processor result))
				{
					return Processor.Unknown;
				}
				return result;
			}
		}

		public int Firmware
		{
			get
			{
				// The value is parsed as hexadecimal with surrounding whitespace allowed, and a
				// missing or unparsable value gives 0. For example, "a020d3" parses to 0xA020D3.
				if (_properties.TryGetValue(flashmap.Get(1204907674), out string value) && !string.IsNullOrEmpty(value) && int.TryParse(value, NumberStyles.HexNumber | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out int result))
				{
					return result;
				}
				return 0;
			}
		}

		public string SerialNumber
		{
			get
			{
				if (_properties.TryGetValue(flashmap.Get(1204907659), out string value) && !string.IsNullOrEmpty(value))
				{
					return value;
				}
				return null;
			}
		}

		/// <summary>
		/// For an old-style firmware value, any bit set above the low 16 bits makes this true. For a
		/// new-style value (bit 23 set), only the warranty bit (bit 25) does.
		/// </summary>
		public bool IsOverclocked => (Firmware & 0x800000) != 0 ? (Firmware & 0x2000000) != 0 : (Firmware & 0xFFFF0000L) != 0;

		public Model Model => _boardModel.Value;

		public ConnectorPinout ConnectorPinout => _connectorPinout.Value;

		private Board(Dictionary<string, string> properties)
		{
			// Both values are computed on first access to Model or ConnectorPinout.
			_boardModel = new Lazy<Model>(GetModel);
			_connectorPinout = new Lazy<ConnectorPinout>(GetConnectorPinout);
			_properties = properties;
		}

		private static Board ReadBoard()
		{
			try
			{
				string[] array = File.ReadAllLines(flashmap.Get(1204907654));
				Dictionary<string, string> dictionary = new Dictionary<string, string>();
				string arg = string.Empty;
				string[] array2 = array;
				foreach (string text in array2)
				{
					int num = text.IndexOf(':');
					// A colon at position 0 or no colon at all ends the current block and clears
					// the suffix.
					if (!string.IsNullOrWhiteSpace(text) && num > 0)
					{
						string text2 = text.Substring(0, num).Trim();
						string value = text.Substring(num + 1).Trim();
						if (string.Equals(text2, flashmap.Get(1204907690), StringComparison.InvariantCultureIgnoreCase))
						{
							// The suffix is set before the Add below, so the marker key itself is
							// stored with it as well.
							arg = flashmap.Get(1204837436) + value;
						}
						dictionary.Add(text2 + arg, value);
					}
					else
					{
						arg = string.Empty;
					}
				}
				return new Board(dictionary);
			}
			catch
			{
				return new Board(new Dictionary<string, string>());
			}
		}

		private Model GetModel()
		{
			int firmware = Firmware;
			// Only the low 16 bits select the model. For example, 0xA020D3 masks to 0x20D3 = 8403
			// and gives B2. Unlisted codes are logged and also fall back to B2.
			switch (firmware & 0xFFFF)
			{
			case 2:
			case 3:
				return Model.BRev1;
			case 4:
			case 5:
			case 6:
			case 13:
			case 14:
			case 15:
				return Model.BRev2;
			case 7:
			case 8:
			case 9:
				return Model.A;
			case 16:
				return Model.BPlus;
			case 17:
				return Model.ComputeModule;
			case 18:
				return Model.APlus;
			case 4160:
			case 4161:
			case 8403:
				return Model.B2;
			case 12561:
			case 12562:
			case 12563:
			case 12564:
			case 12565:
				return Model.B4;
			default:
				LogMfc.Debug(flashmap.Get(1204907610) + firmware.ToString(flashmap.Get(1204839965)) + flashmap.Get(1204907632));
				return Model.B2;
			}
		}

		private ConnectorPinout GetConnectorPinout()
		{
			// Model values not listed give Unknown.
			switch (Model)
			{
			case Model.BRev1:
				return ConnectorPinout.Rev1;
			case Model.A:
			case Model.BRev2:
				return ConnectorPinout.Rev2;
			case Model.APlus:
			case Model.BPlus:
			case Model.ComputeModule:
			case Model.B2:
			case Model.B4:
				return ConnectorPinout.Plus;
			default:
				return ConnectorPinout.Unknown;
			}
		}
	}
}
