/*
 * Shows a binary sensor connector as a brush that can blink. Each value goes to a Blinker first;
 * while it reports blinking, the steady colour logic is skipped. Otherwise a value above zero
 * gives OnColor and zero or below gives OffColor. The two are swapped when the reversed state read
 * during deserialization is set, and a missing value gives NoValueColor. Blink value, blink
 * colour, interval and wake-up flag come from serialized entries whose layout depends on the
 * stored version.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
	using Lorralor.Assemble.Model.Connect;
	using Lorralor.Assemble.ViewModel.Serializer;
	using Lorralor.Assemble.ViewModel.Visualization;
	using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

	public class DigitalSensor : DynamicOutputControl, ICustomObjects, IBlinkControl
	{
		private bool invert;
		private bool _reversedState;
		private Connector con1;
		private Blinker blinker;
		private double? iWBlinkValue;
		private bool _wakeUpDisplay;
		private SVGBrushes _blinkColor = new SVGSolidColorBrush((byte)255, (byte)165, (byte)0);
		private int readVersion = 4;

        private double _interval = 1;

		private SVGBrushes isActive;

		public DigitalSensor ()
			: base(ce.zs(1204968438))
		{
			this.IsActive = this.NoValueColor;
			blinker = new Blinker (this);
			invert = true;
			this.IsManualControlEnabled = true;
		}

		protected override void RegisterPort(Port port)
		{
			base.RegisterPort(port);
			this.RegisterPortWet(port);
		}

		private void RegisterPortWet(Port port)
		{
			if (AssignedConnectors.Count < 1)
				return;

			con1 = port.Connectors.SingleOrDefault(c => c.ConId == this.AssignedConnectors[0]);
			if (con1 == null)
				return;
			con1.ValueChanged += Connector1_ValueChanged;

			this.OnValueChanged(con1.Value);
			this.OnPropertyChanged (ce.zs(1204968750));
		}

		private void Connector1_ValueChanged(object sender, EventArgs e)
		{
			this.OnValueChanged (con1.Value);
			this.OnPropertyChanged (ce.zs(1204968750));
		}

		private void OnValueChanged (double? iWValue)
		{
			blinker.SetValue(iWValue);

			// While blinking, the brush is left alone, so the steady colour below is not applied.
			if (this.blinker.IsBlinking())
				return;
			
			if (iWValue.HasValue)
			{
				if (iWValue.Value>0)
				{
					// Example: value 1 with _reversedState set gives OffColor; value 0 with it set
					// gives OnColor.
					if (_reversedState)
					{
						this.IsActive = base.OffColor;
					}
					else
					{
						this.IsActive = base.OnColor;
					}
				}
				else
				{
					if (_reversedState)
					{
						this.IsActive = base.OnColor;
					}
					else
					{
						this.IsActive = base.OffColor;
					}
				}
			}
			else
				this.IsActive = base.NoValueColor;
		}

		/// <summary>
		/// Returns the connector resolved at registration: null before one is found and after
		/// Dispose.
		/// </summary>
		public override Connector GetValueConnector ()
		{
			return this.con1;
		}

		public SVGBrushes IsActive
		{
			get
			{
				return this.isActive;
			}
			set
			{
				this.isActive = value;
				this.OnPropertyChanged(ce.zs(1204968152));
			}
		}

		/// <summary>
		/// Reads and writes IsActive, so setting it changes the displayed brush and raises
		/// IsActive's notification plus one more.
		/// </summary>
		public SVGBrushes BlinkProperty
		{
			get
			{
				return this.IsActive;
			}
			set
			{
				this.IsActive = value;
				this.OnPropertyChanged(ce.zs(1204968750));
			}
		}
		
		public SVGBrushes BlinkColor
		{
			get
			{
				return _blinkColor;
			}
			set
			{
				_blinkColor = value;
				this.OnPropertyChanged(ce.zs(1204968287));
			}
		}
		
		public double? BlinkValue
		{
			get
			{
				return iWBlinkValue;
			}
			set
			{
				iWBlinkValue = value;
				this.OnPropertyChanged(ce.zs(1204968270));
			}
		}
		
		public double Interval
		{
			get
			{
                return _interval;
            }
			set
            {
                _interval = value;
				this.OnPropertyChanged(ce.zs(1204968317));
			}
		}
		
		public bool WakeUpDisplay
		{
			get
			{
				return _wakeUpDisplay;
			}
			set
			{
				_wakeUpDisplay = value;
				this.OnPropertyChanged(ce.zs(1204968302));
			}
		}

		public void SetSerializeCompatiblity(SerializeVersion version)
		{
			base.SetSerializeCompatiblity(version);

			// V310 and V311 map readVersion to 3; every other version maps it to 4.
			switch (version)
			{
			case SerializeVersion.V310:
			case SerializeVersion.V311:
				readVersion = 3;
				break;
			default:
				readVersion = 4;
				break;
			}
		}

		public override List<byte[]> SerializedObjects ()
		{
			return new List<byte[]> ();
		}
		
		/// <summary>
		/// The layout is version, reversed state, then, above version 2, a blink flag, an optional
		/// blink value, the interval, a wake-up flag above version 3, and the brush. Dropping one
		/// entry when blinking shifts the fixed indexes 2, 3 and 4 onto the blink value, interval
		/// and wake-up flag. Example, version 4 blinking: [v, r, d, bv, iv, w, brush…] ends as
		/// [brush…] after removing 1, 1, then 4. Without blinking, [v, r, d, iv, w, brush…] ends
		/// the same.
		/// </summary>
		public override void DeserializeObjects(bool isVersion3, List<byte[]> bytes)
		{
			var version = this.DeserializeVersion (ref isVersion3, bytes [0]);
			this._reversedState = (bool)SerializeSilverlight.Deserialize (isVersion3, typeof(bool), bytes [1]);
			
			if (version > 2)
			{
				var doBlink = (bool)SerializeSilverlight.Deserialize (isVersion3, typeof(bool), bytes[2]);
				if (doBlink)
				{
					bytes.RemoveRange(0, 1);
					BlinkValue = (double)SerializeSilverlight.Deserialize (isVersion3, typeof(double), bytes[2]);
				}

				Interval = (double)SerializeSilverlight.Deserialize (isVersion3, typeof(double), bytes [3]);
				if (version > 3)
				{
					WakeUpDisplay = (bool)SerializeSilverlight.Deserialize (isVersion3, typeof(bool), bytes [4]);
					bytes.RemoveRange(0, 1);
				}
				
				bytes.RemoveRange(0, 4);
				BlinkColor = SerializeSilverlight.DeserializeBrush (bytes);
			}
			else
			{
				// Versions 2 and below hold only version and reversed state, so these two entries
				// are dropped and the rest go to the base.
				bytes.RemoveRange(0, 2);
			}
			
			// The base receives a new list copy of the remaining entries.
			base.DeserializeObjects(isVersion3, bytes.ToList());
		}
		
		public override void Dispose()
		{
			if (con1 != null)
			{
				con1.ValueChanged -= Connector1_ValueChanged;
				con1= null;
			}
			// The blinker is stopped so it no longer changes this control's brush after disposal.
			blinker.Stop ();
			
			base.Dispose();
		}
	}
}
