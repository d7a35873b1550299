/*
 * Drives a device that speaks a user-configured byte protocol over an Ethernet or serial bus
 * object, in one of two modes. In polling mode GetPortValue sends a port's request and reads the
 * answer into the shared _messageAnswer buffer. It then takes a module address from that buffer
 * and passes the port to AnalyzeCustomMessage, which decodes each configured output field onto its
 * connector. In slave mode Connect starts the bus listening and gives the bus this object as its
 * SlaveModeReader; each SlaveModeReader call reads one message and routes it by address through
 * _portDict. SetPortConfig must run before slave reads, because the first registered port sets the
 * address layout, answer length and search pattern. SMS ports on a serial bus are handed to the
 * modem on thread-pool work items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.CustomProtocol
{
	public class CustomComPort : IComPortMfc, ISlaveModeReader
	{
		private ConnectionTypes _connectionType;

		/// <summary>
		/// Read from the interface's Custom1 setting on each Connect(CommunicationInterface); when
		/// true, ports are fed by SlaveModeReader instead of by request and answer.
		/// </summary>
		private bool _isSlaveMode;

		/// <summary>
		/// Layout of the module address inside an answer (start, byte count, byte order), taken
		/// from the first port given to SetPortConfig.
		/// </summary>
		private CustomProtocolPortAddressItem _address;

		/// <summary>
		/// Answer pattern of the first configured port; until it is set, SlaveModeReader reads
		/// nothing.
		/// </summary>
		private byte[] _messageSearchPattern;

		private bool _trace;

		/// <summary>
		/// One buffer serves both polling and slave reads; GetPortValue enlarges it when a port's
		/// answer is longer, and AnalyzeCustomMessage appends variable-length field bytes after the
		/// fixed part.
		/// </summary>
		private byte[] _messageAnswer = new byte[10240];

		/// <summary>
		/// Fixed answer length for slave reads; it must be at least the search pattern's length or
		/// SlaveModeReader skips reading.
		/// </summary>
		private int _readLength = 8;

		/// <summary>
		/// Ports keyed by module address; the first port added for an address wins, and later ports
		/// with the same address are ignored.
		/// </summary>
		private Dictionary<ulong, CustomProtocolPortMfc> _portDict = new Dictionary<ulong, CustomProtocolPortMfc>();

		private CommunicationInterface _comInterface;

		protected ConnectCustomBase _customBus;

		public CustomProtocolPortAddressItem Address
		{
			get
			{
				return _address;
			}
			set
			{
				_address = value;
			}
		}

		public bool Trace
		{
			get
			{
				return _trace;
			}
			set
			{
				_trace = value;
			}
		}

		public ConnectionTypes ConnectionType
		{
			get
			{
				return _connectionType;
			}
			set
			{
				_connectionType = value;
			}
		}

		public CommunicationInterface ConnectInfo
		{
			get
			{
				return _comInterface;
			}
			set
			{
				_comInterface = value;
			}
		}

		public CustomComPort()
		{
		}

		public ResultInfo Connect()
		{
			ResultInfo resultInfo;
			// With no bus yet, the overload below builds one and then calls back into this method,
			// which then takes the else branch.
			if (_customBus == null)
			{
				resultInfo = Connect(_comInterface);
			}
			else
			{
				ResultInfo connectResult = _customBus.Connect();
				// Listening starts only after a successful connect and only in slave mode.
				if ((!connectResult.CanContinue ? false : _isSlaveMode))
				{
					_customBus.StartListen();
				}
				resultInfo = connectResult;
			}
			return resultInfo;
		}

		public ResultInfo Connect(CommunicationInterface oConnectInfo)
		{
			ResultInfo resultInfo;
			// Any previous bus is stopped first; if the type below is None or unknown, that old
			// bus object stays in _customBus, disconnected, and the error is returned.
			Disconnect();
			_comInterface = oConnectInfo;
			switch (ConnectionType)
			{
				case ConnectionTypes.Ethernet:
				{
					_customBus = new ConnectCustomEthernet(_comInterface);
					break;
				}
				case ConnectionTypes.Serial:
				{
					_customBus = new ConnectCustomSerial(_comInterface);
					break;
				}
				case ConnectionTypes.None:
				default:
				{
					resultInfo = new ResultInfo(SystemMessageId.ComPortMissing, new string[]{obf.zs(1204821993)}, true);
					return resultInfo;
				}
			}
			// Slave mode must be read and the bus wired to this reader before Connect(), because
			// Connect() decides on StartListen from _isSlaveMode.
			_isSlaveMode = _comInterface.GetBoolSetting(InterfaceSettingIndex.Custom1);
			_customBus.SlaveModeReader = this;
		    resultInfo = Connect();
			return resultInfo;
		}

		public ResultInfo ReConnect()
		{
			ResultInfo resultInfo = null;
			try
			{
				// A bus that is still open is left alone; only a missing or closed one is torn
				// down and rebuilt through Connect().
				if (_customBus == null || !_customBus.IsOpen)
				{
					resultInfo = ResultInfo.Add(resultInfo, Disconnect());
					resultInfo = ResultInfo.Add(resultInfo, Connect());
				}
				else
				{
					resultInfo = ResultInfo.OK;
				}
			}
			catch (Exception exception)
			{
				// Exceptions are turned into a result that also carries the interface name, so
				// callers never see them thrown.
				resultInfo = ResultInfo.Add(resultInfo, new ResultInfo(exception, new string[]{obf.zs(1204840276) + _comInterface.Name}));
			}
			return resultInfo;
		}

		public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
		{
			ResultInfo resultInfo = ResultInfo.OK;
			try
			{
				// Connectability is tested by really connecting, so on success the port is left
				// connected to oConnectInfo.
				if (oConnectInfo == null)
				{
					resultInfo = new ResultInfo(SystemMessageId.CantConnect, new string[]{obf.zs(1204835101)}, true);
				}
				else
				{
					resultInfo = ResultInfo.Add(resultInfo, Disconnect());
					resultInfo = ResultInfo.Add(resultInfo, Connect(oConnectInfo));
				}
			}
			catch (Exception exception)
			{
				resultInfo = ResultInfo.Add(resultInfo, new ResultInfo(exception, new string[]{obf.zs(1204840315) + oConnectInfo.DetailName}));
			}
			return resultInfo;
		}

		public ResultInfo Disconnect()
		{
			if (_customBus != null)
			{
				// Listening is stopped before the link closes; the result is OK even when no bus
				// exists.
				_customBus.StopListen();
				_customBus.Disconnect();
			}
			return ResultInfo.OK;
		}

		public ResultInfo GetPortConfig(BasicPortBaseMfc port)
		{
			return ResultInfo.OK;
		}

		public ResultInfo GetPortValue(BasicPortBaseMfc port)
		{
			return GetPortValue(port, port.Current);
		}

		/// <summary>
		/// Reads Address.Quantity bytes at Address.StartPos; decimal or hex text is parsed as
		/// ASCII, any other byte order goes through the binary decoder and is truncated to ulong.
		/// On failure address stays 0 and an error result is returned instead of an exception.
		/// </summary>
		private ResultInfo GetValueFromAscii(byte[] recMessageAnswer, out ulong address)
		{
			byte[] addressBytes = ArrayExt.CopyFromByteArray(recMessageAnswer, Address.StartPos, Address.Quantity);
			address = 0;
			try
			{
				if (Address.ByteOrder == ByteOrders.StringDecimal || Address.ByteOrder == ByteOrders.StringHex)
				{
					bool parsed;
					string str = System.Text.Encoding.ASCII.GetString(addressBytes);
					if (Address.ByteOrder == ByteOrders.StringHex)
					{
						parsed = ConvertExt.TryParseHexULong(str, out address);
					}
					else
					{
						parsed = ulong.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out address);
					}
					if (!parsed)
					{
						return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[]{obf.zs(1204821917), str}, true);
					}
				}
				else
				{
					address = (ulong)(double)GetValueFromSingleByteOld(addressBytes, Address.ByteOrder, false);
				}
			}
			catch (Exception exception)
			{
				return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[]{exception.Message}, true);
			}
			return ResultInfo.OK;
		}

		/// <summary>
		/// Decodes three fixed ASCII decimal fields at offsets 6, 8 and 10 into a single number.
		/// Example: "05", "02", "0100" give (2*53+5)*65536+100 = 7274596, plus the fixed offset
		/// 1879048192 = 1886322788. Non-digit text makes ulong.Parse throw.
		/// </summary>
		private static ulong GetValueFromEkeySerialAddress(byte[] recMessageAnswer)
		{
			string str = System.Text.Encoding.ASCII.GetString(recMessageAnswer, 6, 2);
			string str1 = System.Text.Encoding.ASCII.GetString(recMessageAnswer, 8, 2);
			string str2 = System.Text.Encoding.ASCII.GetString(recMessageAnswer, 10, 4);
			return (ulong.Parse(str1) * 53 + ulong.Parse(str)) * 65536 + ulong.Parse(str2) + 1879048192;
		}

		/// <summary>
		/// Text byte orders are parsed here; every other order goes to the binary decoder. Failed
		/// parses and exceptions both come back as ValueNotFetchable, and exceptions are also
		/// logged.
		/// </summary>
		private static DoubleN GetValueFromSingleByte(byte[] recMessageAnswer, ByteOrders byteOrder, bool isSigned)
		{
			DoubleN doubleN = NullReasons.KeyNotInMemory;
			try
			{
				if (byteOrder == ByteOrders.StringDecimal || byteOrder == ByteOrders.StringHex || byteOrder == ByteOrders.StringAscii)
				{
					bool parsed;
					string str = System.Text.Encoding.ASCII.GetString(recMessageAnswer);
					if (byteOrder == ByteOrders.StringHex)
					{
						uint hexValue;
						parsed = ConvertExt.TryParseHexUInt(str, out hexValue);
						doubleN = Convert.ToDouble(hexValue);
					}
					else if (byteOrder == ByteOrders.StringDecimal)
					{
						double decimalValue;
						parsed = double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out decimalValue);
						if (parsed)
						{
							doubleN = decimalValue;
						}
					}
					else
					{
						// StringAscii keeps the raw text as a string value, so it cannot fail.
						doubleN = new DoubleN(str);
						parsed = true;
					}
					if (!parsed)
					{
						doubleN = NullReasons.ValueNotFetchable;
					}
				}
				else
				{
					doubleN = GetValueFromSingleByteOld(recMessageAnswer, byteOrder, isSigned);
				}
			}
			catch (Exception exception)
			{
				LogMfc.DebugExc(obf.zs(1204821917), exception);
				doubleN = NullReasons.ValueNotFetchable;
			}
			return doubleN;
		}

		/// <summary>
		/// Binary decoding for buffers of 1, 2, 4 or 8 bytes, plus the 14-byte serial-address form.
		/// Any other length or byte order not listed returns ValueNotFetchable.
		/// </summary>
		private static DoubleN GetValueFromSingleByteOld(byte[] recMessageAnswer, ByteOrders byteOrder, bool isSigned)
		{
			byte[] bArray;
			DoubleN doubleN = NullReasons.ValueNotFetchable;

			if (recMessageAnswer.Length == 1)
			{
			    switch (byteOrder)
			    {
			        case ByteOrders.Low_Byte_First:
			        case ByteOrders.High_Byte_First:
			        case ByteOrders.BoolBytes:
			            if (isSigned)
			            {
			                doubleN = ((sbyte) recMessageAnswer[0]);
			            }
			            else
			            {
			                doubleN = recMessageAnswer[0];
			            }
			            break;
			        case ByteOrders.EkeyRelaisCode:
			        {
			            byte code = recMessageAnswer[0];
			            // Relay code: '@' maps to 15, '1'..'4' to 0..3, and anything else is not
			            // fetchable.
			            if (code == '@')
			            {
			                doubleN = (DoubleN) 15d;
			            }
			            else if (code < '1' || code > '4')
			            {
			                doubleN = DoubleN.ValueNotFetchable;
			            }
			            else
			            {
			                doubleN = (DoubleN) (code - 49);
			            }
			            break;
			        }
			        case ByteOrders.EkeyFingerCode:
			        {
			            byte code = recMessageAnswer[0];
			            // Finger code: '-' means KeyNotInMemory, '0' gives 9, 'P' 12, '@' 13, and
			            // '1'..':' map to 0..9 by subtracting '1' (49).
			            if (code == '-')
			            {
			                doubleN = NullReasons.KeyNotInMemory;
			            }
			            else if (code == '0')
			            {
			                doubleN = (DoubleN) 9d;
			            }
			            else if (code == 'P')
			            {
			                doubleN = (DoubleN) 12d;
			            }
			            else if (code == '@')
			            {
			                doubleN = (DoubleN) 13d;
			            }
			            else if (code < '1' || code > ':')
			            {
			                doubleN = DoubleN.ValueNotFetchable;
			            }
			            else
			            {
			                doubleN = (DoubleN) (code - 49);
			            }
			            break;
			        }
			    }
			}
			else if (recMessageAnswer.Length == 2)
			{
			    switch (byteOrder)
			    {
			        case ByteOrders.High_Byte_First:
			            // BitConverter reads in host order, little-endian on common platforms, so
			            // big-endian input is reversed first. Example: {0x01,0x2C} becomes
			            // {0x2C,0x01}, giving 300.
			            bArray = new byte[] {recMessageAnswer[1], recMessageAnswer[0]};
			            if (isSigned)
			            {
			                doubleN = BitConverter.ToInt16(bArray, 0);
			            }
			            else
			            {
			                doubleN = BitConverter.ToUInt16(bArray, 0);
			            }
			            break;
			        case ByteOrders.Low_Byte_First:
			        case ByteOrders.BoolBytes:
			            if (isSigned)
			            {
			                doubleN = BitConverter.ToInt16(recMessageAnswer, 0);
			            }
			            else
			            {
			                doubleN = BitConverter.ToUInt16(recMessageAnswer, 0);
			            }
			            break;
			    }
			}
			else if (recMessageAnswer.Length == 4)
			{
			    switch (byteOrder)
			    {
			        case ByteOrders.High_Byte_First:
			            bArray = new byte[] {recMessageAnswer[3], recMessageAnswer[2], recMessageAnswer[1], recMessageAnswer[0]};
			            if (isSigned)
			            {
			                doubleN = BitConverter.ToInt32(bArray, 0);
			            }
			            else
			            {
			                doubleN = BitConverter.ToUInt32(bArray, 0);
			            }
			            break;
			        case ByteOrders.Low_Byte_First:
			        case ByteOrders.BoolBytes:
			            if (isSigned)
			            {
			                doubleN = BitConverter.ToInt32(recMessageAnswer, 0);
			            }
			            else
			            {
			                doubleN = BitConverter.ToUInt32(recMessageAnswer, 0);
			            }
			            break;
			    }
			}
			else if (recMessageAnswer.Length == 8)
			{
			    switch (byteOrder)
			    {
			        case ByteOrders.High_Byte_First:
			            bArray = new byte[]
			                         {recMessageAnswer[7], recMessageAnswer[6], recMessageAnswer[5], recMessageAnswer[4], recMessageAnswer[3], recMessageAnswer[2], recMessageAnswer[1], recMessageAnswer[0]};
			            if (isSigned)
			            {
			                doubleN = BitConverter.ToInt64(bArray, 0);
			            }
			            else
			            {
			                doubleN = BitConverter.ToUInt64(bArray, 0);
			            }
			            break;
			        case ByteOrders.Low_Byte_First:
			        case ByteOrders.BoolBytes:
			            if (isSigned)
			            {
			                doubleN = BitConverter.ToInt64(recMessageAnswer, 0);
			            }
			            else
			            {
			                doubleN = BitConverter.ToUInt64(recMessageAnswer, 0);
			            }
			            break;
			    }
			}
			else if (recMessageAnswer.Length == 14 && byteOrder == ByteOrders.EkeySerial2Address)
			{
				return GetValueFromEkeySerialAddress(recMessageAnswer);
			}
			return doubleN;
		}

		private ResultInfo GiveValueToConnector(PortConnector oConnector, DoubleN value)
		{
			ResultInfo resultInfo;
			// Values outside [Min, Max] are not stored; the connector gets the ValueOutOfRange
			// null reason, and the error names the value and module.
			if ((value < oConnector.Min ? true : value > oConnector.Max))
			{
				oConnector.ChangeValue(NullReasons.ValueOutOfRange, DateTime.Now.Ticks);
				resultInfo = new ResultInfo(SystemMessageId.ValueOutOfRange, new string[]
				{
					value.ToString(),
					oConnector.Port.GetModulInfo()
				}, true);
			}
			else
			{
				oConnector.ChangeValue(value, DateTime.Now.Ticks);
				resultInfo = ResultInfo.OK;
			}
			return resultInfo;
		}

		private void GiveValueToOutputConnector(PortConnector oConnector, bool value, ResultInfo oRI)
		{
			// A stopping result marks the pin as PortFailed; otherwise true and false map to the
			// connector's Max and Min.
			if (oRI.MustStop)
			{
				oConnector.SetValueFromPin(NullReasons.PortFailed, false);
			}
			else
			{
				oConnector.SetValueFromPin((value ? oConnector.Max : oConnector.Min), false);
			}
		}

		public ResultInfo Initialize(SchemaMfc schema)
		{
			return ResultInfo.OK;
		}

		public ResultInfo InitializeModul(AnyModulMfc modul)
		{
			// Clearing here resets the shared layout too, because the next SetPortConfig then
			// finds the dictionary empty and takes a new address layout, length and pattern.
			_portDict.Clear();
			return ResultInfo.OK;
		}

		public ResultInfo ResetModul(ulong iAddress)
		{
			return ResultInfo.OK;
		}

		public ResultInfo SetPortConfig(BasicPortBaseMfc port)
		{
			if (port is CustomProtocolPortMfc)
			{
				CustomProtocolPortMfc customProtocolPortMfc = (CustomProtocolPortMfc)port;
				// Only the first port after a clear defines the shared layout; ports added later
				// must use the same address position and answer format.
				if (_portDict.Count == 0)
				{
					Address = customProtocolPortMfc.Address;
					_readLength = customProtocolPortMfc.MessageAnswerLength;
					_messageSearchPattern = customProtocolPortMfc._messageAnswerManager.GetArrayForSending();
				}
				if (!_portDict.ContainsKey(customProtocolPortMfc.Modul.Address))
				{
					_portDict.Add(customProtocolPortMfc.Modul.Address, customProtocolPortMfc);
				}
			}
			return ResultInfo.OK;
		}

		public ResultInfo SetPortValue(BasicPortBaseMfc port)
		{
			return SetPortValue(port, port.Current);
		}

		public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			ResultInfo resultInfo = ResultInfo.OK;
			if (port.PortType == PortTypes.Sms)
			{
				// SMS writes happen only while the owning schema runs and a bus exists; all other
				// port types return OK without sending anything.
				if (_customBus == null || port.FunctionBlock == null || port.FunctionBlock.Schema == null || !port.FunctionBlock.Schema.IsRunning)
				{
					return resultInfo;
				}
				if (_customBus is ConnectCustomSerial)
				{
					_customBus.Trace = (Trace ? true : port.Trace);
					ConnectCustomSerial connectCustomSerial = (ConnectCustomSerial)_customBus;
					SmsPortMfc smsPortMfc = (SmsPortMfc)port;
					resultInfo = connectCustomSerial.SmsModemInitialize(smsPortMfc);
					// The modem is initialized on every call, but a send is queued only for
					// non-blank output text, and it runs asynchronously, so the returned result
					// does not reflect delivery.
					if ((resultInfo.CanContinue ? !string.IsNullOrWhiteSpace(smsPortMfc.SmsOutput) : false))
					{
						ThreadPool.QueueUserWorkItem(new WaitCallback(connectCustomSerial.CallSmsSendMessage), new object[] { smsPortMfc });
					}
					return resultInfo;
				}
			}
			return resultInfo;
		}

		/// <summary>
		/// Walks the port's config items over the answer already in _messageAnswer. Variable-length
		/// text fields pull extra bytes from the bus onto the end of the buffer while they are
		/// scanned. shift moves every later item's StartPos by the extra length.
		/// </summary>
		private ResultInfo AnalyzeCustomMessage(CustomProtocolPortMfc oPort)
		{
			// With FreigabeEIC off, nothing is decoded and the port's status value is left
			// unchanged.
			if (!oPort.FreigabeEIC)
			{
				return ResultInfo.OK;
			}
			int shift = 0;
			// Extra bytes are appended starting right after the fixed-length answer.
			int writePos = oPort.MessageAnswerLength;
			ResultInfo resultInfo = ResultInfo.OK;
			for (int i = 0; i < oPort.Config.Items.Length; i++)
			{
				CustomProtocolPortConfigItem customProtocolPortConfigItem = oPort.Config.Items[i];
				try
				{
					if ((customProtocolPortConfigItem == null ? false : customProtocolPortConfigItem.IsOutput))
					{
						if (customProtocolPortConfigItem.Connector != null)
						{
							DoubleN value;
							if (customProtocolPortConfigItem.ByteOrder == ByteOrders.StringAsciiDelimited)
							{
								int pos = customProtocolPortConfigItem.StartPos + shift;
								value = new DoubleN(string.Empty);
								int start = pos;
								// Every byte stepped over pulls one more byte from the bus onto
								// the end of the buffer. Example: StartPos 10 holding "ABC" then
								// the separator reads 3 bytes, so length is 3 and an item
								// configured at StartPos 14 is read at 17.
								while (pos < _messageAnswer.Length && _messageAnswer[pos] != oPort.Seperator && writePos + 1 <= _messageAnswer.Length && _customBus.ReadBytes(_messageAnswer, writePos, 1))
								{
									writePos++;
									pos++;
								}
								int length = pos - start;
								if (length > 0)
								{
									string str = System.Text.Encoding.ASCII.GetString(_messageAnswer, start, length).Trim();
									value = new DoubleN(str);
								}
								shift = shift + length;
							}
							else if (customProtocolPortConfigItem.ByteOrder == ByteOrders.StringUnicodeNT)
							{
								int pos = customProtocolPortConfigItem.StartPos + shift;
								value = new DoubleN(string.Empty);
								int start = pos;
								// Same scheme, two bytes per step, ending at a 00 00 pair; the
								// text is decoded as little-endian UTF-16.
								while (pos + 1 < _messageAnswer.Length && (_messageAnswer[pos] != 0 || _messageAnswer[pos + 1] != 0) && writePos + 2 <= _messageAnswer.Length && _customBus.ReadBytes(_messageAnswer, writePos, 2))
								{
									writePos += 2;
									pos += 2;
								}
								int length = pos - start;
								if (length > 0)
								{
									string str = System.Text.Encoding.Unicode.GetString(_messageAnswer, start, length).Trim();
									value = new DoubleN(str);
								}
								shift = shift + length;
							}
							else if (customProtocolPortConfigItem.ByteOrder == ByteOrders.BoolBytes)
							{
								// A single byte is compared with the item's Min and Max codes and
								// mapped to the connector's Min or Max; any other code is not
								// fetchable.
								int code = _messageAnswer[customProtocolPortConfigItem.StartPos + shift];
								if (code == (int)customProtocolPortConfigItem.Min)
								{
									value = customProtocolPortConfigItem.Connector.Min;
								}
								else if (code == (int)customProtocolPortConfigItem.Max)
								{
									value = customProtocolPortConfigItem.Connector.Max;
								}
								else
								{
									value = NullReasons.ValueNotFetchable;
								}
							}
							else
							{
								byte[] itemBytes = ArrayExt.CopyFromByteArray(_messageAnswer, customProtocolPortConfigItem.StartPos + shift, customProtocolPortConfigItem.Quantity);
								// A connector range reaching below zero selects signed decoding.
								// Numeric results are divided by Divisor: 300 with Divisor 10
								// gives 30.
								value = GetValueFromSingleByte(itemBytes, customProtocolPortConfigItem.ByteOrder, customProtocolPortConfigItem.Connector.Min < 0d);

								if (value.HasValue && !value.IsString)
								{
									value = value.Value / customProtocolPortConfigItem.Divisor;
								}
							}
							resultInfo = ResultInfo.Add(resultInfo, GiveValueToConnector(customProtocolPortConfigItem.Connector, value));
						}
					}
				}
				catch (Exception exception)
				{
					LogMfc.DebugExc(obf.zs(1204821239), exception);
					resultInfo = ResultInfo.Add(resultInfo, new ResultInfo(exception));
					// A failing item is marked PortFailed and its error is collected, and the loop
					// goes on with the next item.
					customProtocolPortConfigItem.Connector.ChangeValue(NullReasons.PortFailed, DateTime.Now.Ticks);
				}
			}
			// The port's own Current value acts as a status flag: Max if every item succeeded, Min
			// otherwise.
			if (resultInfo.CanContinue)
			{
				oPort.Current.Value = oPort.Current.Max;
			}
			else
			{
				oPort.Current.Value = oPort.Current.Min;
			}
			return resultInfo;
		}

		public void SlaveModeReader()
		{

		    // Reads only when a pattern is configured, the fixed length covers the pattern, and
		    // the schema is running and not starting; otherwise it logs and sleeps 500 ms before
		    // returning.
		    if ((this._messageSearchPattern != null && this._readLength >= this._messageSearchPattern.Length && this._comInterface.Schema.IsRunning) &&
		        !this._comInterface.Schema.IsStarting)
		    {
		        try
		        {
		            ulong address;
		            if (this._customBus.ReadMessage(this._messageSearchPattern, this._readLength, this._messageAnswer) &&
		                    this.GetValueFromAscii(this._messageAnswer, out address).CanContinue)
		            {
		                // Messages for addresses with no registered port are logged and dropped.
		                if (this._portDict.ContainsKey(address))
		                {
		                    this.AnalyzeCustomMessage(this._portDict[address]);
		                }
		                else
		                {
		                    LogMfc.Debug(obf.zs(1204821824) + address.ToString());
		                }
		            }
		        }
		        catch (Exception exception)
		        {
		            // Exceptions are logged and swallowed so that one bad message does not escape
		            // this call.
		            LogMfc.DebugExc(obf.zs(1204821859), exception);
		        }
		    }
		    else
		    {
		        LogMfc.Debug(obf.zs(1204821900));
		        Thread.Sleep(500);
		    }
		    
		}

		public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			// The connector argument is not read; values go to the connectors of the port's config
			// items.
			if ((port.Modul == null ? true : _customBus == null))
			{
				return new ResultInfo(SystemMessageId.ComPortMissing, new string[]{obf.zs(1204821993)}, true);
			}
			// Tracing is on if either this port object or the port asks for it.
			_customBus.Trace = (Trace ? true : port.Trace);
			ResultInfo resultInfo = ResultInfo.OK;
			try
			{
				if (port.PortType == PortTypes.Sms && _customBus is ConnectCustomSerial)
				{
					if ((port.FunctionBlock == null || port.FunctionBlock.Schema == null ? true : !port.FunctionBlock.Schema.IsRunning))
					{
						return resultInfo;
					}
					ConnectCustomSerial connectCustomSerial = (ConnectCustomSerial)_customBus;
					SmsPortMfc smsPortMfc = (SmsPortMfc)port;
					resultInfo = connectCustomSerial.SmsModemInitialize(smsPortMfc);
					if (resultInfo.CanContinue)
					{
						// Reading runs on a thread-pool item, so this call returns before any SMS
						// arrives.
						ThreadPool.QueueUserWorkItem(new WaitCallback(connectCustomSerial.CallSmsReadMessage), new object[] { smsPortMfc });
					}
					return resultInfo;
				}
				if (port.PortType == PortTypes.CustomProtocol)
				{
					// In slave mode, values come through SlaveModeReader, so polling only reports
					// whether the bus is still listening.
					if (_isSlaveMode)
					{
						if (_customBus.IsListening)
						{
							return ResultInfo.OK;
						}
						return new ResultInfo(SystemMessageId.CantConnect, new string[]{_comInterface.DetailName});
					}
					CustomProtocolPortMfc customProtocolPortMfc = (CustomProtocolPortMfc)port;
					byte[] arrayForSending = customProtocolPortMfc._messageManager.GetArrayForSending(customProtocolPortMfc.FunctionBlock.Schema);
					if (!_customBus.WriteMessage(arrayForSending))
					{
						return new ResultInfo(SystemMessageId.ComPortCommandError, new string[]{obf.zs(1204821767)}, true);
					}
					byte[] answerPattern = customProtocolPortMfc._messageAnswerManager.GetArrayForSending();
					// The buffer only ever grows, so a longer answer from one port keeps the
					// larger buffer for all later reads.
					if (_messageAnswer.Length < customProtocolPortMfc.MessageAnswerLength)
					{
						this._messageAnswer = new byte[customProtocolPortMfc.MessageAnswerLength];
					}
					if (_customBus.ReadMessage(answerPattern, customProtocolPortMfc.MessageAnswerLength, this._messageAnswer))
					{
						ulong address;
						resultInfo = GetValueFromAscii(this._messageAnswer, out address);
						// An address mismatch is only logged; the answer is still decoded, and the
						// result from the address parse is replaced by the analysis result.
						if ((!resultInfo.CanContinue ? false : port.Modul.Address != address))
						{
							LogMfc.Debug(obf.zs(1204821798) + port.Modul.Address.ToString() + obf.zs(1204821188) + address.ToString());
						}
						resultInfo = AnalyzeCustomMessage(customProtocolPortMfc);
					}
					else
					{
						// When no answer arrives, every output connector is marked PortFailed and
						// the port status is set to Min, matching the failure state used by
						// AnalyzeCustomMessage.
						foreach (CustomProtocolPortConfigItem item in customProtocolPortMfc.Config.Items)
						{
							if (item != null && item.IsOutput && item.Connector != null)
							{
								item.Connector.ChangeValue(NullReasons.PortFailed, DateTime.Now.Ticks);
							}
						}
						customProtocolPortMfc.Current.Value = customProtocolPortMfc.Current.Min;
						resultInfo = new ResultInfo(SystemMessageId.PortGetValueFailed, new string[]{_comInterface.DetailName}, true);
					}
				}
				else
				{
					resultInfo = new ResultInfo(SystemMessageId.InvalidPortType, new string[]
					{
						port.PortType.ToString()
					}, true);
				}
			}
			catch (Exception exception)
			{
				resultInfo = ResultInfo.Add(resultInfo, new ResultInfo(exception, new string[]{obf.zs(1204839486)}));
			}
			// When the port traces, the current value is reported on every exit that reaches here,
			// including errors caught above.
			if (port.Trace)
			{
				MsgMfc.SendMessage(port, SystemMessageId.CurrentPortValue, new string[] { port.Current.Value.ToString() });
			}
			return resultInfo;
		}

		public ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
		{
			throw new System.NotSupportedException();
		}

		public ResultInfo GetModulType(int timeout, ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
		{
			throw new System.NotSupportedException();
		}

		public ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
		{
			throw new System.NotSupportedException();
		}

		public ResultInfo SetPortMode(KombiPortBaseMfc port)
		{
			return ResultInfo.OK;
		}

		public ResultInfo GetPortMode(KombiPortBaseMfc port)
		{
			return ResultInfo.OK;
		}

		public ResultInfo UnInitializeModul(AnyModulMfc modul)
		{
			return ResultInfo.OK;
		}
	}
}
