using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Preferences;
using Strings = Android.Content.Res.Resources;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    /// <summary>
    /// Reads the app's res/ files, shipped beside the assembly in Resources/, into the resource
    /// registries of the Android stand-in (strings, layouts, preference screens) by the ids of
    /// Resource; drawables are kept as files.
    /// </summary>
    internal static class ResourceLoader
    {
        private static readonly XNamespace ns = "http://schemas.android.com/apk/res/android";
        private static readonly string folder = Path.Combine(Path.GetDirectoryName(typeof(ResourceLoader).Assembly.Location), "Resources");

        internal static readonly Dictionary<int, string> Drawables = new Dictionary<int, string>();

        internal static void Load(Context context)
        {
            lock (Strings.Strings)
                foreach (XElement text in XDocument.Load(Path.Combine(folder, "values", "strings.xml")).Root.Elements("string"))
                    Strings.Strings[Id(typeof(Resource.String), (string)text.Attribute("name"))] = text.Value;

            lock (Strings.Layouts)
                foreach (string file in Files("layout"))
                {
                    string root = XDocument.Load(file).Root.Name.LocalName;
                    Strings.Layouts[Id(typeof(Resource.Layout), Path.GetFileNameWithoutExtension(file))] = typeof(ResourceLoader).Assembly.GetType(root)
                        ?? typeof(global::Android.Views.View).Assembly.GetTypes().First(t => t.Name == root && typeof(global::Android.Views.View).IsAssignableFrom(t));
                }

            foreach (string file in Files("drawable"))
                Drawables[Id(typeof(Resource.Drawable), Path.GetFileNameWithoutExtension(file))] = file;

            lock (PreferenceFragment.Xml)
                foreach (string file in Files("xml"))
                    PreferenceFragment.Xml[Id(typeof(Resource.Xml), Path.GetFileNameWithoutExtension(file))] = () => Preferences(context, file);
        }

        private static IEnumerable<string> Files(string kind)
        {
            return Directory.GetFiles(Path.Combine(folder, kind));
        }

        private static int Id(Type kind, string name)
        {
            return (int)kind.GetField(name).GetValue(null);
        }

        /// <summary>
        /// Every preference of the screen and of its nested screens, with the stored value or else
        /// the default of the XML.
        /// </summary>
        private static IEnumerable<Preference> Preferences(Context context, string file)
        {
            ISharedPreferences stored = PreferenceManager.GetDefaultSharedPreferences(context);
            Dictionary<string, string[]> arrays = XDocument.Load(Path.Combine(folder, "values", "arrays.xml")).Root.Elements("string-array")
                .ToDictionary(a => "@array/" + (string)a.Attribute("name"), a => a.Elements("item").Select(i => i.Value).ToArray());

            foreach (XElement e in XDocument.Load(file).Root.Descendants().Where(d => d.Name.LocalName != "intent"))
            {
                var preference = (Preference)Activator.CreateInstance(typeof(Preference).Assembly.GetType("Android.Preferences." + e.Name.LocalName));
                preference.Key = (string)e.Attribute(ns + "key");
                string value = (string)e.Attribute(ns + "defaultValue");
                if (value != null && value.StartsWith("@string/"))
                    value = Strings.Strings[Id(typeof(Resource.String), value.Substring(8))];

                if (preference is TwoStatePreference twoState)
                    twoState.Checked = preference.Key == null ? value == "true" : stored.GetBoolean(preference.Key, value == "true");
                else if (preference is EditTextPreference editText)
                    editText.Text = preference.Key == null ? value : stored.GetString(preference.Key, value);
                else if (preference is ListPreference list)
                {
                    list.Value = stored.GetString(preference.Key, value);
                    list.Entries = arrays[(string)e.Attribute(ns + "entries")];
                    list.EntryValues = arrays[(string)e.Attribute(ns + "entryValues")];
                }

                if (e.Element("intent") != null)
                    preference.Intent = new Intent((string)e.Element("intent").Attribute(ns + "action"));

                yield return preference;
            }
        }
    }
}
