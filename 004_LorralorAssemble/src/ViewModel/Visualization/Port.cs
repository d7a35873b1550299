using System.Collections.Generic;
using System.ComponentModel;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.ViewModel.Visualization
{
    /// <summary>
    /// Client-side port, addressed like the runtime's DataItems by its block's guid (FBGuid) and
    /// its FBAddress; holds the settings last received and the New* values to send.
    /// </summary>
    public class Port : INotifyPropertyChanged
    {
        private bool? _freigabeExt;
        private byte _configType;
        private byte _configMode;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }
        public string FBGuid { get; set; }
        public ushort FBAddress { get; set; }
        public PortTypes PortType { get; set; }
        public string ModulAssignment { get; set; }
        public Functionblock Functionblock { get; set; }
        public List<Connector> Connectors { get; } = new List<Connector>();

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
        public byte ConfigType
        {
            get { return _configType; }
            set
            {
                _configType = value;
                OnPropertyChanged("ConfigType");
            }
        }
        public byte NewConfigType { get; set; }
        public byte ConfigMode
        {
            get { return _configMode; }
            set
            {
                _configMode = value;
                OnPropertyChanged("ConfigMode");
            }
        }
        public byte NewConfigMode { get; set; }
        public bool? Trace { get; set; }
        public bool? NewTrace { get; set; }
        public uint GetValueInterval { get; set; }
        public uint NewGetValueInterval { get; set; }
        public ushort ErrorsSinceLastOK { get; set; }
        public Modul Modul { get; set; }
        public Modul NewModul { get; set; }
        public ulong MAddress { get; set; }
        public ulong NewMAddress { get; set; }

        public Connector FindConnector(byte conId)
        {
            return Connectors.Find(c => c.ConId == conId);
        }

        /// <summary>
        /// Takes a module assignment received from the runtime as the current and the new one.
        /// </summary>
        public void SetModul(ulong mAddress, uint modulAddress)
        {
            MAddress = NewMAddress = mAddress;
            Modul = new Modul { ModulType = Modul.ModulType, Address = modulAddress };
            NewModul = new Modul { ModulType = Modul.ModulType, Address = modulAddress };
        }

        internal void ResetChanges()
        {
            NewFreigabeExt = FreigabeExt;
            NewConfigType = ConfigType;
            NewConfigMode = ConfigMode;
            NewTrace = Trace;
            NewGetValueInterval = GetValueInterval;
            NewMAddress = MAddress;
            NewModul = Modul == null ? null : new Modul { ModulType = Modul.ModulType, Address = Modul.Address };
            foreach (Connector c in Connectors)
                c.ResetChanges();
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Module a port is assigned to.
    /// </summary>
    public class Modul
    {
        public ModulTypes ModulType { get; set; }
        public uint Address { get; set; }
    }
}
