using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.VoiceControl;
using Lorralor.Assemble.View.Visualization.Grafics;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

namespace Lorralor.Assemble.ViewModel.Visualization
{
    /// <summary>
    /// Client-side schema of a plant as read from a visualization file (visualization.vvs): the
    /// function block tree with ports and connectors, addressed like the runtime's DataItems
    /// (FB guid, FB address, connector id), and the visualization pages. The system settings and
    /// their New* counterparts are filled and sent by the app's Communication.
    /// </summary>
    public class Schema
    {
        public string ControlSystemId { get; set; }
        public string Name { get; set; }
        public int Version { get; set; }
        public DateTime Created { get; set; }
        public Functionblock Functionblock { get; set; }

        public bool UpdateAvailable { get; set; }
        public ushort ErrorLimit { get; set; }
        public bool TraceComPort { get; set; }
        public bool NewTraceComPort { get; set; }
        public bool TraceNetwork { get; set; }
        public bool NewTraceNetwork { get; set; }
        public bool TraceQueues { get; set; }
        public bool NewTraceQueues { get; set; }
        public bool Trace { get; set; }
        public bool NewTrace { get; set; }
        public uint ClientRequestInterval { get; set; }
        public uint NewClientRequestInterval { get; set; }
        public bool ActivateNtp { get; set; }
        public bool NewActivateNtp { get; set; }
        public string ClientHostName { get; set; }
        public string NewClientHostName { get; set; }
        public DateTime Time { get; set; }
        public DateTime NewTime { get; set; }
        public DateTime Date { get; set; }
        public DateTime NewDate { get; set; }
        public ulong BusSlaveAddress { get; set; }
        public ulong NewBusSlaveAddress { get; set; }
        public uint BusSlaveBaudRate { get; set; }
        public uint NewBusSlaveBaudRate { get; set; }
        public string BusSlaveComPort { get; set; }
        public string NewBusSlaveComPort { get; set; }

        public Functionblock FindFunctionblock(string guid)
        {
            return Functionblock == null ? null : Functionblock.FindFunctionblock(guid);
        }

        public Port FindPort(string guid, ushort fbAddress)
        {
            Functionblock fb = FindFunctionblock(guid);
            return fb == null ? null : fb.FindPort(fbAddress);
        }

        /// <summary>
        /// Links every port and connector to its owner and marks all pages as not loaded.
        /// </summary>
        public void Initialize()
        {
            if (Functionblock != null)
                Functionblock.Initialize(null);
        }

        /// <summary>
        /// Sets every New* value back to the value last received, so nothing counts as changed.
        /// </summary>
        public void ResetChanges()
        {
            NewTraceComPort = TraceComPort;
            NewTraceNetwork = TraceNetwork;
            NewTraceQueues = TraceQueues;
            NewTrace = Trace;
            NewClientRequestInterval = ClientRequestInterval;
            NewActivateNtp = ActivateNtp;
            NewClientHostName = ClientHostName;
            NewTime = Time;
            NewDate = Date;
            NewBusSlaveAddress = BusSlaveAddress;
            NewBusSlaveBaudRate = BusSlaveBaudRate;
            NewBusSlaveComPort = BusSlaveComPort;
            if (Functionblock != null)
                Functionblock.ResetChanges();
        }

        /// <summary>
        /// Reads a gzip-compressed visualization file: control system id, name, version, creation
        /// time, then the root function block (SerializeMfc encoding); a block ends with its voice
        /// commands as FunctionBlockMfc serializes them.
        /// </summary>
        public void CreateFromArrayZipped(byte[] data)
        {
            SerializeMfc s = new SerializeMfc(true);
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                    zip.CopyTo(ms);
                ms.Position = 0;
                ControlSystemId = s.DeSerializeString(ms);
                Name = s.DeSerializeString(ms);
                Version = s.DeSerializeInt(ms);
                Created = s.DeSerializeDateTime(ms);
                Functionblock = ReadFunctionblock(s, ms);
            }
            Initialize();
        }

        private static Functionblock ReadFunctionblock(SerializeMfc s, Stream st)
        {
            Functionblock fb = new Functionblock();
            fb.Guid = s.DeSerializeString(st);
            fb.Name = s.DeSerializeString(st);
            for (uint i = s.DeSerializeCount(st); i > 0; i--)
                fb.Modes.Add(s.DeSerializeString(st));
            for (uint i = s.DeSerializeCount(st); i > 0; i--)
                fb.Ports.Add(ReadPort(s, st));
            for (uint i = s.DeSerializeCount(st); i > 0; i--)
                fb.Functionblocks.Add(ReadFunctionblock(s, st));
            for (uint i = s.DeSerializeCount(st); i > 0; i--)
                fb.Visualizations.Add(ReadVisualizationblock(s, st));
            for (uint i = s.DeSerializeCount(st); i > 0; i--)
            {
                VoiceCommand command = new VoiceCommand();
                s.DeSerialize(st, command);
                fb.VoiceCommands.Add(command);
            }
            return fb;
        }

        private static Port ReadPort(SerializeMfc s, Stream st)
        {
            Port port = new Port();
            port.Name = s.DeSerializeString(st);
            port.FBAddress = s.DeSerializeUshort(st);
            port.PortType = (PortTypes)s.DeSerializeUshort(st);
            port.ModulAssignment = s.DeSerializeString(st) ?? string.Empty;
            for (uint i = s.DeSerializeCount(st); i > 0; i--)
            {
                Connector c = new Connector();
                c.ConId = (byte)s.DeSerialize(st, typeof(byte));
                c.Name = s.DeSerializeString(st);
                c.ValueType = (byte)s.DeSerialize(st, typeof(byte));
                c.IsExternChangeable = s.DeSerializeBool(st);
                c.MinValue = s.DeSerializeDouble(st);
                c.MaxValue = s.DeSerializeDouble(st);
                port.Connectors.Add(c);
            }
            return port;
        }

        private static Visualizationblock ReadVisualizationblock(SerializeMfc s, Stream st)
        {
            Visualizationblock block = new Visualizationblock();
            block.ID = s.DeSerializeString(st);
            block.Name = s.DeSerializeString(st);
            block.Index = s.DeSerializeInt(st);
            block.VisibleMobil = s.DeSerializeBool(st);
            block.VisibleTouch = s.DeSerializeBool(st);
            block.BackgroundColor = SVGSolidColorBrush.FromArgb(s.DeSerializeUint(st));
            for (uint i = s.DeSerializeCount(st); i > 0; i--)
            {
                Visualizationitem item = new Visualizationitem();
                item.Key = s.DeSerializeInt(st);
                item.ContentType = (GraficsContentTypes)s.DeSerializeInt(st);
                item.Left = s.DeSerializeInt(st);
                item.Top = s.DeSerializeInt(st);
                item.Width = s.DeSerializeInt(st);
                item.Height = s.DeSerializeInt(st);
                item.ZIndex = s.DeSerializeInt(st);
                item.Index = s.DeSerializeInt(st);
                item.VisibleMobil = s.DeSerializeBool(st);
                item.VisibleTouch = s.DeSerializeBool(st);
                item.VisibleExpert = s.DeSerializeBool(st);
                item.FBGuid = s.DeSerializeString(st);
                item.FBAddress = s.DeSerializeUshort(st);
                item.AssignedConnectors.AddRange(s.DeSerializeByteArray(st) ?? new byte[0]);
                for (uint j = s.DeSerializeCount(st); j > 0; j--)
                    item.CustomObjects.Add(s.DeSerializeByteArray(st));
                block.VisualizationItems.Add(item);
            }
            return block;
        }
    }
}
