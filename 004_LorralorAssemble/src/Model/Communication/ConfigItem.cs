/*
 * Holds one configuration value for a port, connector or connection: the inherited identifying
 * fields, the property it sets, the raw value bytes and a mode byte. The shorter constructors fill
 * in the missing address parts with the maximum value of their type. GetConfigValue turns a
 * nullable double into the byte encoding a property expects. Serialize and DeSerialize write and
 * read a versioned binary layout in which version 2 adds the mode byte; SerializeLower28 writes
 * the older version 1 layout.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
    [Serializable]
    public class ConfigItem : BaseItem, ISerializeMfc
    {
        public byte Modus;
        public ConfigProperties Property;
        /// <summary>
        /// The raw serialized value; its encoding depends on Property, as produced by
        /// GetConfigValue.
        /// </summary>
        public byte[] Value;

        public bool Saved2Flash;

        public bool SaveTemporaryForFreigabe;

        /// <summary>
        /// The version byte that Serialize writes first; DeSerialize accepts versions 1 and 2.
        /// </summary>
        private readonly byte _versionNumber = 2;

        public ConfigItem(byte modus, ConfigProperties eProperty, byte[] pValue, string pFBGuid, ushort pFBAddress,
            byte pConnectorID, ushort uConnectionId) : base(pFBGuid, pFBAddress, pConnectorID, uConnectionId)
        {
            this.Property = eProperty;
            this.Value = pValue;
            this.Modus = modus;
        }

        public ConfigItem(ConfigItem old) : base(old)
        {
            this.Property = old.Property;
            // The array is cloned so the copy's value can change independently of the original;
            // old.Value must not be null, or Clone throws.
            this.Value = (byte[])old.Value.Clone();
            this.Modus = old.Modus;
        }

        /// <summary>
        /// Without a connection id, ConnectionID becomes ushort.MaxValue; the shorter overloads
        /// below also set ConnectorID to byte.MaxValue and FBAddress to ushort.MaxValue.
        /// </summary>
        public ConfigItem(byte modus, ConfigProperties eProperty, byte[] pValue, string pFBGuid, ushort pFBAddress,
            byte pConnectorID) : this(modus, eProperty, pValue, pFBGuid, pFBAddress, pConnectorID,
            ushort.MaxValue)
        {
        }

        public ConfigItem(byte modus, ConfigProperties eProperty, byte[] pValue, string pFBGuid, ushort pFBAddress)
            : this(modus, eProperty, pValue, pFBGuid, pFBAddress, byte.MaxValue, ushort.MaxValue)
        {
        }

        public ConfigItem(byte modus, ConfigProperties eProperty, byte[] pValue, string pFBGuid)
            : this(modus, eProperty, pValue, pFBGuid, ushort.MaxValue, byte.MaxValue,
                ushort.MaxValue)
        {
        }

        /// <summary>
        /// Leaves every field at its default, giving an empty item for DeSerialize to fill in.
        /// </summary>
        public ConfigItem()
        {
        }

        /// <summary>
        ///     vergleicht Properties
        /// </summary>
        public bool IsSameProperty(string fbGuid, ushort fbAddress, byte conID, ushort connectionID,
            ConfigProperties property, byte modus)
        {
            // Returns true only when all six identifying fields match. The numeric fields are
            // compared before the FBGuid string, and this order does not change the result.
            if (this.FBAddress != fbAddress)
            {
                return false;
            }

            if (ConnectorID != conID)
            {
                return false;
            }

            if (ConnectionID != connectionID)
            {
                return false;
            }

            if (FBGuid != fbGuid)
            {
                return false;
            }

            if (Property != property)
            {
                return false;
            }

            if (Modus != modus)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        ///     vergleicht Properties
        /// </summary>
        public bool IsFromPort(string fbGuid, ushort fbAddress)
        {
            // Matches on FBGuid and FBAddress only, so items for any connector, connection,
            // property or mode of that port all count as matches.
            if (FBAddress != fbAddress)
            {
                return false;
            }

            if (FBGuid != fbGuid)
            {
                return false;
            }

            return true;
        }

        public static byte[] GetConfigValue(SerializeMfc serializer, ConfigProperties property, double? value)
        {
            // Every case that casts needs a non-null value, because value.Value throws
            // InvalidOperationException on null. Only ConfigProperties.Value carries null through,
            // by wrapping it in DoubleN.
            switch (property)
            {
                case ConfigProperties.Value:
                    var valueN = new DoubleN(value);
                    return valueN.Serialize(serializer);
                case ConfigProperties.GetValueInterval:
                case ConfigProperties.GetHistoryInterval1:
                    // The cast truncates toward zero: for example, 2.9 becomes 2.
                    var v = (uint)value.Value;
                    return serializer.SerializeUint(v);
                case ConfigProperties.ActivateWatchdog:
                case ConfigProperties.SendHistory2Offline:
                case ConfigProperties.SendHistory2Online:
                case ConfigProperties.SendMessage2Offline:
                case ConfigProperties.SendMessage2Online:
                case ConfigProperties.SendVisual2Offline:
                case ConfigProperties.SendVisual2Online:
                case ConfigProperties.FreigabeExt:
                case ConfigProperties.TraceComPort:
                case ConfigProperties.TraceQueues:
                case ConfigProperties.TraceNetwork:
                case ConfigProperties.TracePorts:
                case ConfigProperties.IsExternChangeable:
                case ConfigProperties.DirectMove:
                case ConfigProperties.Send2Flash:
                case ConfigProperties.ServiceModus:
                    // A lifted != with one null operand is true, so 0 gives false, while 1.5 and
                    // null both give true.
                    var vv = value != 0;
                    return serializer.SerializeBool(vv);
                case ConfigProperties.Modus:
                case ConfigProperties.Config:
                    // Truncates like the uint case: for example, 3.7 becomes 3.
                    var vu = (byte)value.Value;
                    return serializer.SerializeByte(vu);
                case ConfigProperties.ModulAssignment:
                    var vul = (ulong)value.Value;
                    return serializer.SerializeUlong(vul);
                case ConfigProperties.ActivateWatchdogInterval:
                case ConfigProperties.SchemaLoadInterval:
                case ConfigProperties.OnlineMessageItemTypes:
                case ConfigProperties.OfflineMessageItemTypes:
                case ConfigProperties.FreigabeErr:
                case ConfigProperties.Name:
                case ConfigProperties.DecimalPlaces:
                case ConfigProperties.GetHistoryInterval2:
                case ConfigProperties.GetVisualInterval:
                case ConfigProperties.DataItemsLimitVisualOffline:
                case ConfigProperties.DataItemsLimitHistoryOffline:
                case ConfigProperties.DataItemsLimitHistoryOnline:
                case ConfigProperties.Min:
                case ConfigProperties.Max:
                case ConfigProperties.PortConfig:
                case ConfigProperties.ClientHostname:
                case ConfigProperties.ClientPort:
                case ConfigProperties.ClientRequestInterval:
                case ConfigProperties.ErrorLimit:
                case ConfigProperties.EmptyValue:
                case ConfigProperties.FromMinValue:
                case ConfigProperties.ToMaxValue:
                case ConfigProperties.ToMinValue:
                case ConfigProperties.PollingInterval:
                case ConfigProperties.ReactivateInterval:
                case ConfigProperties.RetriesUntilWarning:
                case ConfigProperties.RetriesUntilError:
                case ConfigProperties.OnlineVisualInterval:
                case ConfigProperties.OnlineHistoryInterval:
                case ConfigProperties.OnlineMessageInterval:
                case ConfigProperties.NtpServer:
                case ConfigProperties.ActivateNtp:
                case ConfigProperties.Time:
                case ConfigProperties.ErrorsSinceLastOK:
                case ConfigProperties.RemoteRequest:
                case ConfigProperties.SchemaRSS:
                case ConfigProperties.SchemaMF:
                case ConfigProperties.Restart:
                case ConfigProperties.Visualization:
                case ConfigProperties.BusSlaveComPort:
                case ConfigProperties.BusSlaveAddress:
                case ConfigProperties.BusSlaveBaudRate:
                case ConfigProperties.Firmware:
                case ConfigProperties.SchemaConfiguration:
                case ConfigProperties.VirtualConnectionGroup:
                case ConfigProperties.InterfaceInfo:
                case ConfigProperties.KeepConfig:
                case ConfigProperties.TeachInOut:
                // Every listed property and any other value give an empty array, since none of
                // them has an encoding from a double here.
                default:
                    return new byte[0];
            }
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // The layout is the version byte, the base fields, the property as a ushort, the value
            // array, then the mode byte; DeSerialize reads the fields in the same order.
            stream.Write(serializer.SerializeByte(_versionNumber));
            base.Serialize(serializer, stream);
            stream.Write(serializer.SerializeUshort((ushort)Property));
            stream.Write(serializer.SerializeByteArray(Value));
            stream.Write(serializer.SerializeByte(Modus));
        }

        public void SerializeLower28(SerializeMfc serializer, Stream stream)
        {
            // Writes version 1, which has no trailing mode byte, so DeSerialize leaves Modus
            // unchanged when it reads this layout.
            stream.Write(serializer.SerializeByte(1));
            base.Serialize(serializer, stream);
            stream.Write(serializer.SerializeUshort((ushort)Property));
            stream.Write(serializer.SerializeByteArray(Value));
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version;
            // ReadByte returns -1 at the end of the stream, which casts to 255; that falls into
            // the default case, which throws NotSupportedException.
            version = (byte)stream.ReadByte();
            switch (version)
            {
                case 1:
                case 2:
                    base.DeSerialize(serializer, stream);
                    Property = (ConfigProperties)serializer.DeSerializeUshort(stream);
                    Value = serializer.DeSerializeByteArray(stream);
                    if (version > 1)
                    {
                        // Only version 2 carries the mode byte; for version 1, Modus keeps
                        // whatever value it already had.
                        Modus = (byte)stream.ReadByte();
                    }

                    break;

                default:
                    throw new NotSupportedException("ConfigItem version not supported " + version);
            }
        }
    }
}
