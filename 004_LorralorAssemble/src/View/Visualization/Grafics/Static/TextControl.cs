/*
 * Models a text element whose string, font, size, boldness, color, alignments and clock flag each
 * raise a named change notification through the base class when set. DeserializeObjects restores
 * these values from a list of byte arrays whose layout grows with the stored version. When the
 * stored clock flag is true, it starts a one-second timer that keeps overwriting Text with the
 * current local time. Dispose stops and releases that timer.
 */
using System;
using System.Timers;
using System.Collections.Generic;

using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;
using Lorralor.Assemble.ViewModel.Serializer;

namespace Lorralor.Assemble.View.Visualization.Grafics.Static
{
    /// <summary>
    /// Class for text user control
    /// </summary>
    public class TextControl : VisualizationControl, ICustomObjects, IDisposable
    {
        /// <summary>
        /// Created only by DeserializeObjects when the stored clock flag is true; null otherwise,
        /// which Dispose checks before stopping it.
        /// </summary>
        private Timer clockTimer;
        private string _text;
        private double _textSize = 18;
        private bool _bold;
        private bool bFlag;
        private SVGBrushes _textBrush;
        private LinkHelper.HorizontalAlignment _textHAlign;
        private LinkHelper.VerticalAlignment _textVAlign;
        private int _serializeVersion = 6;
        private string _textFamily = "Arial";

        #region ---------- Constructors ----------

        /// <summary>
        /// Initializes a new instance of the TextControl
        /// </summary>
        public TextControl()
            : base(DynamicControl.TextKeyTxt)
        {
            // The base constructor has already set TextKeyName to DynamicControl.TextKeyTxt, so
            // this looks up that key's resource string.
            Text = DynamicControl.GetResourceString(TextKeyName);
            TextFamily = "Arial";
            TextSize = 18;
            TextColor = new SVGSolidColorBrush(0, 0, 0);
            TextHAlign = LinkHelper.HorizontalAlignment.Center;
            TextVAlign = LinkHelper.VerticalAlignment.Center;
        }

        #endregion

        /// <summary>
        /// A System.Timers.Timer without a synchronizing object raises Elapsed on a thread-pool
        /// thread, so the Text change and its "text" notification arrive off the UI thread.
        /// </summary>
        private void clockTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            DateTime d = DateTime.Now;
            Text = d.ToString("yyy/MM/dd HH:mm:ss");
        }

        #region ---------- Public Properties ----------

        public string TextFamily
        {
            get { return _textFamily; }
            set
            {
                _textFamily = value;
                // Listeners receive these lowercase strings rather than the property names, so
                // bindings must match each string exactly as written here.
                OnPropertyChanged("textFamily");
            }
        }

        public string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                OnPropertyChanged("text");
            }
        }

        /// <summary>
        /// Gets or sets the TextSize property.
        /// </summary>
        public double TextSize
        {
            get { return _textSize; }
            set
            {
                _textSize = value;
                OnPropertyChanged("textSize");
            }
        }

        /// <summary>
        /// DeserializeObjects writes _bold directly, so loading sets boldness without raising
        /// "bold".
        /// </summary>
        public bool IsBold
        {
            get { return _bold; }
            set
            {
                _bold = value;
                OnPropertyChanged("bold");
            }
        }

        public LinkHelper.HorizontalAlignment TextHAlign
        {
            get { return _textHAlign; }
            set
            {
                _textHAlign = value;
                OnPropertyChanged("horizonAlignment");
            }
        }

        public LinkHelper.VerticalAlignment TextVAlign
        {
            get { return _textVAlign; }
            set
            {
                _textVAlign = value;
                OnPropertyChanged("varticalAlignment");
            }
        }

        public SVGBrushes TextColor
        {
            get { return _textBrush; }
            set
            {
                _textBrush = value;
                OnPropertyChanged("textBrush");
            }
        }
        /// <summary>
        /// Setting Clock by itself neither creates nor stops the timer; only DeserializeObjects
        /// starts it.
        /// </summary>
        public bool Clock
        {
            get { return bFlag; }
            set
            {
                bFlag = value;
                OnPropertyChanged("clock");
            }
        }

        #endregion

        #region ---------- Public Methods ----------

        /// <summary>
        /// Versions V300 through V500 map to 5; V510, V513 and any other value map to 6.
        /// </summary>
        public void SetSerializeCompatiblity(Model.Connect.SerializeVersion version)
        {
            switch (version)
            {
                case Model.Connect.SerializeVersion.V300:
                case Model.Connect.SerializeVersion.V305:
                case Model.Connect.SerializeVersion.V400:
                case Model.Connect.SerializeVersion.V410:
                case Model.Connect.SerializeVersion.V420:
                case Model.Connect.SerializeVersion.V430:
                case Model.Connect.SerializeVersion.V440:
                case Model.Connect.SerializeVersion.V441:
                case Model.Connect.SerializeVersion.V500:
                    _serializeVersion = 5;
                    break;
                case Model.Connect.SerializeVersion.V510:
                case Model.Connect.SerializeVersion.V513:
                    _serializeVersion = 6;
                    break;
                default:
                    _serializeVersion = 6;
                    break;
            }
        }

        public List<byte[]> SerializedObjects()
        {
            List<byte[]> data = new List<byte[]>();

            return data;
        }

        /// <summary>
        /// Index 0 holds the version and index 1 the text. After those two are removed, the brush
        /// is read from the head of the list. The later reads use indices 0 to 5 of the list as
        /// DeserializeBrush leaves it: bold, size, horizontal alignment, then clock for versions
        /// above 4, then vertical alignment and font family for versions above 5.
        /// </summary>
        public void DeserializeObjects(bool isVersion3, List<byte[]> bytes)
        {
            // May clear isVersion3, which then applies to every later read in this method.
            int iVer = DeserializeVersion(ref isVersion3, bytes[0]);

            Text = (string)SerializeSilverlight.Deserialize(isVersion3, typeof(string), bytes[1]);
            // Removes entries from the caller's list, so the list is changed after this call.
            bytes.RemoveRange(0, 2);
            TextColor = SerializeSilverlight.DeserializeBrush(bytes);
            _bold = (bool)SerializeSilverlight.Deserialize(isVersion3, typeof(bool), bytes[0]);
            TextSize = (double)SerializeSilverlight.Deserialize(isVersion3, typeof(double), bytes[1]);
            TextHAlign = (LinkHelper.HorizontalAlignment)SerializeSilverlight.Deserialize(isVersion3, typeof(int), bytes[2]);
            // Example: version 5 reads the clock flag but takes the default vertical alignment and
            // font; version 4 or lower reads neither.
            if (iVer > 4)
            {
                Clock = (bool)SerializeSilverlight.Deserialize(isVersion3, typeof(bool), bytes[3]);
                if (Clock)
                {
                    // Fires every 1000 ms and, with AutoReset true, repeats until Dispose stops
                    // it.
                    clockTimer = new System.Timers.Timer(1000);
                    clockTimer.Elapsed += new ElapsedEventHandler(clockTimer_Elapsed);
                    clockTimer.AutoReset = true;
                    clockTimer.Start();
                }
            }
            if (iVer > 5)
            {
                TextVAlign = (LinkHelper.VerticalAlignment)SerializeSilverlight.Deserialize(isVersion3, typeof(int), bytes[4]);
                TextFamily = (string)SerializeSilverlight.Deserialize(isVersion3, typeof(string), bytes[5]);
            }
            else
            {
                // Same defaults as the constructor, so older data loads with the values a new
                // control would have.
                TextVAlign = LinkHelper.VerticalAlignment.Center;
                TextFamily = "Arial";
            }
        }

        #endregion

        public void Dispose()
        {
            if (clockTimer != null)
            {
                clockTimer.Stop();
                clockTimer.Dispose();
                clockTimer = null;
            }
        }
    }
}
