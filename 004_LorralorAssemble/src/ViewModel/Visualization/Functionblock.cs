using System.Collections.Generic;
using System.ComponentModel;
using Lorralor.Assemble.Model.VoiceControl;

namespace Lorralor.Assemble.ViewModel.Visualization
{
    /// <summary>
    /// Client-side function block: its ports, child blocks and visualization pages, the mode,
    /// release and trace values last received and the New* values to send.
    /// </summary>
    public class Functionblock : INotifyPropertyChanged
    {
        private byte _modeKey;
        private bool? _freigabeExt;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Guid { get; set; }
        public string Name { get; set; }
        public List<string> Modes { get; } = new List<string>();
        public List<Port> Ports { get; } = new List<Port>();
        public List<Functionblock> Functionblocks { get; } = new List<Functionblock>();
        public List<Visualizationblock> Visualizations { get; } = new List<Visualizationblock>();
        public VoiceCommandList VoiceCommands { get; } = new VoiceCommandList();

        public byte ModeKey
        {
            get { return _modeKey; }
            set
            {
                _modeKey = value;
                OnPropertyChanged("ModeKey");
                OnPropertyChanged("ModeParameterValue");
            }
        }
        public byte NewModeKey { get; set; }

        /// <summary>
        /// Name of the current mode, or its number when the file names no mode for it.
        /// </summary>
        public string Mode
        {
            get { return _modeKey < Modes.Count ? Modes[_modeKey] : _modeKey.ToString(); }
        }

        public bool? FreigabeExt
        {
            get { return _freigabeExt; }
            set
            {
                _freigabeExt = value;
                OnPropertyChanged("FreigabeExt");
            }
        }
        public bool? NewFreigabeExt { get; set; }
        public bool? Trace { get; set; }
        public bool? NewTrace { get; set; }

        public Port FindPort(ushort fbAddress)
        {
            return Ports.Find(p => p.FBAddress == fbAddress);
        }

        internal Functionblock FindFunctionblock(string guid)
        {
            if (Guid == guid)
                return this;
            foreach (Functionblock fb in Functionblocks)
            {
                Functionblock found = fb.FindFunctionblock(guid);
                if (found != null)
                    return found;
            }
            return null;
        }

        internal void Initialize(Functionblock parent)
        {
            foreach (Port port in Ports)
            {
                port.Functionblock = this;
                port.FBGuid = Guid;
                foreach (Connector c in port.Connectors)
                    c.Port = port;
            }
            foreach (Visualizationblock block in Visualizations)
                block.IsLoaded = false;
            foreach (Functionblock fb in Functionblocks)
                fb.Initialize(this);
        }

        internal void ResetChanges()
        {
            NewModeKey = ModeKey;
            NewFreigabeExt = FreigabeExt;
            NewTrace = Trace;
            foreach (Port port in Ports)
                port.ResetChanges();
            foreach (Functionblock fb in Functionblocks)
                fb.ResetChanges();
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
