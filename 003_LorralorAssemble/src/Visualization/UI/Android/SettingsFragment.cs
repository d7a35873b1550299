/*
 * Fills the settings screen from the preferences XML and ties each preference to a summary text
 * that follows its value. Each also gets a handler that copies the new value into the shared Cache
 * instance; for some entries the handler also enables other preferences, changes the system UI,
 * sends a broadcast or asks for a permission. OnCreate first looks up the preferences kept in
 * fields, then routes each preference through a ReadFromPreference overload that writes the
 * current summary and subscribes the matching handler. For check boxes and switches a byte type
 * code picks the summary pair and handler. The connection type number decides which send screens
 * and options are enabled.
 */
using Android.Graphics;
using Android.Net.Wifi;
using System;
using System.Linq;
using Lorralor.Assemble.Model.Compatibility;
using System.Diagnostics;
using Android.Preferences;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;
using Cache = com.visualisierung.mobil.Cache;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    public class SettingsFragment : PreferenceFragment
    {
        public Cache Cache => (Cache)Activity.Application;

        /// <summary>
        /// Kept in fields because the connection type and kiosk handlers enable or disable them
        /// after OnCreate. The entries that can be absent from the XML are null-checked before use.
        /// </summary>
        private PreferenceScreen _scnSend, _scnSend2;
        private Preference _prfBluetoothSendAdress, _prfIPPort, _swtHideSystemUI, _swtEnableBluetooth, _chkAutoStart, _prfSendUartSettings;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            AddPreferencesFromResource(Resource.Xml.preferences);
            // RetainInstance keeps this fragment instance, with its subscribed handlers, across
            // activity recreation.
            RetainInstance = true;
            SetHasOptionsMenu(false);

            // The help entry's intent gets Cache.HelpUrl as its data.
            FindPreference("prefHelp").Intent.SetData(Cache.HelpUrl);
            // The field lookups from here down to _prfBluetoothSendAdress must run before the
            // ReadFromPreference calls below. The list overload and the connection type overload
            // read _prfBluetoothSendAdress, _scnSend, _scnSend2 and _chkAutoStart.
            _prfIPPort = FindPreference("prfIPPort");
            _swtHideSystemUI = FindPreference("swtHideSystemUI");
            _prfSendUartSettings = FindPreference("prfSendUartSettings");
            _swtEnableBluetooth = FindPreference("swtEnableBluetooth");
            _chkAutoStart = FindPreference("chkAutoStart");

            _scnSend = (PreferenceScreen)FindPreference("scnSend");
            _scnSend2 = (PreferenceScreen)FindPreference("scnSend2");
            var prfSendUart = FindPreference("prfSendUart");
            _prfBluetoothSendAdress = FindPreference("prfBluetoothSendAdress");

            // This check box is wired only when the Bluetooth send address entry exists. Type 3
            // gives it the hardware locator summary and the AutoUSB handler.
            if (_prfBluetoothSendAdress != null)
                ReadFromPreference((CheckBoxPreference)FindPreference(StringDecoder.ec(743773886)), 3);

            // On a check box, type 1 gives the Bluetooth summary pair and the CacheSystems
            // handler, and type 2 gives the startup pair and the Notifications handler.
            ReadFromPreference((CheckBoxPreference)FindPreference("chkStartup"), 1);
            ReadFromPreference((CheckBoxPreference)FindPreference("chkAutoStart"), 2);
            ReadFromPreference((ListPreference)FindPreference("lstConnectionType"));
            // On a switch, type 1 attaches the kiosk handler, which also enables or disables the
            // IP port, hide-system-UI and Bluetooth entries.
            ReadFromPreference((SwitchPreference)FindPreference("swtKioskMode"), 1);
            ReadFromPreference((EditTextPreference)FindPreference("prfDeviceId"));
            ReadFromPreference((EditTextPreference)FindPreference("prfDeviceName"));
            // The package entry only shows the visualization file name and gets no change handler.
            FindPreference("prfPackageId").Summary = Cache.GetInstance().VisualizationFile;

            if (prfSendUart != null)
                ReadFromPreference((EditTextPreference)FindPreference("prfSendUart"));

            ReadFromPreference((EditTextPreference)FindPreference("prfSerial"));
            // With hasOwnNotification, the summary is a fixed text rather than the entered value,
            // both now and after every change.
            ReadFromPreference((EditTextPreference)FindPreference(StringDecoder.ec(743769868)), hasOwnNotification: true);
            // Type 2 on a switch attaches the autostart summary and the Cache.AutoStart handler.
            ReadFromPreference((SwitchPreference)FindPreference("swtHideSystemUI"), 2);

            if (_swtEnableBluetooth != null)
                ReadFromPreference((SwitchPreference)FindPreference("swtEnableBluetooth"), 3);

            if (_prfSendUartSettings != null)
                ReadFromPreference((SwitchPreference)FindPreference("prfSendUartSettings"), 4);

            ReadFromPreference((SwitchPreference)FindPreference("voice"), 5);

            // The IP port summary is the entered text followed by a separator and the confirm
            // string.
            ReadFromPreferenceWithConfirm((EditTextPreference)FindPreference("prfIPPort"));
            ReadFromPreference((EditTextPreference)FindPreference("prfSendPort"), hasOwnNotification: true);
            // Applies the cached connection type once at startup through the numeric overload, so
            // the send screens and options begin in the state the change handler would give that
            // type.
            ReadFromPreference(Cache.GetInstance().ConnectionType);

            // The IP port and hide-system-UI entries are editable only in kiosk mode, and the
            // Bluetooth switch also needs a rooted device. The kiosk handler repeats these
            // assignments on every change.
            _prfIPPort.Enabled = Cache.GetInstance().KioskMode;
            _swtHideSystemUI.Enabled = Cache.GetInstance().KioskMode;

            if (_swtEnableBluetooth != null)
                _swtEnableBluetooth.Enabled = Cache.GetInstance().KioskMode && Cache.GetInstance().IsRooted;
        }

        public override bool OnPreferenceTreeClick(PreferenceScreen preferenceScreen, Preference preference)
        {
            // Always returns false after the base call. A nested PreferenceScreen, which opens as
            // a dialog, also gets its action bar set up.
            base.OnPreferenceTreeClick(preferenceScreen
                , preference);

            if (preference is PreferenceScreen)
                initializeActionBar((PreferenceScreen)preference);

            return false;
        }

        public static void initializeActionBar(PreferenceScreen preferenceScreen)
        {
            // The dialog is null-checked because the screen may not have one. When it exists, the
            // up arrow is enabled and its clicks are routed to the dialog's OnBackPressed, which
            // leaves the nested screen.
            Dialog dialog = preferenceScreen.Dialog;

            if (dialog != null)
            {
                dialog.ActionBar.SetDisplayHomeAsUpEnabled(true);

                var homeBtn = dialog.FindViewById(global::Android.Resource.Id.Home);
                if (homeBtn != null)
                {
                    // Hook up the home button to act like a back button
                    var parent = homeBtn.Parent;
                    // The click target depends on the view tree. With a FrameLayout parent inside
                    // a LinearLayout, the LinearLayout gets the handler; with any other
                    // grandparent the FrameLayout gets it; with a parent that is not a
                    // FrameLayout, the home view itself gets it.
                    if (parent is FrameLayout)
                    {
                        var potentialActionBarContainer = (ViewGroup)parent.Parent;
                        if (potentialActionBarContainer is LinearLayout)
                            potentialActionBarContainer.Click += (o, e) => dialog.OnBackPressed();
                        else
                            ((FrameLayout)parent).Click += (o, e) => dialog.OnBackPressed();
                    }
                    else
                        homeBtn.Click += (o, e) => dialog.OnBackPressed();
                }
            }
        }

        #region private..

        #region Read from preferences..

        private void ReadFromPreference(ListPreference lstConnectionType)
        {
            // Subscribed first, then the value may be reassigned. Layouts without the Bluetooth
            // send address entry never keep the default connection type: it is swapped for the
            // alternate default resource. The summary is the entry label at the index of the
            // resulting value, so a value of "4" shows the label paired with "4".
            lstConnectionType.PreferenceChange += ChangeConnectionType;

            if (_prfBluetoothSendAdress == null && lstConnectionType.Value.Equals(Resources.GetString(Resource.String.default_connectiontype)))
                lstConnectionType.Value = Resources.GetString(Resource.String.default_connectiontypeAlt);

            //Summary-Text zuweisen
            lstConnectionType.Summary = lstConnectionType.GetEntries()[lstConnectionType.FindIndexOfValue(lstConnectionType.Value)];
        }

        private void ReadFromPreferenceWithConfirm(EditTextPreference editTextPreference)
        {
            // EditTextPreference_PreferenceChange2 rebuilds the same text, separator and confirm
            // string on every change.
            editTextPreference.Summary = editTextPreference.Text + StringDecoder.ec(743773095) + Resources.GetString(Resource.String.confirm);
            editTextPreference.PreferenceChange += EditTextPreference_PreferenceChange2;
        }

        private void ReadFromPreference(EditTextPreference editTextPreference)
        {
            ReadFromPreference(editTextPreference, false);
        }

        /// <summary>
        /// The type code picks one summary pair and one handler. The ifs are independent, and codes
        /// outside 1 to 5 leave the switch with no summary or handler. Calling this twice for one
        /// switch subscribes its handler twice.
        /// </summary>
        private void ReadFromPreference(SwitchPreference chkBox, byte type)
        {
            if (type == 1)
            {
                ReadFromPreference(chkBox, chkBox.Checked);
                chkBox.PreferenceChange += SwitchBox_PreferenceChange;
            }

            if (type == 2)
            {
                Up1(chkBox, chkBox.Checked);
                chkBox.PreferenceChange += SwitchBox_PreferenceChange1;
            }

            if (type == 3)
            {
                Up3(chkBox, chkBox.Checked);
                chkBox.PreferenceChange += ChkBox_PreferenceChange3;
            }

            if (type == 4)
            {
                Up4(chkBox, chkBox.Checked);
                chkBox.PreferenceChange += ChkBox_PreferenceChange4;
            }

            if (type == 5)
            {
                Up5(chkBox, chkBox.Checked);
                chkBox.PreferenceChange += ChkBox_PreferenceChange5;
            }

        }

        /// <summary>
        /// Same scheme for check boxes with codes 1 to 3: 1 gives the Bluetooth summary and
        /// CacheSystems, 2 the startup summary and Notifications, 3 the hardware locator summary
        /// and AutoUSB.
        /// </summary>
        private void ReadFromPreference(CheckBoxPreference chkBox, byte type)
        {
            if (type == 1)
            {
                ReadFromPreference(chkBox, chkBox.Checked);
                chkBox.PreferenceChange += ChkBox_PreferenceChange;
            }

            if (type == 2)
            {
                Up1(chkBox, chkBox.Checked);
                chkBox.PreferenceChange += ChkBox_PreferenceChange1;
            }

            if (type == 3)
            {
                Up2(chkBox, chkBox.Checked);
                chkBox.PreferenceChange += ChkBox_PreferenceChange2;
            }
        }

        private void ChkBox_PreferenceChange(object sender, Preference.PreferenceChangeEventArgs e)
        {
            // Every handler reads the value from e.NewValue, because the change event fires before
            // the preference stores its new checked state.
            CheckBoxPreference chkBox = (CheckBoxPreference)e.Preference;
            bool value = (bool)e.NewValue;

            ReadFromPreference(chkBox, value);
            Cache.GetInstance().CacheSystems = value;

            // Turning systems caching off also clears the systems cache. Turning it on only sets
            // the flag.
            if (!value)
                Cache.GetInstance().ClearSystemsCache();
        }

        private void ChkBox_PreferenceChange1(object sender, Preference.PreferenceChangeEventArgs e)
        {
            CheckBoxPreference chkBox = (CheckBoxPreference)e.Preference;
            bool value = (bool)e.NewValue;

            Up1(chkBox, value);
            Cache.GetInstance().Notifications = value;

            // Announces the new Notifications value in a broadcast whose action comes from
            // StringDecoder.ec. The boolean extra uses RuntimeService's startstop key, so a
            // receiver reads the value under that key.
            Intent notificationServicestartstop = new Intent();
            notificationServicestartstop.SetAction(StringDecoder.ec(743772554));
            notificationServicestartstop.PutExtra(RuntimeService.TORVONIX_RUNTIME_BROADCAST_VALUEKEY, value);

            Activity.SendBroadcast(notificationServicestartstop);
        }

        private void ChkBox_PreferenceChange2(object sender, Preference.PreferenceChangeEventArgs e)
        {
            CheckBoxPreference chkBox = (CheckBoxPreference)e.Preference;
            bool value = (bool)e.NewValue;

            Up2(chkBox, value);
            Cache.GetInstance().AutoUSB = value;
        }

        private void SwitchBox_PreferenceChange(object sender, Preference.PreferenceChangeEventArgs e)
        {
            SwitchPreference chkBox = (SwitchPreference)e.Preference;
            bool value = (bool)e.NewValue;

            ReadFromPreference(chkBox, value);
            // Besides storing kiosk mode, this refreshes the dependent entries with the same rules
            // as OnCreate and hides or shows the system UI on the host activity's window. On
            // rooted devices it also passes the kiosk and HideSystemUI flags together to
            // SetSystemVisibility.
            Cache.GetInstance().KioskMode = value;

            _prfIPPort.Enabled = Cache.GetInstance().KioskMode;
            _swtHideSystemUI.Enabled = Cache.GetInstance().KioskMode;
            if (_swtEnableBluetooth != null)
                _swtEnableBluetooth.Enabled = Cache.GetInstance().KioskMode && Cache.GetInstance().IsRooted;
            if (Cache.GetInstance().KioskMode)
                UIHelper.HideSystemUIWithoutBar(Activity.Window, Cache.GetInstance().IsRooted);
            else
                UIHelper.ShowSystemUI(Activity.Window, Cache.GetInstance().IsRooted);

            if (Cache.GetInstance().IsRooted)
                UIHelper.SetSystemVisibility(Cache.GetInstance().KioskMode, Cache.GetInstance().HideSystemUI);
        }

        private void SwitchBox_PreferenceChange1(object sender, Preference.PreferenceChangeEventArgs e)
        {
            SwitchPreference chkBox = (SwitchPreference)e.Preference;
            bool value = (bool)e.NewValue;

            Up1(chkBox, value);
            Cache.GetInstance().AutoStart = value;
        }

        private void ChkBox_PreferenceChange3(object sender, Preference.PreferenceChangeEventArgs e)
        {
            SwitchPreference chkBox = (SwitchPreference)e.Preference;
            bool value = (bool)e.NewValue;

            Up3(chkBox, value);
            // On rooted devices the new HideSystemUI value is applied at once, together with the
            // current kiosk flag. Otherwise it is only stored.
            Cache.GetInstance().HideSystemUI = value;

            if (Cache.GetInstance().IsRooted)
                UIHelper.SetSystemVisibility(Cache.GetInstance().KioskMode, Cache.GetInstance().HideSystemUI);
        }

        private void ChkBox_PreferenceChange4(object sender, Preference.PreferenceChangeEventArgs e)
        {
            SwitchPreference chkBox = (SwitchPreference)e.Preference;
            bool value = (bool)e.NewValue;

            Up4(chkBox, value);
            Cache.GetInstance().RuntimeActive = value;

            // Uses the broadcast action and extra key declared in RuntimeService, carrying the new
            // RuntimeActive value.
            Intent notificationServicestartstop = new Intent();
            notificationServicestartstop.SetAction(RuntimeService.TORVONIX_RUNTIME_BROADCAST_MESSAGE);
            notificationServicestartstop.PutExtra(RuntimeService.TORVONIX_RUNTIME_BROADCAST_VALUEKEY, value);

            Activity.SendBroadcast(notificationServicestartstop);
        }

        private void ChkBox_PreferenceChange5(object sender, Preference.PreferenceChangeEventArgs e)
        {
            SwitchPreference chkBox = (SwitchPreference)e.Preference;
            bool value = (bool)e.NewValue;

            Up5(chkBox, value);
            Cache.GetInstance().VoiceControlActive = value;

            // The permission is checked or requested only when voice control is switched on.
            // Switching it off just stores the flag.
            if (value)
                Cache.GetInstance().CheckAndAskForPermission(Activity);
        }

        #endregion

        //Summary-Text aktualisieren
        private void ReadFromPreference(CheckBoxPreference chkBox, bool value)
        {
            // The summary helpers differ only in their resource string pair. Which one a
            // preference gets is fixed by the type code it was wired with, not by its key.
            if (value)
                chkBox.SetSummary(Resource.String.enabled_bluetooth);
            else
                chkBox.SetSummary(Resource.String.disabled_bluetooth);
        }

        //Summary-Text aktualisieren
        private void Up1(CheckBoxPreference chkBox, bool value)
        {
            if (value)
                chkBox.SetSummary(Resource.String.enabled_startup);
            else
                chkBox.SetSummary(Resource.String.disabled_startup);
        }

        //Summary-Text aktualisieren
        private void Up2(CheckBoxPreference chkBox, bool value)
        {
            if (value)
                chkBox.SetSummary(Resource.String.enabled_hwlocator);
            else
                chkBox.SetSummary(Resource.String.disabled_hwlocator);
        }

        //Summary-Text aktualisieren
        private void ReadFromPreference(SwitchPreference chkBox, bool value)
        {
            if (value)
                chkBox.SetSummary(Resource.String.enabled);
            else
                chkBox.SetSummary(Resource.String.disabled);
        }

        //Summary-Text aktualisieren
        private void Up1(SwitchPreference chkBox, bool value)
        {
            if (value)
                chkBox.SetSummary(Resource.String.enabled_autostart);
            else
                chkBox.SetSummary(Resource.String.disabled_autostart);
        }

        //Summary-Text aktualisieren
        private void Up3(SwitchPreference chkBox, bool value)
        {
            if (value)
                chkBox.SetSummary(Resource.String.enabled_noticebar);
            else
                chkBox.SetSummary(Resource.String.disabled_noticebar);
        }

        //Summary-Text aktualisieren
        private void Up4(SwitchPreference chkBox, bool value)
        {
            if (value)
                chkBox.SetSummary(Resource.String.enabled_bluetoothsend);
            else
                chkBox.SetSummary(Resource.String.disabled_bluetoothsend);
        }

        //Summary-Text aktualisieren
        private void Up5(SwitchPreference chkBox, bool value)
        {
            if (value)
                chkBox.SetSummary(Resource.String.enabled_voicecontrol);
            else
                chkBox.SetSummary(Resource.String.disabled_voicecontrol);
        }

        private void ReadFromPreference(EditTextPreference editTextPreference, bool hasOwnNotification)
        {
            // With the flag set, a fixed summary from StringDecoder.ec replaces the entered value,
            // which is never shown. Without the flag, the summary mirrors the text and follows
            // every change.
            if (hasOwnNotification)
            {
                editTextPreference.Summary = StringDecoder.ec(743769928);
                editTextPreference.PreferenceChange += EditTextPreference_PreferenceChange1;
            }
            else
            {
                editTextPreference.Summary = editTextPreference.Text;
                editTextPreference.PreferenceChange += EditTextPreference_PreferenceChange;
            }
        }

        /// <summary>
        /// Shows the entered string as the summary, taken from the event because the preference has
        /// not stored it yet.
        /// </summary>
        private void EditTextPreference_PreferenceChange(object sender, Preference.PreferenceChangeEventArgs e)
        {
            ((EditTextPreference)e.Preference).Summary = e.NewValue.ToString();
        }

        private void EditTextPreference_PreferenceChange2(object sender, Preference.PreferenceChangeEventArgs e)
        {
            ((EditTextPreference)e.Preference).Summary = e.NewValue.ToString() + StringDecoder.ec(743773095) + Resources.GetString(Resource.String.confirm);
        }

        private void EditTextPreference_PreferenceChange1(object sender, Preference.PreferenceChangeEventArgs e)
        {
            ((EditTextPreference)e.Preference).Summary = StringDecoder.ec(743769928);
        }

        //Handeln, falls Veränderung...
        private void ChangeConnectionType(object sender, Preference.PreferenceChangeEventArgs e)
        {
            // The label is looked up from e.NewValue, since Value still holds the old selection
            // while the change event runs.
            var lstConnectionType = (ListPreference)e.Preference;
            lstConnectionType.Summary = lstConnectionType.GetEntries()[lstConnectionType.FindIndexOfValue(e.NewValue.ToString())];

            //Neuen Wert auslesen und Cache geeignet hinterlegen
            int connectionValue = Convert.ToInt32(e.NewValue.ToString());
            // Convert.ToInt32 above throws for a value that is not an integer. For example "2"
            // becomes 2, which enables only the first send screen.
            ReadFromPreference(connectionValue);
        }

        #endregion

        public override void OnStart()
        {
            base.OnStart();
            Activity.SetTitle(Resource.String.preferences);
        }

        private void ReadFromPreference(int connectionValue)
        {
            // Case 1 enables only the Bluetooth address entry, when present, and case 2 enables
            // only the first send screen. Case 4 clears DirectConnection and enables the second
            // send screen and autostart. Cases 3 and 5 disable all of them. Every case except 4
            // sets DirectConnection true, and a number outside 1 to 5 changes nothing.
            switch (connectionValue)
            {
                case 1:
                    //openvpn
                    Cache.GetInstance().DirectConnection = true;
                    _scnSend.Enabled = false;
                    _scnSend2.Enabled = false;
                    _chkAutoStart.Enabled = false;
                    if (_prfBluetoothSendAdress != null)
                    {
                        _prfBluetoothSendAdress.Enabled = true;
                    }
                    break;
                case 2:
                    //directconnect
                    Cache.GetInstance().DirectConnection = true;
                    _scnSend.Enabled = true;
                    _scnSend2.Enabled = false;
                    _chkAutoStart.Enabled = false;
                    if (_prfBluetoothSendAdress != null)
                    {
                        _prfBluetoothSendAdress.Enabled = false;
                    }
                    break;
                case 3:
                    //standalone
                    Cache.GetInstance().DirectConnection = true;
                    _scnSend.Enabled = false;
                    _scnSend2.Enabled = false;
                    _chkAutoStart.Enabled = false;
                    if (_prfBluetoothSendAdress != null)
                    {
                        _prfBluetoothSendAdress.Enabled = false;
                    }
                    break;
                case 4:
                    //bluetooth
                    Cache.GetInstance().DirectConnection = false;
                    _scnSend2.Enabled = true;
                    _scnSend.Enabled = false;
                    _chkAutoStart.Enabled = true;
                    if (_prfBluetoothSendAdress != null)
                    {
                        _prfBluetoothSendAdress.Enabled = false;
                    }
                    break;
                case 5:
                    //corporate_mobility
                    Cache.GetInstance().DirectConnection = true;
                    _scnSend.Enabled = false;
                    _scnSend2.Enabled = false;
                    _chkAutoStart.Enabled = false;
                    if (_prfBluetoothSendAdress != null)
                    {
                        _prfBluetoothSendAdress.Enabled = false;
                    }
                    break;
            }
        }
    }
}
