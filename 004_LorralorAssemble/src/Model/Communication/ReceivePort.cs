using System;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// ReceivePort object
    /// </summary>
    public class ReceivePort : ISerializeMfc
    {
        /// <summary>
        /// Name
        /// </summary>
        public string Name = "";

        /// <summary>
        /// Hint
        /// </summary>
        public UInt32 Hint;

        /// <summary>
        /// Format version written first by Serialize; DeSerialize accepts only version 1.
        /// </summary>
        byte version = 1;

        /// <summary>
        /// Empty constructor
        /// </summary>
        public ReceivePort()
        {
        }

        #region ISerialize Member
        /// <summary>
        /// String representation
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Example: Name "A" with Hint 5 gives "A:5s".
            return Name + ":" + Hint.ToString() + "s";
        }


        /// <summary>
        /// Object -> Stream
        /// </summary>
        /// <param name="serializer">SerializeMfc object</param>
        /// <param name="stream">Stream object</param>
        public void Serialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            // Field order is version byte, Name, Hint; DeSerialize must read in the same order.
            stream.WriteByte(version);

            stream.Write(serializer.SerializeString(Name));
            stream.Write(serializer.SerializeCount(Hint));
        }
        /// <summary>
        /// Stream -> Object
        /// </summary>
        /// <param name="serializer">SerializeMfc object</param>
        /// <param name="stream">Stream object</param>
        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            // ReadByte returns -1 at end of stream, which casts to 255 and ends up in the
            // NotSupportedException.
            byte version = (byte)stream.ReadByte();
            if (version == 1)
            {
                Name = serializer.DeSerializeString(stream);
                Hint = serializer.DeSerializeCount(stream);
            }
            else
                throw new NotSupportedException("DeSerialize ReceivePort: Version = " + version.ToString());
        }

        #endregion
    }
}
