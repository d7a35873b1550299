/*
 * Base for visualization elements: keeps a text key given at construction, raises PropertyChanged
 * with the names derived classes pass, and decodes the version entry that starts their serialized
 * data.
 */
using System.ComponentModel;

namespace Lorralor.Assemble.View.Visualization.Grafics
{
    public class VisualizationControl : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared key and type-name strings for derived elements.
        /// </summary>
        public static readonly string TextKeyNA = "Text_N/A";
        public static readonly string FlapTypeName = "Flap";
        public static readonly string HeatPumpTypeName = "Heat Pump";
        public static readonly string ImagePresenterTypeName = "Image Presenter";
        public static readonly string InterlockTypeName = "Interlock";
        public static readonly string MixerTypeName = "Mixer";
        public static readonly string ModusTypeName = "Modus";
        private string _textKeyName;
        public VisualizationControl(string textKeyName)
        {
            TextKeyName = textKeyName;
        }
        public string TextKeyName
        {
            get { return _textKeyName; }
            protected set { _textKeyName = value; }
        }

        #region ---------- INotifyPropertyChanged Implementation ----------

        // To implement the INotifyPropertyChanged interface
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Handlers run synchronously on the thread that set the property.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region ---------- Protected Methods ----------

        /// <summary>
        /// A 4-byte entry is decoded in the version-3 format and leaves isVersion3 as passed. A
        /// longer entry is decoded in the other format and forces isVersion3 false for the caller's
        /// later reads. Any shorter entry yields version 1 without decoding.
        /// </summary>
        protected int DeserializeVersion(ref bool isVersion3, byte[] bytes)
        {
            int iVer = 1;
            if (bytes.Length == 4)
            {
                iVer = (int)ViewModel.Serializer.SerializeSilverlight.Deserialize(true, typeof(int), bytes);
            }
            else if (bytes.Length > 4)
            {
                isVersion3 = false;
                iVer = (int)ViewModel.Serializer.SerializeSilverlight.Deserialize(false, typeof(int), bytes);
            }
            return iVer;
        }
        #endregion
    }
}
