/*
 * Picks an image string from the value of one connector and exposes it as CurrentImageString. When
 * DirectValue is set, the connector's NewValue is used; otherwise its Value is used. That number
 * is matched exactly against the CustomImages entries, and DefaultImage is used when no entry
 * matches. The last value handled is stored so that a repeated value skips the lookup.
 * Deserialization reads a fixed positional layout of byte items, rebuilds the mapping and
 * settings, and then forces a refresh. Dispose detaches from the connector.
 */
using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.View.Controls;
using Lorralor.Assemble.View.Visualization.Grafics.Base;
using Lorralor.Assemble.ViewModel.Serializer;
using Lorralor.Assemble.ViewModel.Visualization;
using System.Linq;
namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    /// <summary>
    /// This is image presenter
    /// </summary>
    public class SvgPresenter : DynamicControl, IDisposable, ICustomObjects
    {
        private bool _directValue = false;
        private bool _selectable = false;
        /// <summary>
        /// The last value evaluated; null also means nothing has been evaluated yet, so the first
        /// call always updates.
        /// </summary>
        private double? _previousValue;
        private Connector valueConnector;

        private string _currentImageString;
        private string _defaultImage=string.Empty;
        private List<ValueToText> _customImages = new List<ValueToText>();
        private int versionCode = 1;

        public SvgPresenter()
            : base((int)GraficsContentTypes.SvgPresenter)
        {
        }
        
        /// <summary>
        /// True only when at least one value-to-image mapping exists.
        /// </summary>
        public bool IsImageDisplay
        {
            get { return this._customImages.Count > 0; }
        }

        protected override void RegisterPort(Port port)
        {
            base.RegisterPort(port);
            RegisterConnector(port);
        }

        private void RegisterConnector(Port c)
        {
            if (AssignedConnectors.Count < 1) return;
            this.valueConnector = c.Connectors.SingleOrDefault(i => i.ConId == AssignedConnectors[0]);
            if (this.valueConnector == null) return;
            this.valueConnector.ValueChanged += EngConnectorValueChanged;
            // Evaluates the connector's current state at once, so the image is set before any
            // change event.
            EngConnectorValueChanged(this.valueConnector.Value,valueConnector.NewValue);
            base.OnPropertyChanged("Image");
        }

        private void EngConnectorValueChanged(object sender, EventArgs e)
        {
            EngConnectorValueChanged(this.valueConnector.Value, valueConnector.NewValue);
        }


        /// <summary>
        /// Example: CustomImages holds {1 to "on"}, DirectValue is false and Value is 1, so "on" is
        /// shown. Value 2 shows DefaultImage. A second 2 matches _previousValue, so nothing is
        /// recomputed and no Image notification is raised.
        /// </summary>
        private void EngConnectorValueChanged(double? value,double? newValue)
        {
            double? upDate=null;
            if (this.DirectValue)
                upDate = newValue;
            else
                upDate = value;

            // Also entered when both values are null or when the value changes from a number to
            // null; that null case shows DefaultImage.
            if (!this._previousValue.HasValue || this._previousValue != upDate)//If equal do not updaate image
            {
                if (upDate.HasValue)//Only If we have value connector
                {
                    if (this.CustomImages.Count > 0)
                    {
                        if (upDate.HasValue)
                        {
                            ValueToText t = this.CustomImages.FirstOrDefault(ci => Convert.ToDouble(ci.Value) == upDate);
                            if (t != null)//><Custom Image found
                            {
                                this.ImageUpdate(t.Text);
                            }
                            else//No custom image found? Default image
                            {
                                this.ImageUpdate(this.DefaultImage);
                            }
                        }
                        else//No value ? Default image
                        {
                            this.ImageUpdate(this.DefaultImage);
                        }
                    }
                    else
                    {//>Default Image
                        this.ImageUpdate(this.DefaultImage);
                    }
                }
                else
                {//>Default Image
                    this.ImageUpdate(this.DefaultImage);
                }
                // Raised whenever the block runs, even if ImageUpdate left CurrentImageString as
                // it was.
                OnPropertyChanged("Image");
            }
            //Assign current vaue
            this._previousValue = upDate;
        }
        public override Connector GetValueConnector()
        {
            return this.valueConnector;
        }

        private void ImageUpdate(string imageString)
        {
            // Skipping an identical string avoids a redundant CurrentImageString notification.
            if (imageString != this.CurrentImageString) this.CurrentImageString = imageString;
        }
        public string CurrentImageString
        {
            get { return this._currentImageString; }
            set
            {
                this._currentImageString = value;
                OnPropertyChanged("CurrentImageString");
            }
        }

        public bool Selectable
        {
            get { return this._selectable; }
            set
            {
                this._selectable = value;
                base.OnPropertyChanged("Selectable");
            }
        }

        /// <summary>
        /// Replacing or editing the list raises no notification and does not re-evaluate the image;
        /// the change shows at the next value change.
        /// </summary>
        public List<ValueToText> CustomImages
        {
            get { return _customImages; }
            set { _customImages = value; }
        }

        public bool DirectValue
        {
            get
            {
                return this._directValue;
            }
            set
            {
                this._directValue = value;
                // Changing this does not re-evaluate the image; the other source value is used
                // from the next change onward.
                OnPropertyChanged("DirectValue");
            }
        }

        public string DefaultImage
        {
            get
            {
                return _defaultImage;
            }
            set
            {
                _defaultImage = value;
                OnPropertyChanged("DefaultImage");
            }
        }

        public  void SetSerializeCompatiblity(SerializeVersion version)
        {
            
        }
        public List<byte[]> SerializedObjects()
        {
            return new List<byte[]>();
        }


        public void DeserializeObjects(bool isVersion3, List<byte[]> bytes)
        {
            // Layout: [0] version, [1] default image, [2] count n, then n value/text pairs at 3+2i
            // and 4+2i, then DirectValue at 3+2n, then Selectable. With n=2 the pairs occupy 3 to
            // 6, DirectValue is at 7 and Selectable at 8. isVersion3 is passed by ref, so any
            // change to it applies to every later read.
            this.DeserializeVersion(ref isVersion3, bytes[0]);
            this.DefaultImage = (string)SerializeSilverlight.Deserialize(isVersion3, typeof(string), bytes[1]);
            // Clearing first stops earlier mappings from surviving beside the loaded ones.
            this.CustomImages.Clear();
            int numberOfSavedItems = (int)SerializeSilverlight.Deserialize(isVersion3,typeof(int),bytes[2]);
            for (int i = 0; i < numberOfSavedItems; i++)
            {
                double value =(double)SerializeSilverlight.Deserialize(isVersion3,typeof(double),bytes[3+(i*2)]);
                string text = (string)SerializeSilverlight.Deserialize(isVersion3,typeof(string),bytes[4+(i*2)]);

                this.CustomImages.Add(new ValueToText() { Text =text, Value = value });
            }
            int streamIndex =   3+(numberOfSavedItems*2);
            this.DirectValue = (bool)SerializeSilverlight.Deserialize(isVersion3, typeof(bool), bytes[streamIndex]);
            streamIndex++;
            // Trims the caller's list in place, so Selectable is then read from index 0.
            bytes.RemoveRange(0, streamIndex);
            this.Selectable =  (bool)SerializeSilverlight.Deserialize(isVersion3, typeof(bool), bytes[0]);
            //Refresh 
            EngConnectorValueChanged(null,null);
        }

        public override void Dispose()
        {
            if (this.valueConnector != null)
            {
                // Detaching stops later value changes from calling back into a disposed control.
                this.valueConnector.ValueChanged -= EngConnectorValueChanged;
                valueConnector = null;
            }
            base.Dispose();
        }
    }
}
