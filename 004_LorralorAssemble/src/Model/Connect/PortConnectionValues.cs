/*
 * Holds the settings of one port connection (an empty value, a from-range, a to-range and three
 * flags) and writes them to or reads them from a stream in a fixed byte layout behind a one-byte
 * version header. PortConnectionValues carries the data, can be copied and can be serialized.
 * PortConnectionValuesList keeps an array of them that is resized by building a new array each
 * time, keeping the existing entries at their indices.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Graph;
using Lorralor.Assemble.Model.IO;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Connect
{
    public class PortConnectionValues : ICloneable, ISerializeMfc
    {
        public DoubleN EmptyValue;
        public DoubleN FromMinValue;
        public DoubleN FromMaxValue;
        public DoubleN ToMaxValue;
        public DoubleN ToMinValue;
        public bool DirectMove;

        public bool CbOnSinkChecked;
        public bool CbOffSinkChecked;
        public DoubleN LastValue;

        /// <summary>
        /// Written as the header byte by Serialize; DeSerialize accepts only the value 1.
        /// </summary>
        private byte version = 1;

        public PortConnectionValues()
        {
        }

        /// <summary>
        /// Copies the five DoubleN fields and the three flags from old, which must not be null;
        /// Clone relies on this constructor.
        /// </summary>
        public PortConnectionValues(PortConnectionValues old)
        {
            EmptyValue = old.EmptyValue;
            FromMinValue = old.FromMinValue;
            FromMaxValue = old.FromMaxValue;
            ToMaxValue = old.ToMaxValue;
            ToMinValue = old.ToMinValue;
            DirectMove = old.DirectMove;

            CbOnSinkChecked = old.CbOnSinkChecked;
            CbOffSinkChecked = old.CbOffSinkChecked;
        }

        public object Clone()
        {
            return new PortConnectionValues(this);
        }

        /// <summary>
        /// The order here (EmptyValue, FromMin, FromMax, ToMax, ToMin, then DirectMove, CbOnSink,
        /// CbOffSink) must match DeSerialize exactly, because the fields are read back by position.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(version);

            EmptyValue.Serialize(serializer, stream);
            FromMinValue.Serialize(serializer, stream);
            FromMaxValue.Serialize(serializer, stream);
            ToMaxValue.Serialize(serializer, stream);
            ToMinValue.Serialize(serializer, stream);

            stream.WriteByte(serializer.SerializeBoolToByte(DirectMove));
            stream.WriteByte(serializer.SerializeBoolToByte(CbOnSinkChecked));
            stream.WriteByte(serializer.SerializeBoolToByte(CbOffSinkChecked));
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // At end of stream ReadByte returns -1, which the cast turns into 255, so a truncated
            // stream falls into the header-mismatch branch.
            byte passCode = (byte) stream.ReadByte();
            if (passCode == 1)
            {
                EmptyValue.DeSerialize(serializer, stream);
                FromMinValue.DeSerialize(serializer, stream);
                FromMaxValue.DeSerialize(serializer, stream);
                ToMaxValue.DeSerialize(serializer, stream);
                ToMinValue.DeSerialize(serializer, stream);
                DirectMove = serializer.DeSerializeBool(stream);
                CbOnSinkChecked = serializer.DeSerializeBool(stream);
                CbOffSinkChecked = serializer.DeSerializeBool(stream);
            }
            else
            {
                // Any header other than 1 stops the read before any field is touched, and the
                // message carries the byte that was found.
                throw new NotSupportedException("ERROR-109, Header Mismatch: " + passCode);
            }
        }
    }


    public class PortConnectionValuesList : ISerializableList, IDisposable
    {
        public PortConnectionValues[] Values;

        public PortConnectionValuesList()
        {
            Values = new PortConnectionValues[0];
        }

        /// <summary>
        /// Returns the current Values array itself, so a reference taken here goes stale after any
        /// resize, RemoveAt or Dispose.
        /// </summary>
        public Array Array
        {
            get { return Values; }
        }

        public void Create(int iCount)
        {
            AdjustCountNew(iCount);
        }

        /// <summary>
        /// 새로 객체를 생성
        /// </summary>
        public void AdjustCountNew(int iLengthNew)
        {
            // Shrinking drops the tail entries; growing keeps the old ones. For example, going
            // from 2 to 4 moves entries 0 and 1 and fills 2 and 3 with new default objects.
            if (iLengthNew == Values.Length) return;

            PortConnectionValues[] neoList = new PortConnectionValues[iLengthNew];

            // Each old slot is set to null after its entry moves, so the old array no longer holds
            // the entries.
            for (int inx = 0; inx < iLengthNew; inx++)
                if (inx < Values.Length)
                {
                    neoList[inx] = Values[inx];
                    Values[inx] = null;
                }
                else neoList[inx] = new PortConnectionValues();

            Values = neoList;
        }


        /// <summary>
        /// 서로 복사하는 방식
        /// </summary>
        public void AdjustCountClone(int iLengthNew, PortConnectionValues pcv, int iCurrent)
        {
            if (iLengthNew == Values.Length) return;

            PortConnectionValues[] neoList = new PortConnectionValues[iLengthNew];

            // Only new slots use pcv. Going from 1 to 3 with iCurrent 2 gives slot 1 a clone and
            // slot 2 pcv itself. If iCurrent is below the old length, every new slot gets a clone.
            for (int inx = 0; inx < iLengthNew; inx++)
                if (inx < Values.Length)
                {
                    neoList[inx] = Values[inx];
                    Values[inx] = null;
                }
                else if (inx == iCurrent) neoList[inx] = pcv;
                else neoList[inx] = (PortConnectionValues) pcv.Clone();

            Values = neoList;
        }

        public void RemoveAt(int iRemove)
        {
            // An out-of-range index does nothing and does not throw.
            if (iRemove >= Values.Length || iRemove < 0) return;

            PortConnectionValues[] neoList = new PortConnectionValues[Values.Length - 1];

            for (int inx = 0; inx < iRemove; inx++) neoList[inx] = Values[inx];
            // Entries after the removed one move down one place. Removing index 1 from [a, b, c]
            // gives [a, c].
            for (int inx = iRemove; inx < neoList.Length; inx++) neoList[inx] = Values[inx + 1];

            Values = neoList;
        }

        public void Dispose()
        {
            // After Dispose the list is empty and can still be used, since Values is an empty
            // array rather than null.
            for (int inx = 0; inx < Values.Length; inx++) Values[inx] = null;
            Values = new PortConnectionValues[0];
        }
    }
}
