using System;
using System.Linq;
using System.IO;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Common
{
	/// <summary>
	/// A double that can instead carry a NullReasons code saying why it is missing, or carry text.
	/// HasValue is true only when the reason is HasValue and the number is not NaN.
	/// </summary>
	public struct DoubleN : INullableValue, ISerializeMfc
	{
		#region Public Constants

		/// <summary>
		/// Marks a missing value in text form. ToString writes this prefix followed by the reason
		/// code (for example "N3"), and Parse reads that form back.
		/// </summary>
		public const char cNullPrefix = 'N';

		public static readonly DoubleN Null = new DoubleN(NullReasons.Null);

		public static readonly DoubleN ValueNotFetchable = new DoubleN(NullReasons.ValueNotFetchable);

		#endregion Public Constants

		#region Private Member Variables

		private double _Val;
		private string _ValString;
		private NullReasons _NullReason;

		#endregion Private Member Variables

		#region Constructor

		/// <summary>
		/// Constructor initialized with double value.
		/// </summary>
		public DoubleN(double val)
		{
			_NullReason = NullReasons.HasValue;
			this._Val = val;
			_ValString = null;
		}

		/// <summary>
		/// Constructor initialized with string value.
		/// </summary>
		public DoubleN(string val)
		{
			// Null or empty text gives a missing value with reason Initial, not an empty text
			// value.
			if (string.IsNullOrEmpty(val))
			{
				_NullReason = NullReasons.Initial;
				_Val = 0;
				_ValString = null;
			}
			else
			{
				_NullReason = NullReasons.HasValue;
				// For text, the numeric part holds the text length, so "abc" gives 3. HasValue,
				// Value and the explicit cast then report that length.
				this._Val = val.Length;
				_ValString = val;
			}
		}

		/// <summary>
		/// Constructor initialized with Nullable double value.
		/// </summary>
		public DoubleN(double? val)
		{
			if (val != null)
			{
				_NullReason = NullReasons.HasValue;
				this._Val = (double)val;
				_ValString = null;
			}
			else
			{
				_NullReason = NullReasons.Initial;
				_Val = 0;
				_ValString = null;
			}
		}


		/// <summary>
		/// Constructor initialized with NullReasons;
		/// </summary>
		public DoubleN(NullReasons nullReason)
		{
			_NullReason = nullReason;
			_Val = 0;
			_ValString = null;
		}


		/// <summary>
		/// Copy constructor
		/// </summary>
		public DoubleN(DoubleN from)
		{
			this._NullReason = from._NullReason;
			this._Val = from._Val;
			this._ValString = from._ValString;
		}

		#endregion Constructor

		#region Method

		/// <summary>
		/// Convert DoubleN to Nullable<double>
		/// </summary>
		public double? ToNullableDouble()
		{
			if (HasValue)
				return _Val;
			else
				return null;
		}

		#endregion Method


		#region Properties

		/// <summary>
		/// Indicates whether the current Nullable<double> object has a value.
		/// </summary>

		public bool HasValue
		{
			// NaN counts as missing even when the reason is HasValue, so a NaN produced by
			// arithmetic reads as no value.
			get { return (_NullReason == NullReasons.HasValue) && !double.IsNaN(_Val); }
		}

		/// <summary>
		/// Indicates whether the current has a value and that value is greate than 0.
		/// </summary>
		public bool HasValueGT0
		{
			get { return (_NullReason == NullReasons.HasValue) && !double.IsNaN(_Val) && _Val > 0; }
		}

		/// <summary>
		/// Indicates whether the current Value is a string.
		/// </summary>

		public bool IsString
		{
			get { return _ValString != null; }
		}

		/// <summary>
		/// Gets or sets the reason for missing value/
		/// </summary>

		public NullReasons NullReason
		{
			get { return _NullReason; }
			set { _NullReason = value; }
		}


		/// <summary>
		/// Gets the value of the current Nullable<double> object if it has been assigned a valid underlying value
		/// </summary>
		public double Value
		{
			get
			{
				if (!HasValue)
				{
					throw new System.InvalidOperationException("Nullable<double> object has no value.");
				}
				return this._Val;
			}
		}

		#endregion Properties

		#region Overrides

		/// <summary>Serves as a hash function for a particular type.</summary>
		/// <returns>A hash code for the current Nullable<Double>.</returns>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}


		/// <summary>Retrieves the string representation of the current instance. </summary>
		/// <returns>The string representation of the current instance.</returns>
		/// <filterpriority>2</filterpriority>
		public override string ToString()
		{
			if (HasValue)
			{
				if (_ValString == null)
					return this.Value.ToString();
				else
					return _ValString;
			}
			else
			{
				return cNullPrefix + ("" + (byte)NullReason);
			}
		}

		/// <summary>Retrieves the string representation of the current instance. </summary>
		/// <returns>The string representation of the current instance.</returns>
		/// <filterpriority>2</filterpriority>
		public string ToString(IFormatProvider format)
		{
			if (HasValue)
			{
				if (_ValString == null)
					return this.Value.ToString(format);
				else
					return _ValString;
			}
			else
			{
				return cNullPrefix + ("" + (byte)NullReason);
			}
		}

		#endregion Overrides

		#region Static Methods

		/// <summary>
		/// Null or empty input gives ConvertError. A leading prefix followed by a byte gives that
		/// reason, and any other suffix gives ConvertError. A parsable number gives a value, and
		/// anything else is kept as text. Text that starts with the prefix can therefore never come
		/// back as text.
		/// </summary>
		public static DoubleN Parse(string strVal)
		{
			if (!string.IsNullOrEmpty(strVal))
			{
				if (strVal[0] == cNullPrefix)
				{
					byte bytVal = 0;
					if (ConvertExt.TryParseByte(strVal.Substring(1), out bytVal))
						return new DoubleN((NullReasons)bytVal);
					else
						return new DoubleN(NullReasons.ConvertError);
				}
				else
				{
					double dblVal = 0;
					if (ConvertMfc.TryParseDouble(strVal, out dblVal))
						return new DoubleN(dblVal);
					else
						return new DoubleN(strVal);
				}
			}
			else
				return new DoubleN(NullReasons.ConvertError);
		}


		/// <summary>
		/// Unpacks decimal digits W HH MM HH MM. For example, 108301730 gives WT 1, from 08:30, to
		/// 17:30. The value is truncated to int first. Hour 24 is accepted. A missing value or any
		/// field out of range returns false with all outputs set to 0.
		/// </summary>
		public static bool ToTimeRange(DoubleN value, out int iWT, out int iFromHH, out int iFromMM, out int iToHH, out int iToMM)
		{
			if (value.HasValue)
			{
				try
				{
					iWT = ((int)value.Value / 100000000);
					int tmp = ((int)value.Value % 100000000);
					iFromHH = tmp / 1000000;
					tmp %= 1000000;
					iFromMM = tmp / 10000;
					tmp %= 10000;
					iToHH = tmp / 100;
					iToMM = tmp % 100;
					if (((iWT >= 0) && (iWT <= 9)) &&
						((iFromHH >= 0) && (iFromHH <= 24)) &&
						((iFromMM >= 0) && (iFromMM <= 59)) &&
						((iToHH >= 0) && (iToHH <= 24)) &&
						((iToMM >= 0) && (iToMM <= 59)))
						return true;
				}
				catch (Exception)
				{
				}
			}
			iWT = 0;
			iFromHH = 0;
			iToHH = 0;
			iFromMM = 0;
			iToMM = 0;
			return false;
		}

		public static DoubleN FromTimeRange(int iWT, int iFromHH, int iFromMM, int iToHH, int iToMM)
		{
			// Builds the same digits as text and parses them, so (1,8,30,17,30) gives 108301730. A
			// WT of 0 loses its leading digit in the parse, and ToTimeRange still decodes the
			// result as WT 0.
			if (((iWT >= 0) && (iWT <= 9)) &&
				((iFromHH >= 0) && (iFromHH <= 24)) &&
				((iFromMM >= 0) && (iFromMM <= 59)) &&
				((iToHH >= 0) && (iToHH <= 24)) &&
				((iToMM >= 0) && (iToMM <= 59)))
				return Parse(iWT.ToString("0") + iFromHH.ToString("00") + iFromMM.ToString("00") + iToHH.ToString("00") + iToMM.ToString("00"));
			else
				return new DoubleN(NullReasons.ConvertError);
		}

		#endregion Static Methods


		#region IEquatable<Nullable<double>> Members

		/// <summary>
		/// Indicates whether the current Nullable<double> object is equal to a specified object.
		/// </summary>
		public override bool Equals(object obj)
		{
			// A null object equals only a missing value.
			if (obj == null)
				return !HasValue;

			if (obj is DoubleN)
				return this.Equals((DoubleN)obj);

			if (HasValue)
			{
				if (_ValString == null)
					return (obj is double) && ((double)obj == _Val);
				else
					return string.Equals(_ValString, obj.ToString());
			}
			else
				return false;
		}


		/// <summary>
		/// Indicates whether the current Nullable<double> object is equal to another Nullable<double> object.
		/// </summary>
		public bool Equals(DoubleN other)
		{
			// Numbers compare by value. Two missing values are equal only when their reasons
			// match. Text compares only with text, ordinally.
			if ((other._ValString == null) && (_ValString == null))
			{
				if (other.HasValue && HasValue)
					return other._Val == _Val;
				else
					return ((other.HasValue == HasValue) && (other.NullReason == NullReason));
			}
			else
			{
				if ((other._ValString == null) || (_ValString == null))
					return false;

				return string.Equals(other._ValString, _ValString);
			}
		}

		#endregion IEquatable<Nullable<double>> Members

		#region Operator Overloads

		/// <summary>
		/// Overloads operator * so that it can operate on values of type Nullable<double>
		/// </summary>
		public static DoubleN operator *(DoubleN v1, DoubleN v2)
		{
			// Multiply and divide give Invalid when either side is missing.
			if (v1.HasValue && v2.HasValue)
				return new DoubleN(v1.Value * v2.Value);
			else
				return new DoubleN(NullReasons.Invalid);
		}


		/// <summary>
		/// Overloads operator / so that it can operate on values of type Nullable<double>
		/// </summary>

		public static DoubleN operator /(DoubleN v1, DoubleN v2)
		{
			if (v1.HasValue && v2.HasValue)
				return new DoubleN(v1.Value / v2.Value);
			else
				return new DoubleN(NullReasons.Invalid);
		}


		/// <summary>
		/// Overloads operator + so that it can operate on values of type Nullable<double>
		/// </summary>
		public static DoubleN operator +(DoubleN v1, DoubleN v2)
		{
			// Add and subtract treat a missing side as 0, so missing - 5 gives -5. When both sides
			// are missing, v1 and its reason are returned.
			if (v1.HasValue)
			{
				if (v2.HasValue)
					return new DoubleN(v1.Value + v2.Value);
				else
					return new DoubleN(v1.Value);
			}
			else
			{
				if (v2.HasValue)
					return new DoubleN(v2.Value);
				else
					return new DoubleN(v1);
			}
		}


		/// <summary>
		/// Overloads operator - so that it can operate on values of type Nullable<double>
		/// </summary>

		public static DoubleN operator -(DoubleN v1, DoubleN v2)
		{
			if (v1.HasValue)
			{
				if (v2.HasValue)
					return new DoubleN(v1.Value - v2.Value);
				else
					return new DoubleN(v1.Value);
			}
			else
			{
				if (v2.HasValue)
					return new DoubleN(-v2.Value);
				else
					return new DoubleN(v1);
			}
		}


		/// <summary>
		/// Overloads operator == so that it can operate on values of type Nullable<double>. Two Nullable<double> objects
		/// are equal if both HasValue is false or (HasValue is true and Value are equal)
		/// </summary>
		public static bool operator ==(DoubleN v1, DoubleN v2)
		{
			return v1.Equals(v2);
		}

		/// <summary>
		/// Overloads operator != so that it can operate on values of type Nullable<double>. Two Nullable<double> objects
		/// are not equal if both HasValue is true and Values are not equal.
		/// </summary>
		public static bool operator !=(DoubleN v1, DoubleN v2)
		{
			return !v1.Equals(v2);
		}


		/// <summary>
		/// Overloads operator > so that it can operate on values of type Nullable<double>. v1 is greater than v2 if
		/// both v1 and v2 HasValue are true and v1.Value is greater than v2.Value.
		/// </summary>
		/// <param name="v1">First Nullable<double> object</param>
		/// <param name="v2">Second Nullable<double> object</param>
		/// <returns>true or false</returns>
		public static bool operator >(DoubleN v1, DoubleN v2)
		{
			// Any comparison with a missing side is false both ways, so !(a > b) does not imply a
			// <= b.
			return ((v1.HasValue && v2.HasValue && (v1.Value > v2.Value)));
		}


		/// <summary>
		/// Overloads operator < so that it can operate on values of type Nullable<double>. v1 is less than v2 if
		/// both v1 and v2 HasValue are true and v1.Value is less than v2.Value.
		/// </summary>
		/// <param name="v1">First Nullable<double> object</param>
		/// <param name="v2">Second Nullable<double> object</param>
		/// <returns>true or false</returns>
		public static bool operator <(DoubleN v1, DoubleN v2)
		{
			return (v1.HasValue && v2.HasValue && (v1.Value < v2.Value));
		}

		#endregion Operator Overloads


		#region Value Access

		/// <summary>
		/// Gets the Value for Nullable
		/// </summary>
		public object GetValue()
		{
			if (HasValue)
				if (_ValString == null)
					return _Val;
				else
					return _ValString;
			else
				return null;
		}

		/// <summary>
		/// Gets the value of the current Nullable<double> object if it has been assigned a valid underlying value.
		/// Otherwise, returns the defValue.
		/// </summary>
		/// <param name="defValue">The value to return if HasValue is false. </param>
		/// <returns>Value or defValue</returns>
		public Double GetValueOrDefault(double defValue)
		{
			if (HasValue)
				return _Val;
			else
				return defValue;
		}


		#endregion Value Access


		#region Casting Overloads

		/// <summary>
		/// Implicit conversion from NullReasons to Nullable<double>.
		/// </summary>
		public static implicit operator DoubleN(NullReasons val)
		{
			return new DoubleN(val);
		}


		/// <summary>
		/// Implicit conversion from double to Nullable<double>.
		/// </summary>
		public static implicit operator DoubleN(double val)
		{
			return new DoubleN(val);
		}


		/// <summary>
		/// Implicit conversion from <b>null</b> to Nullable<double>.
		/// </summary>
		public static implicit operator DoubleN(DummyClass val)
		{
			return new DoubleN(NullReasons.Initial);
		}

		/// <summary>
		/// Explicit conversion from Nullable<double> to t double.
		/// </summary>

		public static explicit operator double(DoubleN val)
		{
			// Returns the raw field without checking HasValue: a missing value gives 0, and text
			// gives its length.
			return val._Val;
		}


		#endregion Casting Overloads

		#region Serialize/DeSerialize

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			byte[] bytes = Serialize(serializer);

			stream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// A missing value serializes to one byte, its reason code. A number serializes to 10
		/// bytes: the reason byte, the byte returned by ConvertDouble2ULong, then the ulong
		/// big-endian in bytes 2..9. Text serializes to 0x0A followed by the serializer's string
		/// bytes.
		/// </summary>
		public byte[] Serialize(SerializeMfc serializer)
		{
			byte[] retVal;

			byte bytNullReason = (byte)_NullReason;
			if (bytNullReason == (byte)NullReasons.HasValue)
			{
				if (_ValString == null)
				{
					retVal = new byte[10];
					retVal[0] = bytNullReason;

					// Zero and 100 skip the conversion. Zero leaves every byte after the reason at
					// 0, and 100 sets only the last byte.
					if (_Val == 0)
					{
						return retVal;
					}
					else if (_Val == 100)
					{
						retVal[9] = (byte)100;
						return retVal;
					}
					else
					{
						ulong data;
						byte bytePositive = Lorralor.Assemble.Model.Compatibility.MathMfc.ConvertDouble2ULong(_Val, out data);
						retVal[1] = bytePositive;
						retVal[9] = (byte)data;
						// The array starts zeroed, so each byte is written only once the value
						// reaches it. For example, 0x1234 sets byte 8 to 0x12 and byte 9 to 0x34.
						if (data >= 0x100)
						{
							retVal[8] = (byte)(data >> 8);
							if (data >= 0x10000)
							{
								retVal[7] = (byte)(data >> 16);
								if (data >= 0x1000000)
								{
									retVal[6] = (byte)(data >> 24);
									if (data >= 0x100000000)
									{
										int i = 2;
										// For values of 2^32 or more, shifts 56..32 fill bytes
										// 2..5.
										for (int n = 7; n > 3; n--)
										{
											retVal[i] = (byte)(data >> (n * 8));
											i++;
										}
									}
								}
							}
						}
						return retVal;
					}

				}
				else
				{
					byte[] buf = serializer.SerializeString(_ValString);
					byte[] retVal1 = new byte[buf.Length + 1];
					retVal1[0] = 0x0A;
					Array.Copy(buf, 0, retVal1, 1, buf.Length);
					return retVal1;
				}
			}
			else
				return new byte[] { (byte)bytNullReason };
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// At end of stream ReadByte returns -1, which becomes reason code 255.
			_NullReason = (NullReasons)(byte)stream.ReadByte();
			if (_NullReason == NullReasons.HasValue)
			{
				_Val = serializer.DeSerializeDouble(stream);
			}
			else if (_NullReason == NullReasons.String)
			{
				_ValString = serializer.DeSerializeString(stream);

				// Text is stored like the string constructor stores it: reason HasValue, with the
				// length as the number. Null text becomes empty, giving length 0.
				_NullReason = NullReasons.HasValue;

				if (string.IsNullOrEmpty(_ValString))
					_ValString = string.Empty;

				_Val = _ValString.Length;
			}
		}

		public void DeSerialize(SerializeMfc serializer, byte[] data)
		{
			MemoryStream stream = new MemoryStream(data);
			try
			{
				DeSerialize(serializer, stream);
			}
			finally
			{
				stream.Dispose();
			}
		}

		#endregion Serialize/DeSerialize
	}
}
