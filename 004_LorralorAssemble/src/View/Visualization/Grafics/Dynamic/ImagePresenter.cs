/*
 * Chooses the image name to display from one connector value, using a table that maps values to
 * image names and falling back to a default image. Port registration binds the connector whose id
 * equals the first assigned id and redraws on every change; DirectValue decides whether the
 * connector's NewValue or its Value is looked up. DeserializeObjects loads the default image, the
 * table, DirectValue and Selectable from a positional list of byte arrays, then shows the default
 * image until a value arrives. SetSerializeCompatiblity rewrites the assigned id for older saved
 * versions.
 */
namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Lorralor.Assemble.Model.Serializer;
    using Lorralor.Assemble.View.Controls;
    using Lorralor.Assemble.ViewModel.Serializer;

    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Visualization.SerializedModell33;
    using Lorralor.Assemble.Model.Visualization;
    using Lorralor.Assemble.ViewModel.Visualization;

    public class ImagePresenter : DynamicControl, ICustomObjects
    {
        #region fields

        private Boolean directValue;

        private string defaultImage = string.Empty;

        private Boolean selectable;

        /// <summary>
        /// Table searched by UpdateImage; exposed and replaceable through CustomImages.
        /// </summary>
        private List<ValueToText> valueToTextList = new List<ValueToText>();

        private Connector valueConnector;

        private string currentImageString;

        private Int32 connectorCount = 1;

        #endregion

        #region Constructors

        public ImagePresenter()
            : base(VisualizationControl.ImagePresenterTypeName)
        {
        }

        #endregion

        #region Public properties

        /// <summary>
        /// True once the table holds at least one entry; it is computed on each read and raises no
        /// change notification of its own.
        /// </summary>
        public Boolean IsImageDisplay
        {
            get
            {
                return this.CustomImages.Count > 0;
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
            this.RegisterConnector(port);
        }

        private void RegisterConnector(Port c)
        {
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
            // Shows the image for the value present at registration, since only later changes
            // reach OnValueChanged.
            this.UpdateImage(this.valueConnector.Value, this.valueConnector.NewValue);
            this.OnPropertyChanged(NotifyProperties.IsValidForSimulation);
        }

        private void OnValueChanged(object c, EventArgs d)
        {
            this.UpdateImage(this.valueConnector.Value, this.valueConnector.NewValue);
            this.OnPropertyChanged(NotifyProperties.IsValidForSimulation);
        }

        /// <summary>
        /// Looks up d, the NewValue, when DirectValue is set and c, the Value, otherwise. A null
        /// number, an empty table or no matching entry yields DefaultImage. Example: with entries 1
        /// to open and 2 to closed, 2.0 shows closed and 2.5 shows the default.
        /// </summary>
        private void UpdateImage(double? c, double? d)
        {
            double? val = null;
            if (this.DirectValue)
            {
                val = d;
            }
            else
            {
                val = c;
            }

            if (val.HasValue)
            {
                if (this.CustomImages.Count > 0)
                {
                    if (val.HasValue)
                    {
                        // Uses exact double equality, so a computed 1.9999 does not match an entry
                        // of 2; when values repeat, the earlier entry wins.
                        var image = this.CustomImages.FirstOrDefault(k => k.Value == val.Value);
                        if (image != null)
                        {
                            this.SetImage(image.Text);
                        }
                        else
                        {
                            this.SetImage(this.DefaultImage);
                        }
                    }
                    else
                    {
                        this.SetImage(this.DefaultImage);
                    }
                }
                else
                {
                    this.SetImage(this.DefaultImage);
                }
            }
            else
            {
                this.SetImage(this.DefaultImage);
            }
        }

        public override Connector GetValueConnector()
        {
            return this.valueConnector;
        }

        /// <summary>
        /// Assigns only on a real change, so CurrentImageString raises its notification only when
        /// the shown image differs.
        /// </summary>
        private void SetImage(string c)
        {
            if (c != this.CurrentImageString)
            {
                this.CurrentImageString = c;
            }
        }

        public string CurrentImageString
        {
            get
            {
                return this.currentImageString;
            }

            set
            {
                this.currentImageString = value;
                this.OnPropertyChanged("CurrentImageString");
            }
        }

        public Boolean Selectable
        {
            get
            {
                return this.selectable;
            }

            set
            {
                this.selectable = value;
                this.OnPropertyChanged("Selectable");
            }
        }

        /// <summary>
        /// The setter swaps in a new list without a change notification, and DeserializeObjects
        /// fills whichever list is current.
        /// </summary>
        public List<ValueToText> CustomImages
        {
            get
            {
                return this.valueToTextList;
            }

            set
            {
                this.valueToTextList = value;
            }
        }

        /// <summary>
        /// Chooses NewValue over Value as the lookup source; changing it does not redraw until the
        /// next update.
        /// </summary>
        public Boolean DirectValue
        {
            get
            {
                return this.directValue;
            }

            set
            {
                this.directValue = value;
                this.OnPropertyChanged("DirectValue");
            }
        }

        public string DefaultImage
        {
            get
            {
                return this.defaultImage;
            }

            set
            {
                this.defaultImage = value;
                this.OnPropertyChanged("DefaultImage");
            }
        }

        public void SetSerializeCompatiblity(SerializeVersion version)
        {
            // For saved versions up to Version8, by the enum's ordering, the assigned ids are
            // replaced by the single id 1, so a later registration looks for ConId 1. Newer
            // versions keep their ids.
            if (SerializeVersion.Version8 >= version)
            {
                this.AssignedConnectors.Clear();
                this.AssignedConnectors.Add(1);
            }
            else
            {
                // No needs to change
            }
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
        public void DeserializeObjects(Boolean isVersion3, List<byte[]> bytes)
        {
            // Reads a positional layout: slot 0 is the version, 1 the default image, 2 the entry
            // count n, then n pairs of value and image name at 3 + 2i and 4 + 2i, then DirectValue
            // at 3 + 2n. Example: with n = 2 the pairs fill slots 3 to 6 and DirectValue is slot
            // 7.
            this.DeserializeVersion(ref isVersion3, bytes[0]);
            this.DefaultImage = (string)SerializeSilverlight.Deserialize(isVersion3, typeof(string), bytes[1]);

            // Clearing first makes the loaded entries replace the existing table rather than add
            // to it.
            this.valueToTextList.Clear();

            var count = (int)SerializeSilverlight.Deserialize(isVersion3, typeof(int), bytes[2]);
            for (int i = 0; i < count; i++)
            {
                var val = (double)SerializeSilverlight.Deserialize(isVersion3, typeof(double), bytes[3 + (i * 2)]);
                var text = (string)SerializeSilverlight.Deserialize(isVersion3, typeof(string), bytes[4 + (i * 2)]);
                this.CustomImages.Add(new ValueToText { Text = text, Value = val });
            }

            int nextCount = 3 + (count * 2);

            this.DirectValue = (Boolean)SerializeSilverlight.Deserialize(
                isVersion3, 
                typeof(Boolean), 
                bytes[nextCount]);
            nextCount++;

            // Removes every slot read so far from the caller's list, so Selectable is read from
            // the new slot 0. With n = 2 this removes 8 entries, and Selectable was originally
            // slot 8.
            bytes.RemoveRange(0, nextCount);

            var isSelektable = (Boolean)SerializeSilverlight.Deserialize(isVersion3, typeof(Boolean), bytes[0]);
            this.Selectable = isSelektable;
            // Passing nulls shows DefaultImage straight away, whatever DirectValue is.
            this.UpdateImage(null, null);
        }

        public override void Dispose()
        {
            if (this.valueConnector != null)
            {
                // Unsubscribing releases the connector's reference to this control through the
                // handler.
                this.valueConnector.ValueChanged -= this.OnValueChanged;
                this.valueConnector = null;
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
            // Only the first assigned id is compared.
            return c.ConId == this.AssignedConnectors[0];
        }

        #endregion
    }
}
