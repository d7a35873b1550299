/*
 * Holds the server-side state of one client connection and decodes its incoming requests. Two
 * SerializeMfc instances are kept, the deserializer set to server mode; it turns byte arrays into
 * version requests, control-system ids and several pack types. The DataPack, ConfigPack and
 * message-pack readers copy the pack's control-system guid into CsGuid. Calls that prepare a reply
 * store a message type and payload, which the caller reads back through ResponseType and
 * ResponseValue. Except in ProcessComVersionRequest, decode failures are logged or put into an
 * error message, and a default or partly filled object is returned instead of an exception.
 */
using System;
using System.Diagnostics;
using System.IO;

using Lorralor.Core.Logging;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.Common;



namespace Lorralor.Assemble.Model.Communication
{
	public class CommConnProps
	{
		public SerializeMfc Deserializer = new  SerializeMfc( true );
		public SerializeMfc Serializer = new  SerializeMfc( true ) ;
        private bool isActive;

        public CommConnProps()
		{
			IsActive = true;
			// Only the deserializer is switched to server mode; Serializer keeps its constructor
			// setting.
			Deserializer.SERVERMODE = true;
		}

		public bool IsActive
		{
			get
			{
				return isActive;
			}
			set
			{
				isActive = value;
			}
		}

        /// <summary>
        /// Holds the negotiated protocol version: 0 until ProcessComVersionRequest runs, then 1 or
        /// 2.
        /// </summary>
        private uint useVersion;
        public uint UseVersion
        {
            get { return useVersion; }
        }

        private Guid csGuid;
        public Guid CsGuid
        {
            get { return csGuid; }
        }

        private MessageType responseType;
        public MessageType ResponseType
        {
            get { return responseType; }
        }

        private byte[] responseValue;
        public byte[] ResponseValue
        {
            get { return responseValue; }
        }

        /// <summary>
        /// The expected layout is a command-type byte, a server-flag byte, a serialized count, then
        /// the guid as a serialized string; the two bytes and the count only feed the error text.
        /// Guid.Empty comes back for an empty string with no error, for an unparsable one with
        /// errorMessage set, or when reading throws.
        /// </summary>
        public Guid GetCsID(byte[] data, out string errorMessage)
        {
            Guid cs = Guid.Empty;
            errorMessage = string.Empty;

            try
            {
                using ( MemoryStream ms = new MemoryStream( data ) )
                {
                    // ReadByte returns -1 at end of stream, and the cast turns that into 255
                    // instead of failing.
                    byte commandType = (byte)ms.ReadByte();
                    byte isServer = (byte)ms.ReadByte();

                    int guidLength = (int)Deserializer.DeSerializeCount( ms );
                    string guidString = Deserializer.DeSerializeString( ms );

                    if (! string.IsNullOrEmpty(guidString))
                    {
                        if (!Guid.TryParse(guidString, out cs))
                        {
                            errorMessage = "CS is not a valid guid(" + guidString +") command:" +
                                commandType.ToString() + " isServer:" + isServer.ToString() + 
                                "guid length:" + guidLength.ToString();
                        }
                    }
                }
            }
            catch( Exception e)
            {
                errorMessage = "GetCsID exception:" + e.Message;
            }

            return cs;
        }

        public virtual void ResponseOk()
        {
            responseType = MessageType.DataReceivedOk;
            // The payload is an empty array, not null.
            responseValue = new byte[] { };
        }

        public virtual void ResponseFailed()
        {
            responseType = MessageType.DataReceivedFailed;
            responseValue = new byte[] { };
        }

        /// <summary>
        /// The value is stored as given, null included, and ResponseValue returns this same array.
        /// </summary>
        public virtual void SetResponse(MessageType type, byte[] value)
        {
            responseType = type;
            responseValue = value;
        }

        public virtual void SetControlSystemId(Guid csGuid)
        {
            this.csGuid = csGuid;
        }

        /// <summary>
        /// csGuid is cleared first. The client's version is clamped to 1 through 2: 0 gives 1 and
        /// logs a debug line, 1 gives 1, and 5 gives 2. The reply is that version as one byte.
        /// Unlike the pack readers, nothing here catches a deserialization exception.
        /// </summary>
        public virtual void ProcessComVersionRequest(byte[] data, string remoteAddress)
        {
            uint version = 0;
            csGuid = Guid.Empty;

            using (MemoryStream ms = new MemoryStream(data))
            {
                version = Deserializer.DeSerializeCount(ms);
            }

            if (version < 1)
            {
                LogMfc.Debug("client" + remoteAddress + "in req data count is :" + version.ToString());
                useVersion = 1;
            }
            else
            {
                useVersion = 2; // current max version on Support..
                if (version < 2)
                    useVersion = version;
            }
            responseType = MessageType.ComVersionResponse;
            responseValue = new byte[] { (byte)useVersion };
        }

        /// <summary>
        /// Deserializes into a fresh object. On an exception the error is logged, and the object is
        /// returned with whatever was filled before the failure.
        /// </summary>
        public virtual PointsInformation GetPointsInformation(byte[] data)
        {
            PointsInformation pointsInformation = new PointsInformation();
            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    Deserializer.DeSerialize(ms, pointsInformation);
                }
            }
            catch (Exception exc)
            {
                Log.Error("GetPointsInformation:", exc);
            }

            return pointsInformation;
        }

        public virtual NetworkConfiguration GetNetworkData(byte[] data)
        {
            NetworkConfiguration networkConfiguration = new NetworkConfiguration();

            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    networkConfiguration.DeSerialize(Deserializer, ms);
                }
            }
            catch (Exception exc)
            {
                Log.Error("CmConnProps.GetNetworkData has got an exception:", exc);
            }

            return networkConfiguration;
        }

        public virtual DataPack GetDataPack( byte[] data)
        {

            DataPack pack = new DataPack();

            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    Deserializer.DeSerialize(ms, pack);
                }

                // If the pack's guid is malformed, the Guid constructor throws, the error is
                // logged and csGuid keeps its previous value.
                csGuid = new Guid(pack.ControlSystemGuid);
            }
            catch( Exception exc)
            {
                Log.Error("GetDataPack", exc);
            }

            return pack;
        }

        /// <summary>
        /// Same as GetDataPack, except that the bytes are read through a MemoryTributary instead of
        /// a MemoryStream.
        /// </summary>
        public virtual DataPack GetDataPackFast( byte[] data)
        {
            DataPack pack = new DataPack();

            try
            {
                using (MemoryTributary ms = new MemoryTributary(data))
                {
                    Deserializer.DeSerialize(ms, pack);
                }

                csGuid = new Guid(pack.ControlSystemGuid);
            }
            catch (Exception exc)
            {
                Log.Error("GetDataPack", exc);
            }

            return pack;
        }

        /// <summary>
        /// Same steps as GetDataPack for a ConfigPack: deserialize it, then take its control-system
        /// guid.
        /// </summary>
        public virtual ConfigPack GetConfigPack(byte[] data)
        {
            ConfigPack pack = new ConfigPack();

            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    Deserializer.DeSerialize(ms, pack);
                }

                csGuid = new Guid(pack.ControlSystemGuid);
            }
            catch (Exception exc)
            {
                Log.Error("GetConfigPack", exc);
            }

            return pack;
        }

        /// <summary>
        /// Unlike the readers above, this pack deserializes itself from the stream using the shared
        /// Deserializer.
        /// </summary>
        public virtual MultiMessagePack GetMultiMessagePack(byte[] data)
        {
            MultiMessagePack pack = new MultiMessagePack();

            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    pack.DeSerialize(Deserializer, ms);
                }
                csGuid = new Guid(pack.ControlSystemGuid);
            }
            catch (Exception exc)
            {
                Log.Error("GetMultiMessagePack", exc);
            }

            return pack;
        }

        /// <summary>
        /// Same self-deserializing steps as GetMultiMessagePack for a single MessagePack; csGuid
        /// changes only if the whole read succeeds.
        /// </summary>
        public virtual MessagePack GetMessagePack(byte[] data)
        {
            MessagePack pack = new MessagePack();

            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    pack.DeSerialize(Deserializer, ms);
                }
                csGuid = new Guid(pack.ControlSystemGuid);
            }
            catch (Exception exc)
            {
                Log.Error("GetMessagePack", exc);
            }

            return pack;
        }
	}
}
