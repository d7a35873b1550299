/*
 * Shows a function block's mode as text with configurable prefix, size, weight and color. It
 * attaches to a function block either through a registered port's Functionblock or through a
 * directly registered block, copies its Mode into Value1, and refreshes that text whenever the
 * block reports a ModeParameterValue property change. DeserializeObjects restores the text styling
 * from a positional list of byte arrays, and Dispose detaches the handler from the stored block.
 */
namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    using System;
    using System.Collections.Generic;
    using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

    using Lorralor.Assemble.Model.Serializer;
    using Lorralor.Assemble.View.Controls;
    using Lorralor.Assemble.ViewModel.Serializer;

    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Visualization.SerializedModell33;
    using Lorralor.Assemble.Model.Visualization;
    using Lorralor.Assemble.ViewModel.Visualization;

    public class Modus : DynamicControl, ICustomObjects
    {
        #region fields

        private string textBefore;

        private Double fontSize = 18;

        private SVGBrushes textColor;

        private Boolean isBold;

        private int connectorCount = 3; // Anzahlen der Connectoren

        private string value1;

        /// <summary>
        /// The block whose changes are followed; each attach overwrites it and subscribes again.
        /// </summary>
        private Functionblock functionblock;
        #endregion

        #region Constructors
        public Modus()
            : base(VisualizationControl.ModusTypeName)
        {
            this.TextBefore = string.Empty;
            this.TextSize = 18;
            this.TextColor = new SVGSolidColorBrush(0, 0, 0);

            // Until a block is attached, Value1 holds the resource string for
            // VisualizationControl.TextKeyNA; it is written to the field, so the constructor
            // raises no Value1 notification.
            this.value1 = GetResourceString(VisualizationControl.TextKeyNA);
        }
        #endregion

        #region Properties

        public string TextBefore
        {
            get
            {
                return this.textBefore;
            }

            set
            {
                this.textBefore = value;
                this.OnPropertyChanged(NotifyProperties.TextBefore);
            }
        }

        public Double TextSize
        {
            get
            {
                return this.fontSize;
            }

            set
            {
                this.fontSize = value;

                this.OnPropertyChanged(NotifyProperties.TextSize);
            }
        }

        public Boolean IsBold
        {
            get
            {
                return this.isBold;
            }

            set
            {
                this.isBold = value;
                this.OnPropertyChanged(NotifyProperties.IsBold);
            }
        }

        public SVGBrushes TextColor
        {
            get
            {
                return this.textColor;
            }

            set
            {
                this.textColor = value;
                this.OnPropertyChanged(NotifyProperties.TextColor);
            }
        }

        #endregion

        #region Public properties

        public string Value1
        {
            get
            {
                return this.value1;
            }

            set
            {
                // Raises Value1 only when the text actually changes, compared ordinally, so
                // repeated reports of the same mode do not notify.
                if (!string.Equals(this.value1, value))
                {
                    this.value1 = value;

                    this.OnPropertyChanged("Value1"); // NOXLATE
                }
            }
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
            // The block is taken from the port after the base class has registered it.
            this.AttachPortFunctionblock(port);
        }

        protected override void RegisterFunctionblock(Functionblock fb)
        {
            base.RegisterFunctionblock(fb);
            this.AttachFunctionblock(fb);
        }

        /// <summary>
        /// Port attach and direct attach differ only in where the block comes from; both read Mode
        /// at once so the text is current before any change event.
        /// </summary>
        private void AttachPortFunctionblock(Port c)
        {
            this.functionblock = c.Functionblock;
            this.functionblock.PropertyChanged += this.OnFunctionblockPropertyChanged;
            this.Value1 = this.functionblock.Mode;

            this.OnPropertyChanged(NotifyProperties.IsValidForSimulation);
        }

        private void AttachFunctionblock(Functionblock c)
        {
            this.functionblock = c;
            this.functionblock.PropertyChanged += this.OnFunctionblockPropertyChanged;
            this.Value1 = this.functionblock.Mode;

            this.OnPropertyChanged(NotifyProperties.IsValidForSimulation);
        }

        private void OnFunctionblockPropertyChanged(object c, System.ComponentModel.PropertyChangedEventArgs d)
        {
            // Only this property name refreshes the text; the block's other property changes are
            // ignored.
            if (d.PropertyName == "ModeParameterValue")
            {
                this.Value1 = this.functionblock.Mode;
                this.OnPropertyChanged(NotifyProperties.IsValidForSimulation);
            }
        }

        public override void Dispose()
        {
            if (this.functionblock != null)
            {
                // Unsubscribing releases the block's reference to this control through the
                // handler, and clearing the field makes a second Dispose skip this block.
                this.functionblock.PropertyChanged -= this.OnFunctionblockPropertyChanged;
                this.functionblock = null;
            }

            base.Dispose();
        }

        #endregion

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
            // Layout: slot 0 is the version, 1 TextBefore, 2 the bold flag and 3 the text size.
            // Those four entries are then removed from the caller's list, and the text color brush
            // is read from what remains.
            this.DeserializeVersion(ref version3, bytes[0]);
            this.TextBefore = (string)SerializeSilverlight.Deserialize(version3, typeof(string), bytes[1]);
            this.isBold = (Boolean)SerializeSilverlight.Deserialize(version3, typeof(Boolean), bytes[2]);
            this.TextSize = (double)SerializeSilverlight.Deserialize(version3, typeof(double), bytes[3]);
            bytes.RemoveRange(0, 4);

            this.TextColor = SerializeSilverlight.DeserializeBrush(bytes);
        }
    }
}
