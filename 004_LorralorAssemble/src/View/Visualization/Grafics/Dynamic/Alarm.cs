/*
 * Shows one connector value as an alarm colour in IsActive. After a port is registered, the first
 * assigned connector is looked up on it and its value changes are followed. A value of exactly
 * 100.0 selects OffColor, any other value selects OnColor, and a missing value selects
 * NoValueColor. Dispose detaches the handler before the base cleanup runs.
 */
namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
	using System;
	using System.Linq;
	using Lorralor.Assemble.ViewModel.Visualization;
	using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

    public class Alarm : DynamicOutputControl
	{
		private Connector con;
		private SVGBrushes isActive;

		public Alarm() 
			: base(ce.zs(1204968829))
		{
			this.IsActive = base.NoValueColor;
		}

		protected override void RegisterPort(Port port)
		{
			base.RegisterPort(port);
			this.RegisterPortWet(port);
		}

		private void RegisterPortWet(Port port)
		{
            if (AssignedConnectors.Count <1)
                    return;

			// SingleOrDefault gives null when no connector on the port has the assigned id, and
			// throws if several share it.
			con = port.Connectors.SingleOrDefault(c => c.ConId == this.AssignedConnectors[0]);
			if (con == null)
				return;
			con.ValueChanged += WPSLCtl_ValueChanged;
			// Applies the current value at once, so the brush is right before the first change
			// event arrives.
			this.OnValueChanged(con.Value);
			this.OnPropertyChanged (ce.zs(1204968750));
		}

		private void WPSLCtl_ValueChanged(object sender, EventArgs e)
		{
			this.OnValueChanged (con.Value);
			this.OnPropertyChanged (ce.zs(1204968750));
		}

		private void OnValueChanged (double? iWValue)
		{
			if (iWValue.HasValue) {
				if (iWValue.Value == 100.0) {
					this.IsActive = base.OffColor;
				} else {
					this.IsActive = base.OnColor;
				}
			} else {
				this.IsActive = base.NoValueColor;
			}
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

		public override void Dispose()
		{
			if (con != null)
			{
				con.ValueChanged -= WPSLCtl_ValueChanged;
				con = null;
			}
			base.Dispose();
		}
	}
}
