/*
 * A bindable model of one scanned network device: its IP address, host name and a tri-state result
 * for each of a fixed set of ports. Every setter stores the value, refreshes LastResponse to the
 * current local time and then raises PropertyChanged, so a bound view sees two notifications per
 * assignment: LastResponse first, then the changed property.
 */
using System;
using System.ComponentModel;

namespace Lorralor.Assemble.Visualization.UI.Android
{
	public class Device : INotifyPropertyChanged
	{
		private string _ipAddress;
		private string _hostName;
		/// <summary>
		/// Each port field stays null until its setter runs, so null means no result recorded,
		/// distinct from true or false.
		/// </summary>
		private bool? _port50000;
		private bool? _port22;
		private bool? _port80;
		private bool? _port502;
		private bool? _port47808;
		private bool? _port3671;
		private bool? _port500;
		private bool? _port801;
		private bool? _port300;
		private bool? _port48898;
		private bool? _port41100;

		public string IpAddress
		{
			get { return _ipAddress; }
			set {
				_ipAddress = value;
				UpdateLastResponse();
				OnPropertyChanged("IpAddress");
			}
		}

		public string HostName
		{
			get { return _hostName; }
			set {
				_hostName = value;
				UpdateLastResponse();
				OnPropertyChanged("HostName");
			}
		}

		private object _lockObject = new object();

        /// <summary>
        /// Starts at construction time and is overwritten by every setter, so it holds the time of
        /// the latest assignment, even when the same value is assigned again.
        /// </summary>
        private DateTime _lastResponse = DateTime.Now;
		public DateTime LastResponse => _lastResponse;
		public bool? Port50000
        {
			get => _port50000;
			set
            {
				// The timestamp is refreshed before this property's own notification, so listeners
				// reading LastResponse in their handler already see the new time.
				_port50000 = value;
				UpdateLastResponse();
				OnPropertyChanged(nameof(Port50000));
            }
        }

        /// <summary>
        /// Assigns through the setter, so LastResponse is stamped here, but no handler can be
        /// attached yet to hear the events.
        /// </summary>
        public Device(string ipAddress)
		{
			IpAddress = ipAddress;
		}

		public Device(string ipAddress, string hostName)
		{
			IpAddress = ipAddress;
			HostName = hostName;
		}

		/// <summary>
		/// A plain auto-property: assigning it neither refreshes LastResponse nor raises
		/// PropertyChanged.
		/// </summary>
		public int OutstandingPortsToValiate { get; set; }

		public bool? Port22
		{
			get { return _port22; }
			set
			{
				_port22 = value;
				UpdateLastResponse();
				OnPropertyChanged("Port22");
			}
		}

		public bool? Port80
		{
			get { return _port80; }
			set
			{
				_port80 = value;
				UpdateLastResponse();
				OnPropertyChanged("Port80");
			}
		}

		public bool? Port502
		{
			get { return _port502; }
			set
			{
				_port502 = value;
				UpdateLastResponse();
				OnPropertyChanged("Port502");
			}
		}

		public bool? Port47808
		{
			get { return _port47808; }
			set
			{
				_port47808 = value;
				UpdateLastResponse();
				OnPropertyChanged("Port47808");
			}
		}

		public bool? Port3671
		{
			get { return _port3671; }
			set
			{
				_port3671 = value;
				UpdateLastResponse();
				OnPropertyChanged("Port3671");
			}
		}

		public bool? Port500
		{
			get { return _port500; }
			set
			{
				_port500 = value;
				UpdateLastResponse();
				OnPropertyChanged("Port500");
			}
		}

		public bool? Port801
		{
			get { return _port801; }
			set
			{
				_port801 = value;
				UpdateLastResponse();
				OnPropertyChanged("Port801");
			}
		}

		public bool? Port300
		{
			get { return _port300; }
			set
			{
				_port300 = value;
				UpdateLastResponse();
				OnPropertyChanged("Port300");
			}
		}

		public bool? Port48898
		{
			get { return _port48898; }
			set
			{
				_port48898 = value;
				UpdateLastResponse();
				OnPropertyChanged("Port48898");
			}
		}

		public bool? Port41100
		{
			get { return _port41100; }
			set
			{
				_port41100 = value;
				UpdateLastResponse();
				OnPropertyChanged("Port41100");
			}
		}

		/// <summary>
		/// Public, so callers can refresh the timestamp without changing any value.
		/// </summary>
		public void UpdateLastResponse()
		{
			_lastResponse = DateTime.Now;
			OnPropertyChanged("LastResponse");
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Does nothing when no handler is attached; virtual so subclasses can react to or replace
		/// notifications.
		/// </summary>
		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
