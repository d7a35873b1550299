using System;


using System.IO;



using Lorralor.Assemble.Model.Common;

using Lorralor.Assemble.Model.Serializer;





namespace Lorralor.Assemble.Model.Communication 

{
    /// <summary>

    /// Object for the messages from the Message Panel and Trace Panel

    /// </summary>

    [Serializable()]

    public class MessageItem : BaseItem, ISerializeMfc 

    {

        /// <summary>

        /// The Message ID for translation

        /// </summary>

        private SystemMessageId _messageID;

        /// <summary>

        /// Additional message text

        /// </summary>

        private string[] _messageText;

        /// <summary>

        /// Error StackTrace

        /// </summary>

        private string _stackTrace;

        /// <summary>

        /// Message Level (e.g, Error, Warning)

        /// </summary>

        private ResultTypes _resultType;

        /// <summary>

        /// Version number for serialization

        /// 

        /// First Version 1: Feb 18, 2008 

        /// Second Version 2: Because of Flexi Version seperate MessageIDs (uint to int), Feb 26, 2015

        /// </summary>

        private byte _versionNumber = 2;

         /// <summary>

         /// Constructor

         /// </summary>

         /// <param name="pResultType">Message Level (e.g, Error, Warning)</param>

         /// <param name="pFBGuid">Id of the sending Module (FB)</param>

         /// <param name="pFBAddress">Address of the sending Module (FB)</param>

         /// <param name="pMessageID">Message ID for translation</param>

         /// <param name="pMessageText">Additional message text</param>

         /// <param name="pStackTrace">Error StackTrace</param>

        public MessageItem(ResultTypes pResultType, string pFBGuid, ushort pFBAddress, byte pConnectorID, ushort pConnectionID, SystemMessageId pMessageID, string[] pMessageText, string pStackTrace) : base(pFBGuid, pFBAddress, pConnectorID, pConnectionID)

        {

            _messageID    = pMessageID;

            _messageText  = pMessageText;

            _stackTrace   = pStackTrace;

            _resultType   = pResultType;

        }

        /// <summary>

        /// Constructor

        /// </summary>

        public MessageItem()

        {

        }



        #region Properties

        /// <summary>

        /// Message ID for translation

        /// </summary>

        public SystemMessageId MessageID

        {

            get { return _messageID; }

        }

        /// <summary>

        /// Additional message text

        /// </summary>

        public string[] MessageText

        {

            get { return _messageText; }

        }

        /// <summary>

        /// Error StackTrace

        /// </summary>

        public string StackTrace

        {

            get { return _stackTrace; }

        }

        /// <summary>

        /// Message Level

        /// </summary>

        public ResultTypes ResultType

        {

            get { return _resultType; }

        }

        #endregion Properties

        #region Serialize Functions

        /// <summary>

        /// Serialize the given informations in a stream for saving locatlly or sending via network or internet.

        /// </summary>

        /// <param name="serializer">Serialization class for serializing the informations to serialize </param>

        /// <param name="stream">stream to write the serialized data bytes</param>

        public void Serialize(SerializeMfc serializer, Stream stream)

        {

            // save current version number

            stream.Write(serializer.SerializeByte(_versionNumber));

            // serialize properties from baseclass

            base.Serialize(serializer, stream);

            // serialize properties

            stream.Write(serializer.SerializeByte((byte) _resultType));

            // Written as int since version 2; DeSerialize reads an int for version 1 as well.
            stream.Write(serializer.SerializeInt((int) _messageID));

            if (_messageText == null)

            {

                // Stored back in the field, so after serializing MessageText is an empty array
                // rather than null, and the count written is 0.
                _messageText = new string[0];

            }

            // The count must come before the strings, since DeSerialize sizes the array from it.
            stream.Write(serializer.SerializeCount((uint) _messageText.Length));

            int messsageCount = _messageText.Length;

            for (int i = 0; i < messsageCount; i++)

            {

                stream.Write(serializer.SerializeString(_messageText[i]));

            }

            stream.Write(serializer.SerializeString(_stackTrace));

        }



        /// <summary>

        /// Read the information from a stream which contain previously serialized .

        /// </summary>

        /// <param name="serializer">Serialization class for deserializing the informations</param>

        /// <param name="stream">stream to read the data bytes which result from a previous serialized operation</param>

        public void DeSerialize(SerializeMfc serializer, Stream stream)

        {

            // read version number, serialized in the first byte of the serialized data

            byte _version = (byte)stream.ReadByte();

            // Reads in the same order as Serialize writes: version, base fields, result type,
            // message ID, count, texts, stack trace. Any other version throws.
            if (_version == 1 || _version == 2)

            {

                // deserialize properties

                base.DeSerialize(serializer, stream);

                // ReadByte gives -1 at the end of the stream, which becomes 255 here.
                _resultType   = (ResultTypes) (byte) stream.ReadByte();

                // Version 1 still holds an int at this position. It is read to keep the stream
                // aligned, and the ID becomes None.
                if (_version >= 2)

                {

                    _messageID    = (SystemMessageId) serializer.DeSerializeInt(stream); 

                }

                else { serializer.DeSerializeInt(stream); _messageID= SystemMessageId.None; }

                // The count read here sizes the text array, so it must match the number of strings
                // that follow.
                int messageCount = (int)serializer.DeSerializeCount(stream);

                _messageText = new string[messageCount];

                int messsageCount = _messageText.Length;

                for (int i = 0; i < messsageCount; i++)

                {

                    _messageText[i] = serializer.DeSerializeString(stream);

                }

                _stackTrace  = serializer.DeSerializeString(stream);

            }

            else

            {

                throw new NotSupportedException("Version number of object not supported: " + _version);

            }

        }

        #endregion Serialize Functions



    }



}
