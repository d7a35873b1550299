/*
 * Animates a three-way mixer from a position value and a direction value on one port. Registration
 * binds the connector that matches the first assigned id and the connector with ConId 2, and a
 * change on either recomputes nine bindable flags: five states for ends and middles and four
 * movement segments. The configured firstPosition and secondPosition, loaded by DeserializeObjects
 * along with three triangle brushes, decide which flag a given value lights. lastPosition carries
 * the last settled position between updates, so hold and movement values are drawn relative to it.
 * Dispose unsubscribes both connectors.
 */
namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;
    using Lorralor.Assemble.ViewModel.Controls;
    using Lorralor.Assemble.ViewModel.Serializer;

    using Lorralor.Assemble.Model.Serializer;
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.ViewModel.Visualization;

    public class Mixer : DynamicControl, ICustomObjects
    {
        #region fields

        /// <summary>
        /// True only while the direction connector reads exactly 100; it swaps the roles of the
        /// first and second positions.
        /// </summary>
        private Boolean isReversed;

        /// <summary>
        /// Last settled position, 1, 3 or 5, kept across updates. It starts at 0, which the hold
        /// values 6 and 7 treat as the middle.
        /// </summary>
        private Double lastPosition;

        /// <summary>
        /// Default triangle brushes used until DeserializeObjects loads the saved ones.
        /// </summary>
        private SVGBrushes triangleColor1 = new SVGSolidColorBrush(255, 0, 0);

        private SVGBrushes triangleColor2 = new SVGSolidColorBrush(0, 0, 255);

        private SVGBrushes triangleColor3 = new SVGSolidColorBrush(0, 0, 0);

        private Connector valueConnector;

        private Connector directionConnector;

        /// <summary>
        /// UpdateStates recomputes these nine flags from scratch, and after any update at most one
        /// of them is true.
        /// </summary>
        private Boolean state1 = false;

        private Boolean state2 = false;

        private Boolean state3 = false;

        private Boolean state4 = false;

        private Boolean state5 = false;

        private Boolean move1 = false;

        private Boolean move2 = false;

        private Boolean move3 = false;

        private Boolean move4 = false;

        /// <summary>
        /// Which of three places, 1 to 3, the first and second positions occupy; an end position p
        /// lights State(2p - 1), so 1, 2 and 3 light State1, State3 and State5.
        /// </summary>
        private Int32 firstPosition = 1;

        private Int32 secondPosition = 2;

        private Int32 connectorCount = 4;

        #endregion

        #region Constructors

        public Mixer()
            : base(VisualizationControl.MixerTypeName)
        {
            this.DisplayName = DynamicControl.GetResourceString(this.TextKeyName);
            this.IsManualControlEnabled = true;
        }

        public SVGBrushes TriangleColor1
        {
            get
            {
                return this.triangleColor1;
            }
            set
            {
                this.triangleColor1 = value;
                this.OnPropertyChanged("TriangleColor1");
            }
        }

        public SVGBrushes TriangleColor2
        {
            get
            {
                return this.triangleColor2;
            }
            set
            {
                this.triangleColor2 = value;
                this.OnPropertyChanged("TriangleColor2");
            }
        }

        public SVGBrushes TriangleColor3
        {
            get
            {
                return this.triangleColor3;
            }
            set
            {
                this.triangleColor3 = value;
                this.OnPropertyChanged("TriangleColor3");
            }
        }

        #endregion

        #region Public properties

        public void SetSerializeCompatiblity(SerializeVersion version)
        {
            // No needs
        }

        /// <summary>
        /// Serialized objects for Serializer
        /// </summary>
        /// <returns>List of objects</returns>
        public List<byte[]> SerializedObjects()
        {
            var retArr = new List<byte[]>();
            return retArr;
        }

        /// <summary>
        /// Deserializes objects from Serializer
        /// </summary>
        /// <param name="bytes">List of objects</param>
        public void DeserializeObjects(Boolean version3, List<byte[]> bytes)
        {
            // Drops the version slot and then hands the whole list to DeserializeBrush three
            // times. The two positions are read from entries 0 and 1 of the list as it stands
            // after those reads.
            this.DeserializeVersion(ref version3, bytes[0]);
            bytes.RemoveAt(0);

            this.TriangleColor1 = SerializeSilverlight.DeserializeBrush(bytes);
            this.TriangleColor2 = SerializeSilverlight.DeserializeBrush(bytes);
            this.TriangleColor3 = SerializeSilverlight.DeserializeBrush(bytes);

            // Positions are written to the fields without a redraw and take effect at the next
            // UpdateStates call.
            this.firstPosition = (int)SerializeSilverlight.Deserialize(version3, typeof(int), bytes[0]);
            this.secondPosition = (int)SerializeSilverlight.Deserialize(version3, typeof(int), bytes[1]);
        }

        #endregion

        #region Override methods

        /// <summary>
        /// Registers the port.
        /// </summary>
        /// <param name="port">The port.</param>
        protected override void RegisterPort(Port port)
        {
            base.RegisterPort(port);

            this.RegisterConnectors(port);
        }

        private void RegisterConnectors(Port c)
        {
            // Without an assigned id the lookup would index an empty list, so the port is ignored.
            if (this.AssignedConnectors.Count < 1)
            {
                return;
            }

            this.valueConnector = c.Connectors.SingleOrDefault(this.IsAssignedConnector);
            if (this.valueConnector == null)
            {
                return;
            }
            this.valueConnector.ValueChanged += this.OnValueChanged;

            // The direction connector is found by the fixed ConId 2 on the same port, whatever the
            // assigned ids are, and only after the value connector was found.
            this.directionConnector = c.Connectors.SingleOrDefault(k => k.ConId == 2);
            this.directionConnector.ValueChanged += this.OnDirectionChanged;

            // The direction is read once here; after that OnDirectionChanged keeps isReversed
            // current.
            if (this.directionConnector.Value.HasValue)
            {
                // Only exactly 100 counts as reversed; any other number, and a missing value, mean
                // normal direction.
                if (this.directionConnector.Value.Value == 100)
                {
                    this.isReversed = true;
                }
                else
                {
                    this.isReversed = false;
                }
            }
            else
            {
                this.isReversed = false;
            }

            // isReversed has to be set before this first draw, because UpdateStates takes it as
            // input.
            this.UpdateStates(this.valueConnector.Value, this.isReversed);
            this.OnPropertyChanged(NotifyProperties.IsValidForSimulation);
        }

        private void OnValueChanged(object c, EventArgs d)
        {
            this.UpdateStates(this.valueConnector.Value, this.isReversed);
            this.OnPropertyChanged(NotifyProperties.IsValidForSimulation);
        }

        /// <summary>
        /// A direction change redraws with the current position value, so the lit flag switches
        /// sides at once.
        /// </summary>
        private void OnDirectionChanged(object c, EventArgs d)
        {
            if (this.directionConnector.Value.HasValue)
            {
                if (this.directionConnector.Value.Value == 100)
                {
                    this.isReversed = true;
                }
                else
                {
                    this.isReversed = false;
                }
            }
            else
            {
                this.isReversed = false;
            }

            this.UpdateStates(this.valueConnector.Value, this.isReversed);
            this.OnPropertyChanged(NotifyProperties.IsValidForSimulation);
        }

        /// <summary>
        /// Maps the position value c to one flag: 1 and 5 are the two ends, 3 is the middle, 2 and
        /// 4 are movements, and 6 and 7 repeat the last settled position, while d swaps the two
        /// ends. Any other value, fractions included, leaves every flag false and keeps
        /// lastPosition unchanged.
        /// </summary>
        private void UpdateStates(double? c, Boolean d)
        {
            // Clearing all nine flags first keeps a single flag lit, and a missing value therefore
            // shows nothing.
            this.ResetStates();

            if (!c.HasValue)
            {
                return;
            }

            // Example with first 1 and second 2, not reversed: value 1 lights the second position,
            // State3, and value 5 lights the first, State1.
            if (c.Value == 1)
            {
                if (!d)
                {
                    this.SetSecondState();
                }
                else
                {
                    this.SetFirstState();
                }

                this.lastPosition = 1;
            }
            else if (c.Value == 3)
            {
                // Example with first 1 and second 2: the middle lights State2.
                this.SetMiddleState();
                this.lastPosition = 3;
            }
            else if (c.Value == 5)
            {
                if (!d)
                {
                    this.SetFirstState();
                }
                else
                {
                    this.SetSecondState();
                }

                this.lastPosition = 5;
            }

                // Selectet

            else if (c.Value == 6)
            {
                // Hold values redraw the end or middle named by lastPosition without changing it;
                // before any settled value, lastPosition 0 falls through to the middle state.
                if (this.lastPosition == 1)
                {
                    if (!d)
                    {
                        this.SetSecondState();
                    }
                    else
                    {
                        this.SetFirstState();
                    }
                }
                else if (this.lastPosition == 3)
                {
                    this.SetMiddleState();
                }
                else if (this.lastPosition == 5)
                {
                    if (!d)
                    {
                        this.SetFirstState();
                    }
                    else
                    {
                        this.SetSecondState();
                    }
                }
                else
                {
                    this.SetMiddleState();
                }
            }
            else if (c.Value == 7)
            {
                // Handled exactly like value 6.
                if (this.lastPosition == 1)
                {
                    if (!d)
                    {
                        this.SetSecondState();
                    }
                    else
                    {
                        this.SetFirstState();
                    }
                }
                else if (this.lastPosition == 3)
                {
                    this.SetMiddleState();
                }
                else if (this.lastPosition == 5)
                {
                    if (!d)
                    {
                        this.SetFirstState();
                    }
                    else
                    {
                        this.SetSecondState();
                    }
                }
                else
                {
                    this.SetMiddleState();
                }
            }
                // Move

            else if (c.Value == 2)
            {
                // Lights the second position's move segment, or the first's when reversed.
                // lastPosition becomes 3 unless it was 1, so starting from end 1 a later 6 or 7
                // still shows end 1. Example with first 1 and second 2, not reversed:
                // SetSecondMove lights Move2.
                if (!d)
                {
                    this.SetSecondMove();
                }
                else
                {
                    this.SetFirstMove();
                }

                if (this.lastPosition != 1)
                {
                    this.lastPosition = 3;
                }
            }
            else if (c.Value == 4)
            {
                // Mirror of value 2 with the roles swapped, and lastPosition becomes 3 unless it
                // was 5. Example with first 1 and second 2, not reversed: SetFirstMove lights
                // Move1.
                if (!d)
                {
                    this.SetFirstMove();
                }
                else
                {
                    this.SetSecondMove();
                }

                if (this.lastPosition != 5)
                {
                    this.lastPosition = 3;
                }
            }
        }

        public override Connector GetValueConnector()
        {
            return this.valueConnector;
        }

        private void ResetStates()
        {
            this.State1 = false;
            this.State2 = false;
            this.State3 = false;
            this.State4 = false;
            this.State5 = false;
            this.Move1 = false;
            this.Move2 = false;
            this.Move3 = false;
            this.Move4 = false;
        }

        /// <summary>
        /// Position 1, 2 or 3 lights State1, State3 or State5; any other firstPosition lights
        /// nothing.
        /// </summary>
        private void SetFirstState()
        {
            if (this.firstPosition == 1)
            {
                this.State1 = true;
            }
            else if (this.firstPosition == 2)
            {
                this.State3 = true;
            }
            else if (this.firstPosition == 3)
            {
                this.State5 = true;
            }
        }

        /// <summary>
        /// First position 1 lights Move1 and 3 lights Move4; position 2 lights Move2 when the
        /// second is 1 and Move3 when it is 3. With both positions at 2, nothing lights.
        /// </summary>
        private void SetFirstMove()
        {
            if (this.firstPosition == 1)
            {
                this.Move1 = true;
            }
            else if ((this.firstPosition == 2) && (this.secondPosition == 1))
            {
                this.Move2 = true;
            }
            else if ((this.firstPosition == 2) && (this.secondPosition == 3))
            {
                this.Move3 = true;
            }
            else if (this.firstPosition == 3)
            {
                this.Move4 = true;
            }
        }

        private void SetSecondState()
        {
            if (this.secondPosition == 1)
            {
                this.State1 = true;
            }
            else if (this.secondPosition == 2)
            {
                this.State3 = true;
            }
            else if (this.secondPosition == 3)
            {
                this.State5 = true;
            }
        }

        /// <summary>
        /// Same table as SetFirstMove with the two positions swapped.
        /// </summary>
        private void SetSecondMove()
        {
            if (this.secondPosition == 1)
            {
                this.Move1 = true;
            }
            else if ((this.secondPosition == 2) && (this.firstPosition == 1))
            {
                this.Move2 = true;
            }
            else if ((this.secondPosition == 2) && (this.firstPosition == 3))
            {
                this.Move3 = true;
            }
            else if (this.secondPosition == 3)
            {
                this.Move4 = true;
            }
        }

        /// <summary>
        /// Lights State(first + second - 1), the state between the two positions: 1 and 2 give
        /// State2, 1 and 3 give State3, 2 and 3 give State4, in either order. Equal positions light
        /// nothing.
        /// </summary>
        private void SetMiddleState()
        {
            if (this.firstPosition == 1)
            {
                if (this.secondPosition == 2)
                {
                    this.State2 = true;
                }
                else if (this.secondPosition == 3)
                {
                    this.State3 = true;
                }
            }
            else if (this.firstPosition == 2)
            {
                if (this.secondPosition == 1)
                {
                    this.State2 = true;
                }
                else if (this.secondPosition == 3)
                {
                    this.State4 = true;
                }
            }
            else if (this.firstPosition == 3)
            {
                if (this.secondPosition == 1)
                {
                    this.State3 = true;
                }
                else if (this.secondPosition == 2)
                {
                    this.State4 = true;
                }
            }
        }

        public Boolean State1
        {
            get
            {
                return this.state1;
            }

            set
            {
                this.state1 = value;
                // Notifications use the short names S1 to S5 and M1 to M4 instead of the property
                // names, so bindings must listen for those names.
                this.OnPropertyChanged("S1");
            }
        }

        public Boolean State2
        {
            get
            {
                return this.state2;
            }

            set
            {
                this.state2 = value;
                this.OnPropertyChanged("S2");
            }
        }

        public Boolean State3
        {
            get
            {
                return this.state3;
            }

            set
            {
                this.state3 = value;
                this.OnPropertyChanged("S3");
            }
        }

        public Boolean State4
        {
            get
            {
                return this.state4;
            }

            set
            {
                this.state4 = value;
                this.OnPropertyChanged("S4");
            }
        }

        public Boolean State5
        {
            get
            {
                return this.state5;
            }

            set
            {
                this.state5 = value;
                this.OnPropertyChanged("S5");
            }
        }

        public Boolean Move1
        {
            get
            {
                return this.move1;
            }

            set
            {
                this.move1 = value;
                this.OnPropertyChanged("M1");
            }
        }

        public Boolean Move2
        {
            get
            {
                return this.move2;
            }

            set
            {
                this.move2 = value;
                this.OnPropertyChanged("M2");
            }
        }

        public Boolean Move3
        {
            get
            {
                return this.move3;
            }

            set
            {
                this.move3 = value;
                this.OnPropertyChanged("M3");
            }
        }

        public Boolean Move4
        {
            get
            {
                return this.move4;
            }

            set
            {
                this.move4 = value;
                this.OnPropertyChanged("M4");
            }
        }

        public override void Dispose()
        {
            // The two connectors are unsubscribed separately, since either one may be null.
            if (this.valueConnector != null)
            {
                this.valueConnector.ValueChanged -= this.OnValueChanged;
                this.valueConnector = null;
            }

            if (this.directionConnector != null)
            {
                this.directionConnector.ValueChanged -= this.OnDirectionChanged;
                this.directionConnector = null;
            }

            base.Dispose();
        }
        #endregion
        #region Private methods

        /// <summary>
        /// Delegate to search for the assigned connector
        /// </summary>
        /// <param name="c">Conntector</param>
        /// <returns>True if found otherwise false</returns>
        private Boolean IsAssignedConnector(Connector c)
        {
            // Only the first assigned id is compared; the direction connector is matched
            // separately by ConId 2.
            return c.ConId == this.AssignedConnectors[0];
        }

        #endregion
    }
}
