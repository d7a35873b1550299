/*
 * Displays two connector values as text, with one status brush. After base registration,
 * RegisterPortWet resolves the first and second assigned connectors on the port and subscribes to
 * each. Each handler formats its value into Value1 or Value2 and sets IsActive to OnColor, or to
 * NoValueColor when the value is missing. Both texts start as the not-available resource string.
 * Dispose unsubscribes whichever connectors were found.
 */
using System;
using System.Linq;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
	public class Counter : DynamicOutputControl
	{
		private Connector con1;
		private Connector con2;

		private string iText1;
		private string iText2;

		private SVGBrushes isActive;

		public Counter()
			: base(VisualizationControl.TextKeyNA)
		{
			IsActive = NoValueColor;
			iText1 = GetResourceString (VisualizationControl.TextKeyNA);
			iText2 = GetResourceString (VisualizationControl.TextKeyNA);
		}

		protected override void RegisterPort(Port port)
		{
			base.RegisterPort(port);
			RegisterPortWet(port);
		}

		private void RegisterPortWet(Port port)
		{
            if (AssignedConnectors.Count <1)
                return;

			// Each lookup returns early when its id is not on the port, so a missing first
			// connector leaves both connectors unresolved.
			con1 = port.Connectors.SingleOrDefault(c => c.ConId == this.AssignedConnectors[0]);
			if (con1 == null)
				return;
			con1.ValueChanged += Connector1_ValueChanged;

			if (AssignedConnectors.Count <2)
				return;

			con2 = port.Connectors.SingleOrDefault(c => c.ConId == this.AssignedConnectors[1]);
			if (con2 == null)
				return;
			con2.ValueChanged += Connector2_ValueChanged;

			// The initial push of both values happens only after both connectors were found and
			// subscribed.
			this.OnValue1Changed(con1.Value);
			this.OnValue2Changed(con2.Value);
			this.OnPropertyChanged (ce.zs(1204968750));
		}

		private void Connector1_ValueChanged(object sender, EventArgs e)
		{
			this.OnValue1Changed(con1.Value);
			this.OnPropertyChanged (ce.zs(1204968750));
		}

		/// <summary>
		/// A null value changes only the brush; Value1 keeps its last text.
		/// </summary>
		private void OnValue1Changed(double? iWValue)
		{
			if (iWValue.HasValue)
			{
				this.IsActive = OnColor;
				this.Value1 = iWValue.Value.ToString(ce.zs(1204968137));
			}
			else
				this.IsActive = NoValueColor;
		}

		private void Connector2_ValueChanged(object sender, EventArgs e)
		{
			this.OnValue2Changed(con2.Value);
			this.OnPropertyChanged (ce.zs(1204968750));
		}

		private void OnValue2Changed(double? iWValue)
		{
			if (iWValue.HasValue)
			{
				this.IsActive = OnColor;
				this.Value2 = iWValue.Value.ToString(ce.zs(1204968134));
			}
			else
				this.IsActive = NoValueColor;
		}

		public string Value1
		{
			get
			{
				return this.iText1;
			}
			set
			{
				// The equality check suppresses the notification when the new text matches the
				// current text.
				if (string.Equals (iText1, value))
					return;
				
				iText1 = value;
				this.OnPropertyChanged(ce.zs(1204968188));
			}
		}

		public string Value2
		{
			get
			{
				return this.iText2;
			}
			set
			{
				this.iText2 = value;
				this.OnPropertyChanged(ce.zs(1204968175));
			}
		}

		/// <summary>
		/// Both connectors write this brush, so the last reported value decides it. For example, a
		/// null on the second connector after a value on the first gives NoValueColor.
		/// </summary>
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

		public override void Dispose()
		{
			if (con1 != null)
			{
				con1.ValueChanged -= Connector1_ValueChanged;
				con1= null;
			}
			if (con2 != null)
			{
				con2.ValueChanged -= Connector2_ValueChanged;
				con2= null;
			}
			base.Dispose();
		}
	}
}
