/*
 * Shows a switch whose first connector has both an actual value and a set value. IsActive1 is
 * coloured from the actual value and IsActive2 from the set value. DoClick toggles the connector's
 * NewValue between MinValue and MaxValue, marks the connector as clicked and raises Click; the
 * next ValueChanged clears that mark and recolours both brushes. Two radius values are written to,
 * or read from, the serialized entries depending on the version chosen in
 * SetSerializeCompatiblity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.ViewModel.Serializer;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
	public class DirectSwitch : DynamicOutputControl, ICustomObjects
	{
		private double radiusOuside = 999.0;
		private double radiusInside = 999.0;
		private Connector con1;

		private SVGBrushes isActive1;
		private SVGBrushes isActive2;
		private int serializeVersion = 1;

		public DirectSwitch()
			: base(ce.zs(1204968210))
		{
			this.IsActive1 = this.NoValueColor;
			this.IsActive2 = this.NoValueColor;
			// The constructor sets both radii to 3.0 through the properties, replacing the 999.0
			// field initial values and raising notifications.
			this.RadiusInside = 3.0;
			this.RadiusOutside = 3.0;
			this.CheckConfigType = false;
		}
		
		#region Events

		public event EventHandler Click;
		
		private void OnClick()
		{
			// ButtonClicked stays set until the next ValueChanged from the connector clears it.
			if (con1 != null) con1.ButtonClicked = true;
			if (this.Click != null) this.Click(this, new EventArgs());
		}

		#endregion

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
			// important: Every time we click the switch we want to set the value.
			con1.ForceSend = true;
			
			this.OnValueChanged(con1.Value, con1.NewValue);
			this.OnPropertyChanged (ce.zs(1204968750));
		}

		private void Connector1_ValueChanged(object sender, EventArgs e)
		{
			if (con1 != null) con1.ButtonClicked = false;
			this.OnValueChanged (con1.Value, con1.NewValue);
			this.OnPropertyChanged (ce.zs(1204968750));
		}

		private void OnValueChanged (double? actValue, double? setValue)
		{
			// Both brushes are reset to NoValueColor first, so a missing value shows NoValueColor
			// instead of the old colour. A present value therefore raises two notifications for
			// its brush.
			this.IsActive1 = this.NoValueColor;
			this.IsActive2 = this.NoValueColor;

			if (actValue.HasValue)
			{
				if (actValue.Value > 0)
				{
					this.IsActive1 = this.OnColor;
				}
				else
				{
					this.IsActive1 = this.OffColor;
				}
			}
			if (setValue.HasValue)
			{
				if (setValue.Value > 0)
				{
					this.IsActive2 = this.OnColor;
				}
				else
				{
					this.IsActive2 = this.OffColor;
				}
			}
		}

		public SVGBrushes IsActive1
		{
			get
			{
				return this.isActive1;
			}
			set
			{
				this.isActive1 = value;
				this.OnPropertyChanged(ce.zs(1204967620));
			}
		}

		public SVGBrushes IsActive2
		{
			get
			{
				return this.isActive2;
			}
			set
			{
				this.isActive2 = value;
				this.OnPropertyChanged(ce.zs(1204967668));
			}
		}

		public double RadiusOutside
		{
			get
			{
				return this.radiusOuside;
			}
			
			set
			{
				this.radiusOuside = value;
				this.OnPropertyChanged(ce.zs(1204967652));
			}
		}

		public double RadiusInside
		{
			get
			{
				return this.radiusInside;
			}
			
			set
			{
				this.radiusInside = value;
				this.OnPropertyChanged(ce.zs(1204967560));
			}
		}

		public override void SetSerializeCompatiblity(SerializeVersion version)
		{
			base.SetSerializeCompatiblity(version);

			// V312 through V410 map to 0, which writes no extra entries. V310, V311, V420 and any
			// other version map to 1, which writes the version and both radii.
			switch (version)
			{
			case SerializeVersion.V310:
			case SerializeVersion.V311:
				this.serializeVersion = 1;
				break;
			case SerializeVersion.V312:
			case SerializeVersion.V32x:
				this.serializeVersion = 0;
				break;
			case SerializeVersion.V33x:
			case SerializeVersion.V400:
			case SerializeVersion.V410:
				this.serializeVersion = 0;
				break;
			case SerializeVersion.V420:
				this.serializeVersion = 1;
				break;
			default:
				this.serializeVersion = 1;
					break;
			}
		}

		public override List<byte[]> SerializedObjects ()
		{
			var bytes = new List<byte[]> ();
			foreach (var b in base.SerializedObjects()) {
				bytes.Add (b);
			}
			// With version 1 the layout is the base entries, then the version, the outer radius
			// and the inner radius.
			switch (serializeVersion) {
			case 0:
				break;
			default:
				var roB = SerializeSilverlight.Serialize (radiusOuside);
				var riB = SerializeSilverlight.Serialize (radiusInside);

				bytes.Add (SerializeSilverlight.Serialize (serializeVersion));
				bytes.Add (roB);
				bytes.Add (riB);
				break;
			}
			return bytes;
		}

		public override void DeserializeObjects(bool isVersion3, List<byte[]> bytes)
		{
			base.DeserializeObjects (isVersion3, bytes);

			// The radii are read from indexes 1 and 2 only when entries remain after the base call
			// and the first entry decodes to a version above zero.
			if (bytes.Count > 0 && DeserializeVersion (ref isVersion3, bytes [0]) > 0) {
				RadiusOutside = (double)SerializeSilverlight.Deserialize (isVersion3, typeof(double), bytes [1]);
				RadiusInside = (double)SerializeSilverlight.Deserialize (isVersion3, typeof(double), bytes [2]);
			}

		}

		public override void Dispose()
		{
			if (con1 != null)
			{
				con1.ValueChanged -= Connector1_ValueChanged;
				con1 = null;
			}
			base.Dispose();
		}
		
		/// <summary>
		/// Example with MinValue 0 and MaxValue 1: NewValue 0 becomes 1, and 1 becomes 0. Any other
		/// value, such as 0.5, or no value at all, becomes 0.
		/// </summary>
		public void DoClick ()
		{
			if (con1 != null) {
				if (con1.NewValue.HasValue)
				{
					if (con1.NewValue.Value == con1.MinValue)
						con1.NewValue = con1.MaxValue;
					else
						con1.NewValue = con1.MinValue;
				}
				else
				{
					con1.NewValue = con1.MinValue;
				}
				
				this.OnClick ();
				// Blocks the calling thread for 100 ms before the refresh notification is raised.
				System.Threading.Thread.Sleep (100);
				this.OnPropertyChanged (ce.zs(1204968750));
			}
		}
	}
}
