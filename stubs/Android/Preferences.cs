// Stands in for Android.Preferences of Mono.Android: the default shared preferences and the preference screen classes of the settings page.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context context) => SharedPreferences.Get(Host.PackageName + "_preferences");
    }

    public class Preference : Java.Lang.Object
    {
        public string Key { get; set; }
        public string Summary { get; set; }
        public bool Enabled { get; set; } = true;
        public Intent Intent { get; set; }

        public event EventHandler<PreferenceChangeEventArgs> PreferenceChange;

        public void SetSummary(int summaryResId) => Summary = Android.Content.Res.Resources.System.GetString(summaryResId);

        /// <summary>As when the user picks newValue: true if the listeners take it; the caller then sets (and so stores) it.</summary>
        public bool CallChangeListener(object newValue)
        {
            var e = new PreferenceChangeEventArgs { Preference = this, NewValue = newValue, Handled = true };
            PreferenceChange?.Invoke(this, e);
            return e.Handled;
        }

        /// <summary>A value set on a preference with a key is kept in the default shared preferences.</summary>
        protected void Persist(object value)
        {
            if (Key == null) return;
            ISharedPreferencesEditor editor = PreferenceManager.GetDefaultSharedPreferences(Host.Application).Edit();
            (value is bool b ? editor.PutBoolean(Key, b) : editor.PutString(Key, (string)value)).Commit();
        }

        public class PreferenceChangeEventArgs : EventArgs
        {
            public Preference Preference { get; set; }
            public object NewValue { get; set; }
            public bool Handled { get; set; }
        }
    }

    public class TwoStatePreference : Preference
    {
        bool isChecked;
        public bool Checked { get => isChecked; set { isChecked = value; Persist(value); } }
    }

    public class CheckBoxPreference : TwoStatePreference { }

    public class SwitchPreference : TwoStatePreference { }

    public class EditTextPreference : Preference
    {
        string text;
        public string Text { get => text; set { text = value; Persist(value); } }
    }

    public class ListPreference : Preference
    {
        string value;
        public string Value { get => value; set { this.value = value; Persist(value); } }
        public string[] Entries { get; set; }
        public string[] EntryValues { get; set; }

        public string[] GetEntries() => Entries;
        public int FindIndexOfValue(string value) => Array.IndexOf(EntryValues, value);
    }

    public class PreferenceScreen : Preference
    {
        public Dialog Dialog { get; set; }
    }

    public class PreferenceFragment : Fragment
    {
        /// <summary>Preference XML resources by id; the tree has no res/xml, so whoever supplies them fills this.</summary>
        public static readonly Dictionary<int, Func<IEnumerable<Preference>>> Xml = new Dictionary<int, Func<IEnumerable<Preference>>>();
        readonly List<Preference> preferences = new List<Preference>();

        public void AddPreferencesFromResource(int preferencesResId)
        {
            lock (Xml)
                if (Xml.TryGetValue(preferencesResId, out var create)) preferences.AddRange(create());
        }

        public Preference FindPreference(string key) => preferences.FirstOrDefault(p => p.Key == key);

        public virtual bool OnPreferenceTreeClick(PreferenceScreen preferenceScreen, Preference preference) => false;
    }
}
