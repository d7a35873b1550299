/*
 * Shows a PID port in two ways: the first connector's value as text, and a status brush with a
 * rotation animation. The brush and animation depend on the port's config mode and two further
 * connectors. RegisterPortWet subscribes to the port's property changes and to up to three
 * assigned connectors. The second and third connector handlers, and the filtered port handler, all
 * call OnDecothermieModeChanged. That method passes ConfigMode, the third connector's value as
 * flow and the second's as pump to CalcAnimationByFlow. Dispose releases every subscription and
 * the animation created in the constructor.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
	public class CpuPidValues : DynamicOutputControl, ICustomObjects, IAnimatedControl
	{
		/// <summary>
		/// Holds the version decoded from the first remaining entry in DeserializeObjects.
		/// </summary>
		private int version;
		private AnimatedRotate animation;
		private Connector con1;
		private Connector con2;
		private Connector con3;
		private Port AssignedCpuPid;

		private string iText1;

		private SVGBrushes isActive;
		private bool visibility010V;

		private bool isRotateAnimated;
		/// <summary>
		/// Defaults for the animation properties; the fields are assigned directly, so no
		/// notification is raised for them.
		/// </summary>
		private bool isEndless = true;
		private double angle = 360.0;
		private double duration = 2.0;

		private bool isDelayAnimated;
		private double delayIn;
		private double delayOut;

		public CpuPidValues ()
			: base(ce.zs(1204968090))
		{
			// NoValueColor is replaced with a black brush before IsActive is first set, so this
			// control starts black.
			base.NoValueColor = new SVGSolidColorBrush(_blackBrush);
			this.IsActive = base.NoValueColor;
			animation = new AnimatedRotate (this);
			isRotateAnimated = true;
			iText1 = GetResourceString(VisualizationControl.TextKeyNA);
		}

		protected override void RegisterPort(Port port)
		{
			base.RegisterPort(port);
			this.RegisterPortWet(port);
		}

		private void RegisterPortWet(Port iBPort)
		{
			// Visibility010V is true only for the CpuPID010V port type.
			if (iBPort.PortType == Lorralor.Assemble.Model.Ports.PortTypes.CpuPID010V)
				this.Visibility010V = true;
			else
				this.Visibility010V = false;

			AssignedCpuPid = iBPort;
			// The port subscription is made before any connector check, so mode changes are
			// followed even when connectors are missing; Dispose removes it.
			AssignedCpuPid.PropertyChanged += bk_PropertyChanged;

            if (AssignedConnectors.Count <1)
                return;

			con1 = iBPort.Connectors.SingleOrDefault(c => c.ConId == this.AssignedConnectors[0]);
			if (con1 == null)
				return;
			con1.ValueChanged += Connector1_ValueChanged;

            if (AssignedConnectors.Count <2)
                return;

			con2 = iBPort.Connectors.SingleOrDefault(c => c.ConId == this.AssignedConnectors[1]);
			if (con2 == null)
				return;
			con2.ValueChanged += Connector2_ValueChanged;

			// The third connector is optional. With only two assigned ids, con3 stays null and
			// OnDecothermieModeChanged sets NoValueColor.
			if (AssignedConnectors.Count > 2) {
				con3 = iBPort.Connectors.SingleOrDefault (c => c.ConId == this.AssignedConnectors [2]);
				if (con3 == null)
					return;
				con3.ValueChanged += Connector3_ValueChanged;
			}

			// Initial values are applied only when every connector looked up was found.
			this.OnValue1Changed(con1.Value);
			this.OnDecothermieModeChanged(this.AssignedCpuPid, con3, con2);
			this.OnPropertyChanged (ce.zs(1204968750));
		}

		private void bk_PropertyChanged (object obj, PropertyChangedEventArgs e)
		{
			// Only one property name of the port triggers a recalculation; other port changes are
			// ignored.
			if (e.PropertyName == ce.zs(1204968012))
			{
				this.OnDecothermieModeChanged(this.AssignedCpuPid, con3, con2);
				this.OnPropertyChanged (ce.zs(1204968750));
			}
		}

		private void Connector1_ValueChanged(object sender, EventArgs e)
		{
			this.OnValue1Changed(con1.Value);
			this.OnPropertyChanged (ce.zs(1204968750));
		}

		private void OnValue1Changed(double? iWValue)
		{
			// A missing value shows the not-available resource text instead of a number.
			if (iWValue.HasValue)
				this.Value1 = iWValue.Value.ToString(ce.zs(1204968137));
			else
				this.Value1 = GetResourceString(VisualizationControl.TextKeyNA);
		}

		private void Connector2_ValueChanged(object sender, EventArgs e)
		{
			this.OnDecothermieModeChanged(this.AssignedCpuPid, con3, con2);
			this.OnPropertyChanged (ce.zs(1204968750));
		}

		private void Connector3_ValueChanged(object sender, EventArgs e)
		{
			this.OnDecothermieModeChanged(this.AssignedCpuPid, con3, con2);
			this.OnPropertyChanged (ce.zs(1204968750));
		}

		private void OnDecothermieModeChanged (Port cpupid, Connector iConFlow, Connector iConPump)
		{
			// All three must be present. Otherwise only the brush becomes NoValueColor, and the
			// animation keeps its current state.
			if (cpupid != null && iConFlow != null && iConPump != null)
				CalcAnimationByFlow (cpupid.ConfigMode, cpupid.FreigabeExt, con3.Value, con2.Value);
			else
				this.IsActive = this.NoValueColor;
		}

		/// <summary>
		/// The mode chooses which inputs count as running. Mode 0 uses pump only, 1 uses flow only,
		/// 3 needs both above zero, and 2 accepts pump above zero or else decides by flow. Running
		/// gives OnColor and starts rotation; not running gives OffColor and stops it. A missing
		/// required value, or an unknown mode, gives NoValueColor with a stopped animation.
		/// </summary>
		private void CalcAnimationByFlow(byte configMode, bool? freigabe, double? volFlow, double? pumpValue)
		{
			switch (configMode)
			{
			case 1:
				if (volFlow.HasValue) {
					if (volFlow.Value > 0) {
						this.IsActive = base.OnColor;
						animation.AniRotate();
					} else {
						this.IsActive = base.OffColor;
						animation.Stop();
					}
				}
				else {
					this.IsActive = base.NoValueColor;
					animation.Stop();
				}
				break;
			case 3:
				// Example: pump 5 with flow null gives NoValueColor even though the pump runs,
				// because both values must be present.
				if (pumpValue.HasValue && volFlow.HasValue) {
					if (pumpValue.Value > 0 && volFlow.Value > 0) {
						this.IsActive = base.OnColor;
						animation.AniRotate();
					} else {
						this.IsActive = base.OffColor;
						animation.Stop();
					}
				}
				else {
					this.IsActive = base.NoValueColor;
					animation.Stop();
				}
				break;
			case 0:
				if (pumpValue.HasValue) {
					if (pumpValue.Value > 0) {
						this.IsActive = base.OnColor;
						animation.AniRotate();
					} else {
						this.IsActive = base.OffColor;
						animation.Stop();
					}
				}
				else {
					this.IsActive = base.NoValueColor;
					animation.Stop();
				}
				break;
			case 2:
				// Example: pump 0 with flow 2.5 falls through to the flow branch and gives
				// OnColor; pump null with flow null gives NoValueColor.
				if (pumpValue.HasValue && pumpValue.Value > 0) {
					this.IsActive = base.OnColor;
					animation.AniRotate();
				}
				else if (volFlow.HasValue) {
					if (volFlow.Value > 0) {
						this.IsActive = base.OnColor;
						animation.AniRotate();
					} else {
						this.IsActive = base.OffColor;
						animation.Stop();
					}
				}
				else {
					this.IsActive = base.NoValueColor;
					animation.Stop();
				}
				break;
			default:
				this.IsActive = base.NoValueColor;
				animation.Stop();
				break;
			}
		}

		public string Value1
		{
			get
			{
				return this.iText1;
			}
			set
			{
				if (string.Equals (iText1, value))
					return;
				
				iText1 = value;
				this.OnPropertyChanged(ce.zs(1204968188));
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

		public bool Visibility010V
		{
			get
			{
				return this.visibility010V;
			}
			set
			{
				this.visibility010V = value;
				this.OnPropertyChanged(ce.zs(1204968050));
			}
		}

		public override void Dispose()
		{
			if (con1 != null)
			{
				con1.ValueChanged -= Connector1_ValueChanged;
				con1 = null;
			}
			if (con2 != null)
			{
				con2.ValueChanged -= Connector2_ValueChanged;
				con2 = null;
			}
			// con3 is released under the same count condition under which it was looked up.
			if (AssignedConnectors.Count > 2) {
				if (con3 != null) {
					con3.ValueChanged -= Connector3_ValueChanged;
					con3 = null;
				}
			}
			if (AssignedCpuPid != null) {
				AssignedCpuPid.PropertyChanged -= bk_PropertyChanged;
				AssignedCpuPid = null;
			}
			// Disposing the animation here releases the object created in the constructor; the
			// field is cleared afterwards.
			if (animation != null) {
				animation.Dispose ();
				animation = null;
			}
			base.Dispose();
		}
			
		public void SetSerializeCompatiblity(Lorralor.Assemble.Model.Connect.SerializeVersion version)
		{
			base.SetSerializeCompatiblity (version);
		}

		public override List<byte[]> SerializedObjects ()
		{
			// Writes no entries of its own, and none from the base either.
			return new List<byte[]> ();
		}

		public override void DeserializeObjects(bool version3, List<byte[]> bytes)
		{
			// Base entries are handled first. Then the first remaining entry is decoded as this
			// control's version and removed, and the rest go to the animation.
			base.DeserializeObjects (version3, bytes);

			if (bytes != null && bytes.Count > 0)
			{
				version = this.DeserializeVersion(ref version3, bytes[0]);
						bytes.RemoveAt(0);

				animation.DeserializeObjects (bytes);
			}
		}

		/// <summary>
		/// The rotation and delay settings below only store a value and raise a notification; none
		/// of them is read elsewhere in this class.
		/// </summary>
		public bool IsRotateAnimated
		{
			get
			{
				return this.isRotateAnimated;
			}
			set
			{
				this.isRotateAnimated = value;
				this.OnPropertyChanged(ce.zs(1204968037));
			}
		}

		public bool IsEndless
		{
			get
			{
				return this.isEndless;
			}
			set
			{
				this.isEndless = value;
				this.OnPropertyChanged(ce.zs(1204967956));
			}
		}

		public double Angle
		{
			get
			{
				return this.angle;
			}
			set
			{
				this.angle = value;
				this.OnPropertyChanged(ce.zs(1204967940));
			}
		}

		public double Duration
		{
			get
			{
				return this.duration;
			}
			set
			{
				this.duration = value;
				this.OnPropertyChanged(ce.zs(1204967984));
			}
		}

		public bool IsDelayAnimated
		{
			get
			{
				return this.isDelayAnimated;
			}
			set
			{
				this.isDelayAnimated = value;
				this.OnPropertyChanged(ce.zs(1204967969));
			}
		}

		public double DelayIn
		{
			get
			{
				return this.delayIn;
			}
			set
			{
				this.delayIn = value;
				this.OnPropertyChanged(ce.zs(1204968395));
			}
		}

		public double DelayOut
		{
			get
			{
				return this.delayOut;
			}
			set
			{
				this.delayOut = value;
				this.OnPropertyChanged(ce.zs(1204968389));
			}
		}
	}
}
