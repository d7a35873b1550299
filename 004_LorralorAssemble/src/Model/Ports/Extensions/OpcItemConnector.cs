/*
 * Links one OPC XML item to one or more port connectors and converts between the item's typed
 * value and the double values the connectors hold. When the item type is set, two delegates are
 * chosen. from_double turns a connector's DoubleN into a boxed value of that type for reads.
 * set_value turns an incoming object into a double and writes it to one connector. GetValue
 * gathers connector values into a scalar or an object array. SetValue spreads a scalar or an
 * enumerable across the connectors in order, and every connector left without a value gets a null
 * reason and a PortGetValueFailed message. Parse failures, range violations, bad quality and
 * communication loss are pushed into the connectors as null reasons, and most are also reported
 * through MsgMfc.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public class OpcItemConnector : IOpcXmlItem, IOpcXmlItemSpec
    {
        /// <summary>
        /// Turns one connector's stored value into the boxed value of the item's OPC type. It is
        /// bound once in set_itemtype.
        /// </summary>
        private delegate object FromDoubleDeligate(DoubleN c);

        /// <summary>
        /// Writes object o into connector i and returns true. It returns false only when o is a
        /// non-string enumerable, so the caller can walk it element by element instead.
        /// </summary>
        private delegate bool SetValueFromArrayValueDeligate(int i, object o);

        /// <summary>
        /// Holds the last result of from_array or the argument of SetValue. It is a scalar for one
        /// connector and otherwise an object array.
        /// </summary>
        private object value;

        private FromDoubleDeligate from_double;

        private SetValueFromArrayValueDeligate set_value;

        /// <summary>
        /// Connectors fed by this item, in element order: element i of an array value maps to
        /// connectors[i].
        /// </summary>
        private PortConnector[] connectors;

        private string name = string.Empty;

        private string itempath = string.Empty;

        private OpcXmlDataTypes itemtype;

        private DateTime time;

        private PortBaseMfc baseport;

        /// <summary>
        /// Passed to every SetValueFromPin call except in CommunicationError, which passes false.
        /// </summary>
        private bool read_before_write;

        public OpcItemConnector(IOpcXmlItemSpec itemSpec, PortConnector[] connectors)
        {
            // Starts one minute in the past. Until something assigns TimeStamp, TimeError reports
            // any OPC time later than that as OK.
            TimeStamp = DateTime.Now.AddMinutes(-1.0);
            // Binds the conversion delegates here, so GetValue and SetValue can use them from the
            // first call.
            set_name(itemSpec.ItemName);
            set_itempath(itemSpec.ItemPath);
            set_itemtype(itemSpec.ItemType);
            this.connectors = connectors;
            // The connector array must hold at least one element. The first connector's port
            // supplies Trace for the diagnostic methods and, when it is a BasicPortBaseMfc, the
            // read-before-write flag.
            baseport = this.connectors[0].Port;
            // Only a BasicPortBaseMfc carries ReadBeforeWrite; for any other port the flag keeps
            // its default of false.
            if (baseport is BasicPortBaseMfc)
            {
                read_before_write = ((BasicPortBaseMfc)(object)baseport).ReadBeforeWrite;
            }
        }

        public ushort ItemCount => (ushort)connectors.Length;

        public string ItemPath => itempath;

        private void set_itempath(string c)
        {
            itempath = ((c != null) ? c : string.Empty);
        }

        public string ItemName => name;

        private void set_name(string c)
        {
            name = ((c != null) ? c : string.Empty);
        }

        /// <summary>
        /// Recomputes the value from the connectors on every call, so the result shows their
        /// current contents rather than the last SetValue argument.
        /// </summary>
        public object GetValue()
        {
            from_array();
            return value;
        }

        /// <summary>
        /// Stores the raw value first, because to_array reads it from the field, converts it
        /// through set_value and marks any connectors it could not fill.
        /// </summary>
        public void SetValue(object value)
        {
            this.value = value;
            to_array();
        }

        public OpcXmlDataTypes ItemType => itemtype;

        private void set_itemtype(OpcXmlDataTypes c)
        {
            itemtype = c;
            // Each numeric type pairs its own parser with its own clamping reader. String items
            // write through set_double, so string input must parse as a number, and they read the
            // double back as text. Types without a case use plain double in both directions.
            switch (itemtype)
            {
                case OpcXmlDataTypes.Boolean:
                    set_value = set_bool;
                    from_double = from_bool;
                    break;
                case OpcXmlDataTypes.Double:
                    set_value = set_double;
                    from_double = from_double_to_double;
                    break;
                case OpcXmlDataTypes.Byte:
                    set_value = set_byte;
                    from_double = from_byte;
                    break;
                case OpcXmlDataTypes.Decimal:
                    set_value = set_decimal;
                    from_double = from_decimal;
                    break;
                case OpcXmlDataTypes.Float:
                    set_value = set_float;
                    from_double = from_float;
                    break;
                case OpcXmlDataTypes.Integer:
                    set_value = set_int;
                    from_double = from_int;
                    break;
                case OpcXmlDataTypes.Long:
                    set_value = set_long;
                    from_double = from_long;
                    break;
                case OpcXmlDataTypes.Sbyte:
                    set_value = set_sbyte;
                    from_double = from_sbyte;
                    break;
                case OpcXmlDataTypes.Short:
                    set_value = set_short;
                    from_double = from_short;
                    break;
                case OpcXmlDataTypes.Uint:
                    set_value = set_uint;
                    from_double = from_uint;
                    break;
                case OpcXmlDataTypes.Ulong:
                    set_value = set_ulong;
                    from_double = from_ulong;
                    break;
                case OpcXmlDataTypes.Ushort:
                    set_value = set_ushort;
                    from_double = from_ushort;
                    break;
                case OpcXmlDataTypes.String:
                    set_value = set_double;
                    from_double = from_string;
                    break;
                default:
                    set_value = set_double;
                    from_double = from_double_to_double;
                    break;
            }
        }

        public DateTime TimeStamp
        {
            get
            {
                return time;
            }
            set
            {
                time = value;
            }
        }

        /// <summary>
        /// One connector gives a bare scalar; two or more give an object array of the same length.
        /// For example, three Integer connectors holding 1.0, 2.6 and no value give {1, 2, 0}.
        /// </summary>
        private void from_array()
        {
            if (connectors.Length == 1)
            {
                value = from_double(connectors[0].Value);
                return;
            }
            object[] array = new object[connectors.Length];
            for (int i = 0; i < connectors.Length; i++)
            {
                array[i] = from_double(connectors[i].Value);
            }
            value = array;
        }

        private object from_bool(DoubleN c)
        {
            // Boolean reads come from HasValueGT0; set_bool stores true as 100 and false as 0.
            return c.HasValueGT0;
        }

        private object from_double_to_double(DoubleN c)
        {
            // A missing value reads as 0.0 rather than null.
            return c.HasValue ? c.Value : 0.0;
        }

        private object from_string(DoubleN d)
        {
            if (!d.HasValue)
            {
                return string.Empty;
            }
            // Formatted with the current culture and the default double format; a missing value
            // gives an empty string.
            return d.Value.ToString();
        }


        private object from_byte(DoubleN d)
        {
            // Clamps into 0..255 before the cast: 300.0 gives 255, -5.0 gives 0, 12.9 truncates to
            // 12, and a missing value gives 0.
            if (!d.HasValue)
            {
                byte result = 0;
                return result;
            }
            if (d.Value > 255.0)
            {
                byte result = byte.MaxValue;
                return result;
            }
            if (d.Value < 0.0)
            {
                byte result = 0;
                return result;
            }
            return (byte)d.Value;
        }

        private object from_decimal(DoubleN d)
        {
            if (!d.HasValue)
            {
                decimal result = 0m;
                return result;
            }
            return (decimal)d.Value;
        }

        private object from_float(DoubleN d)
        {
            if (!d.HasValue)
            {
                float result = 0f;
                return result;
            }
            // Out-of-range doubles clamp to float.MaxValue or float.MinValue instead of becoming
            // infinity through the cast.
            if (d.Value > 3.4028234663852886E+38)
            {
                float result = float.MaxValue;
                return result;
            }
            if (d.Value < -3.4028234663852886E+38)
            {
                float result = float.MinValue;
                return result;
            }
            return (float)d.Value;
        }

        private object from_int(DoubleN d)
        {
            if (!d.HasValue)
            {
                return 0;
            }
            // Clamps to the int range before the cast, so 3e9 gives int.MaxValue; in-range values
            // truncate toward zero, so -2.7 gives -2.
            if (d.Value > 2147483647.0)
            {
                return int.MaxValue;
            }
            if (d.Value < -2147483648.0)
            {
                return int.MinValue;
            }
            return (int)d.Value;
        }

        private object from_uint(DoubleN d)
        {
            if (!d.HasValue)
            {
                return 0u;
            }
            // Negative values clamp to 0, and values above 4294967295 clamp to uint.MaxValue.
            if (d.Value > 4294967295.0)
            {
                return uint.MaxValue;
            }
            if (d.Value < 0.0)
            {
                return 0u;
            }
            return (uint)d.Value;
        }

        private object from_long(DoubleN d)
        {
            if (!d.HasValue)
            {
                long result = 0L;
                return result;
            }
            // Uses the same clamp-then-truncate rule as from_int, over the long range.
            if (d.Value > 9.2233720368547758E+18)
            {
                long result = long.MaxValue;
                return result;
            }
            if (d.Value < -9.2233720368547758E+18)
            {
                long result = long.MinValue;
                return result;
            }
            return (long)d.Value;
        }

        private object from_ulong(DoubleN d)
        {
            if (!d.HasValue)
            {
                ulong result = 0uL;
                return result;
            }
            // Negative doubles read as 0, and values above the ulong range read as ulong.MaxValue.
            if (d.Value > 1.8446744073709552E+19)
            {
                ulong result = ulong.MaxValue;
                return result;
            }
            if (d.Value < 0.0)
            {
                ulong result = 0uL;
                return result;
            }
            return (ulong)d.Value;
        }

        private object from_sbyte(DoubleN d)
        {
            if (!d.HasValue)
            {
                sbyte result = 0;
                return result;
            }
            // Clamped to -128..127, so 200.0 gives 127.
            if (d.Value > 127.0)
            {
                sbyte result = sbyte.MaxValue;
                return result;
            }
            if (d.Value < -128.0)
            {
                sbyte result = -128;
                return result;
            }
            return (sbyte)d.Value;
        }

        private object from_short(DoubleN d)
        {
            if (!d.HasValue)
            {
                return (short)0;
            }
            // Clamped to -32768..32767, so 40000.0 gives 32767.
            if (d.Value > 32767.0)
            {
                return (short)32767;
            }
            if (d.Value < -32768.0)
            {
                return short.MinValue;
            }
            return (short)d.Value;
        }

        private object from_ushort(DoubleN d)
        {
            if (!d.HasValue)
            {
                return (ushort)0;
            }
            // Clamped to 0..65535, so -1.0 gives 0.
            if (d.Value > 65535.0)
            {
                return ushort.MaxValue;
            }
            if (d.Value < 0.0)
            {
                return (ushort)0;
            }
            return (ushort)d.Value;
        }

        /// <summary>
        /// A null value leaves every connector unfilled. A scalar goes to connector 0 and the rest
        /// are marked unfilled. An enumerable is walked until the connectors run out: with four
        /// connectors and a two-element array, connectors 0 and 1 are written and connectors 2 and
        /// 3 are marked unfilled.
        /// </summary>
        private void to_array()
        {
            if (value == null)
            {
                to_array(0);
                return;
            }
            // set_value returns false only for non-string enumerables, so a string is taken here
            // as a scalar.
            if (set_value((int)0, value))
            {
                to_array(1);
                return;
            }
            int num = 0;
            // The per-element result is not checked. A nested enumerable element writes nothing to
            // its connector but still uses up one slot.
            foreach (object item in (IEnumerable)value)
            {
                set_value(num, item);
                num++;
                // Stops once every connector has had an element; leftover elements are never
                // converted.
                if (num >= connectors.Length)
                {
                    break;
                }
            }
            to_array(num);
        }

        /// <summary>
        /// Every typed setter follows the same order: exact type, then string parse, then rejection
        /// of enumerables, then a Convert call whose exception becomes a ParseError. A failed parse
        /// still returns true, because the element was consumed and reported.
        /// </summary>
        private bool set_bool(int i, object o)
        {
            if (o is bool)
            {
                // true is stored as 100 and false as 0.
                set_double(i, ((bool)o) ? 100 : 0);
                return true;
            }
            if (o is string)
            {
                // bool.TryParse accepts only true/false text, ignoring case and surrounding
                // whitespace, so "1" fails and is reported as a parse error.
                if (bool.TryParse((string)o, out bool result))
                {
                    set_double(i, result ? 100 : 0);
                }
                else
                {
                    ParseError(i, (string)o, null);
                }
                return true;
            }
            if (o is IEnumerable)
            {
                return false;
            }
            try
            {
                // Convert.ToBoolean treats any non-zero number as true, so 5 stores 100.
                set_double(i, Convert.ToBoolean(o) ? 100 : 0);
            }
            catch (Exception exc)
            {
                ParseError(i, o.ToString(), exc);
            }
            return true;
        }

        private bool set_double(int i, object o)
        {
            if (o is double)
            {
                set_double(i, (double)o);
                return true;
            }
            if (o is string)
            {
                // String input goes through ConvertMfc.TryParseAnyDouble. Items typed as String
                // also write through this method.
                if (ConvertMfc.TryParseAnyDouble((string)o, out double result))
                {
                    set_double(i, result);
                }
                else
                {
                    ParseError(i, (string)o, null);
                }
                return true;
            }
            if (o is IEnumerable)
            {
                return false;
            }
            try
            {
                set_double(i, Convert.ToDouble(o));
            }
            catch (Exception exc)
            {
                ParseError(i, o.ToString(), exc);
            }
            return true;
        }

        private bool set_byte(int i, object o)
        {
            if (o is byte)
            {
                set_double(i, (byte)o);
                return true;
            }
            if (o is string)
            {
                // The integer parsers use the current culture and the default integer style,
                // unlike set_decimal and set_float. Text such as "12.0" or "1,000" therefore fails
                // and becomes a ParseError.
                if (byte.TryParse((string)o, out byte result))
                {
                    set_double(i, result);
                }
                else
                {
                    ParseError(i, (string)o, null);
                }
                return true;
            }
            if (o is IEnumerable)
            {
                return false;
            }
            try
            {
                // Convert.ToByte rounds fractional numbers and throws for values outside 0..255,
                // and that exception becomes a ParseError.
                set_double(i, Convert.ToByte(o));
            }
            catch (Exception exc)
            {
                ParseError(i, o.ToString(), exc);
            }
            return true;
        }

        private bool set_decimal(int i, object o)
        {
            if (o is decimal)
            {
                set_double(i, (double)(decimal)o);
                return true;
            }
            if (o is string)
            {
                // Parsed with NumberStyles.Any and the invariant culture, so a dot is the decimal
                // separator whatever the machine culture.
                if (decimal.TryParse((string)o, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result))
                {
                    set_double(i, (double)result);
                }
                else
                {
                    ParseError(i, (string)o, null);
                }
                return true;
            }
            if (o is IEnumerable)
            {
                return false;
            }
            try
            {
                // Decimal values travel onward as double, so digits beyond double precision are
                // lost.
                set_double(i, (double)Convert.ToDecimal(o));
            }
            catch (Exception exc)
            {
                ParseError(i, o.ToString(), exc);
            }
            return true;
        }

        private bool set_float(int i, object o)
        {
            if (o is float)
            {
                set_double(i, (float)o);
                return true;
            }
            if (o is string)
            {
                // Uses the same invariant-culture parsing as set_decimal.
                if (float.TryParse((string)o, NumberStyles.Any, CultureInfo.InvariantCulture, out float result))
                {
                    set_double(i, result);
                }
                else
                {
                    ParseError(i, (string)o, null);
                }
                return true;
            }
            if (o is IEnumerable)
            {
                return false;
            }
            try
            {
                set_double(i, Convert.ToSingle(o));
            }
            catch (Exception exc)
            {
                ParseError(i, o.ToString(), exc);
            }
            return true;
        }

        private bool set_int(int i, object o)
        {
            if (o is int)
            {
                set_double(i, (int)o);
                return true;
            }
            if (o is string)
            {
                if (int.TryParse((string)o, out int result))
                {
                    set_double(i, result);
                }
                else
                {
                    ParseError(i, (string)o, null);
                }
                return true;
            }
            if (o is IEnumerable)
            {
                return false;
            }
            try
            {
                // Convert.ToInt32 rounds half to even, so a double 2.5 becomes 2 and 3.5 becomes
                // 4.
                set_double(i, Convert.ToInt32(o));
            }
            catch (Exception exc)
            {
                ParseError(i, o.ToString(), exc);
            }
            return true;
        }

        private bool set_long(int i, object o)
        {
            if (o is long)
            {
                // Long values beyond 2^53 may not convert to double exactly.
                set_double(i, (long)o);
                return true;
            }
            if (o is string)
            {
                if (long.TryParse((string)o, out long result))
                {
                    set_double(i, result);
                }
                else
                {
                    ParseError(i, (string)o, null);
                }
                return true;
            }
            if (o is IEnumerable)
            {
                return false;
            }
            try
            {
                set_double(i, Convert.ToInt64(o));
            }
            catch (Exception exc)
            {
                ParseError(i, o.ToString(), exc);
            }
            return true;
        }

        private bool set_sbyte(int i, object o)
        {
            if (o is sbyte)
            {
                set_double(i, (sbyte)o);
                return true;
            }
            if (o is string)
            {
                if (sbyte.TryParse((string)o, out sbyte result))
                {
                    set_double(i, result);
                }
                else
                {
                    ParseError(i, (string)o, null);
                }
                return true;
            }
            if (o is IEnumerable)
            {
                return false;
            }
            try
            {
                set_double(i, Convert.ToSByte(o));
            }
            catch (Exception exc)
            {
                ParseError(i, o.ToString(), exc);
            }
            return true;
        }

        private bool set_short(int i, object o)
        {
            if (o is short)
            {
                set_double(i, (short)o);
                return true;
            }
            if (o is string)
            {
                if (short.TryParse((string)o, out short result))
                {
                    set_double(i, result);
                }
                else
                {
                    ParseError(i, (string)o, null);
                }
                return true;
            }
            if (o is IEnumerable)
            {
                return false;
            }
            try
            {
                set_double(i, Convert.ToInt16(o));
            }
            catch (Exception exc)
            {
                ParseError(i, o.ToString(), exc);
            }
            return true;
        }

        private bool set_uint(int i, object o)
        {
            if (o is uint)
            {
                set_double(i, (uint)o);
                return true;
            }
            if (o is string)
            {
                if (uint.TryParse((string)o, out uint result))
                {
                    set_double(i, result);
                }
                else
                {
                    ParseError(i, (string)o, null);
                }
                return true;
            }
            if (o is IEnumerable)
            {
                return false;
            }
            try
            {
                set_double(i, Convert.ToUInt32(o));
            }
            catch (Exception exc)
            {
                ParseError(i, o.ToString(), exc);
            }
            return true;
        }

        private bool set_ulong(int i, object o)
        {
            if (o is ulong)
            {
                set_double(i, (ulong)o);
                return true;
            }
            if (o is string)
            {
                if (ulong.TryParse((string)o, out ulong result))
                {
                    set_double(i, result);
                }
                else
                {
                    ParseError(i, (string)o, null);
                }
                return true;
            }
            if (o is IEnumerable)
            {
                return false;
            }
            try
            {
                set_double(i, Convert.ToUInt64(o));
            }
            catch (Exception exc)
            {
                ParseError(i, o.ToString(), exc);
            }
            return true;
        }

        private bool set_ushort(int i, object o)
        {
            if (o is ushort)
            {
                set_double(i, (ushort)o);
                return true;
            }
            if (o is string)
            {
                if (ushort.TryParse((string)o, out ushort result))
                {
                    set_double(i, result);
                }
                else
                {
                    ParseError(i, (string)o, null);
                }
                return true;
            }
            if (o is IEnumerable)
            {
                return false;
            }
            try
            {
                set_double(i, Convert.ToUInt16(o));
            }
            catch (Exception exc)
            {
                ParseError(i, o.ToString(), exc);
            }
            return true;
        }

        /// <summary>
        /// All setters end here. The value is checked against this connector's own Min and Max:
        /// with Max 100, a write of 150 stores no value, and instead the connector gets a null
        /// reason and a ValueOutOfRange message with the value text and path plus name.
        /// </summary>
        private void set_double(int i, double value)
        {
            PortConnector portConnector = connectors[i];
            if (value > portConnector.Max || value < portConnector.Min)
            {
                // The null reason carries the current TimeStamp, as the in-range write below does.
                portConnector.SetValueFromPin((NullReasons)5, read_before_write, false, TimeStamp);
                MsgMfc.SendMessage(portConnector, SystemMessageId.ValueOutOfRange, new string[2]
                {
                    value.ToString(),
                    ItemPath + ItemName
                });
            }
            else
            {
                connectors[i].SetValueFromPin(value, read_before_write, false, TimeStamp);
            }
        }

        /// <summary>
        /// Gives connector id a null reason and reports the raw text, the path, the name and the
        /// exception message, which is empty when no exception was caught.
        /// </summary>
        public void ParseError(int id, string value, Exception exc)
        {
            PortConnector portConnector = connectors[id];
            portConnector.SetValueFromPin((NullReasons)7, read_before_write, false);
            MsgMfc.SendMessage(portConnector, SystemMessageId.PortGetValueFailed, new string[4]
            {
                value,
                ItemPath,
                ItemName,
                (exc != null) ? exc.Message : string.Empty
            });
        }

        /// <summary>
        /// Marks connectors from start to the end as unfilled: each gets a null reason and a
        /// PortGetValueFailed message naming its ConID. A start equal to the connector count does
        /// nothing.
        /// </summary>
        private void to_array(int start)
        {
            for (int i = start; i < connectors.Length; i++)
            {
                PortConnector portConnector = connectors[i];
                portConnector.SetValueFromPin((NullReasons)2, read_before_write, false);
                MsgMfc.SendMessage(portConnector, SystemMessageId.PortGetValueFailed, new string[2]
                {
                    "null",
                    portConnector.ConID.ToString()
                }, true);
            }
        }

        /// <summary>
        /// Diagnostic only: it runs when the base port's Trace is on and changes no connector. A
        /// wrongTime not later than TimeStamp is reported as wrong and a later one as OK, both
        /// under ValueOutOfRange.
        /// </summary>
        public void TimeError(DateTime wrongTime)
        {
            if (baseport.Trace)
            {
                if (TimeStamp >= wrongTime)
                {
                    MsgMfc.SendMessage(baseport, SystemMessageId.ValueOutOfRange, new string[2]
                    {
                        "Time Stamp wrong double, Time stamp of OPC:" + wrongTime,
                        ItemName
                    });
                }
                else
                {
                    MsgMfc.SendMessage(baseport, SystemMessageId.ValueOutOfRange, new string[2]
                    {
                        "Time Stamp OK double :)   Time stamp of OPC:" + wrongTime,
                        ItemName
                    });
                }
            }
        }

        public void QualityError(string badQuality)
        {
            // Trace only decides whether the message is sent; the connectors below get a null
            // reason in every case.
            if (baseport.Trace)
            {
                MsgMfc.SendMessage(baseport, SystemMessageId.PortGetValueFailed, new string[2]
                {
                    "OPC Bad Quality:" + badQuality,
                    ItemPath + ItemName
                }, false);
            }
            for (int i = 0; i < connectors.Length; i++)
            {
                connectors[i].SetValueFromPin((NullReasons)2, read_before_write, false, TimeStamp);
            }
        }

        /// <summary>
        /// Gives every connector a null reason stamped with TimeStamp, with read-before-write
        /// forced to false.
        /// </summary>
        public void CommunicationError()
        {
            for (int i = 0; i < connectors.Length; i++)
            {
                connectors[i].SetValueFromPin((NullReasons)6, false, false, TimeStamp);
            }
        }
    }
}
