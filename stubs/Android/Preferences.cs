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

        public bool CallChangeListener(object newValue)
        {
            var e = new PreferenceChangeEventArgs { Preference = this, NewValue = newValue, Handled = true };
            PreferenceChange?.Invoke(this, e);
            return e.Handled;
        }

        /// <summary>The user picks newValue (a bool or a string): if the listeners take it, the preference shows it and stores it under its key.</summary>
        public bool Pick(object newValue)
        {
            if (!CallChangeListener(newValue)) return false;
            if (this is TwoStatePreference twoState) twoState.Checked = (bool)newValue;
            else if (this is ListPreference list) list.Value = (string)newValue;
            else if (this is EditTextPreference editText) editText.Text = (string)newValue;
            ISharedPreferencesEditor editor = PreferenceManager.GetDefaultSharedPreferences(Host.Application).Edit();
            (newValue is bool b ? editor.PutBoolean(Key, b) : editor.PutString(Key, (string)newValue)).Commit();
            return true;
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
        public bool Checked { get; set; }
    }

    public class CheckBoxPreference : TwoStatePreference { }

    public class SwitchPreference : TwoStatePreference { }

    public class EditTextPreference : Preference
    {
        public string Text { get; set; }
    }

    public class ListPreference : Preference
    {
        public string Value { get; set; }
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
