namespace Lorralor.Assemble.Visualization.UI.Android
{
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource
	{
		public partial class Array
		{

			// aapt resource value: 0x7f050000
			public static int connectiontype_entries = 2131034112;

			// aapt resource value: 0x7f050001
			public static int connectiontype_values = 2131034113;

			private Array()
			{
			}
		}
		public partial class Attribute
		{

			private Attribute()
			{
			}
		}
		public partial class Drawable
		{

			// aapt resource value: 0x7f020000
			public static int Balkenanzeige_Stufe2 = 2130837504;

			// aapt resource value: 0x7f020001
			public static int Balkenanzeige_Stufe2_neu = 2130837505;

			// aapt resource value: 0x7f020002
			public static int Dialog = 2130837506;

			// aapt resource value: 0x7f020003
			public static int Grenzwertanzeige_Stufe2_neu = 2130837507;

			// aapt resource value: 0x7f020004
			public static int Group_Invisible = 2130837508;

			// aapt resource value: 0x7f020005
			public static int Icon = 2130837509;

			// aapt resource value: 0x7f020006
			public static int Image = 2130837510;

			// aapt resource value: 0x7f020007
			public static int Kurve_3 = 2130837511;

			// aapt resource value: 0x7f020008
			public static int Liste = 2130837512;

			// aapt resource value: 0x7f020009
			public static int Message = 2130837513;

			// aapt resource value: 0x7f02000a
			public static int MesswertKlassisch_Stufe2 = 2130837514;

			// aapt resource value: 0x7f02000b
			public static int MesswertKlassisch_Stufe2_StatusFehler = 2130837515;

			// aapt resource value: 0x7f02000c
			public static int Panel_Alarmliste = 2130837516;

			// aapt resource value: 0x7f02000d
			public static int Panel_Anzeigewand = 2130837517;

			// aapt resource value: 0x7f02000e
			public static int Panel_Auswahlmenue_Stufe2_neu = 2130837518;

			// aapt resource value: 0x7f02000f
			public static int Panel_Auswahlmenue_Stufe2_PlusMinus = 2130837519;

			// aapt resource value: 0x7f020010
			public static int Panel_Bohrliste = 2130837520;

			// aapt resource value: 0x7f020011
			public static int Panel_Diagnose = 2130837521;

			// aapt resource value: 0x7f020012
			public static int Panel_Farbstatus = 2130837522;

			// aapt resource value: 0x7f020013
			public static int Panel_Handregister = 2130837523;

			// aapt resource value: 0x7f020014
			public static int Panel_Hilfe = 2130837524;

			// aapt resource value: 0x7f020015
			public static int Panel_HK_Stufe2_neu = 2130837525;

			// aapt resource value: 0x7f020016
			public static int Panel_LI_Stufe2_neu = 2130837526;

			// aapt resource value: 0x7f020017
			public static int Panel_Meldungen = 2130837527;

			// aapt resource value: 0x7f020018
			public static int Panel_Motorliste = 2130837528;

			// aapt resource value: 0x7f020019
			public static int Panel_Navigation = 2130837529;

			// aapt resource value: 0x7f02001a
			public static int Panel_Trend = 2130837530;

			// aapt resource value: 0x7f02001b
			public static int Panel_Ventilliste = 2130837531;

			// aapt resource value: 0x7f02001c
			public static int Panel_Zaehler = 2130837532;

			// aapt resource value: 0x7f02001d
			public static int PanelToggle = 2130837533;

			// aapt resource value: 0x7f02001e
			public static int PDF = 2130837534;

			// aapt resource value: 0x7f02001f
			public static int Scaler = 2130837535;

			// aapt resource value: 0x7f020020
			public static int Schalter28mm_neu = 2130837536;

			// aapt resource value: 0x7f020021
			public static int SelectView = 2130837537;

			// aapt resource value: 0x7f020022
			public static int Solldateieditor = 2130837538;

			// aapt resource value: 0x7f020023
			public static int Sollwert = 2130837539;

			// aapt resource value: 0x7f020024
			public static int Videostream = 2130837540;

			private Drawable()
			{
			}
		}
		public partial class Id
		{

			// aapt resource value: 0x7f070000
			public static int frame_content = 2131165184;

			private Id()
			{
			}
		}
		public partial class Layout
		{

			// aapt resource value: 0x7f030000
			public static int activity_main = 2130903040;

			// aapt resource value: 0x7f030001
			public static int activity_settings = 2130903041;

			// aapt resource value: 0x7f030002
			public static int activity_systems = 2130903042;

			// aapt resource value: 0x7f030003
			public static int screen_off = 2130903043;

			// aapt resource value: 0x7f030004
			public static int SplashLayout = 2130903044;

			// aapt resource value: 0x7f030005
			public static int visualization_layout = 2130903045;

			private Layout()
			{
			}
		}
		public partial class String
		{

			// aapt resource value: 0x7f060018
			public static int ToastStatusConnectionClosed = 2131099672;

			// aapt resource value: 0x7f060017
			public static int ToastStatusConnectionEstablished = 2131099671;

			// aapt resource value: 0x7f060016
			public static int ToastStatusConnectionFailed = 2131099670;

			// aapt resource value: 0x7f060019
			public static int ToastStatusConnectionNotEstablished = 2131099673;

			// aapt resource value: 0x7f06001a
			public static int ToastStatusConnectionNotEstablishedEx = 2131099674;

			// aapt resource value: 0x7f06001b
			public static int ToastStatusConnectionSchemaChanged = 2131099675;

			// aapt resource value: 0x7f06001c
			public static int ToastStatusRequestSchema = 2131099676;

			// aapt resource value: 0x7f06001d
			public static int communicationProblem = 2131099677;

			// aapt resource value: 0x7f060003
			public static int confirm = 2131099651;

			// aapt resource value: 0x7f06001e
			public static int connectionToWebserviceLost = 2131099678;

			// aapt resource value: 0x7f060004
			public static int default_connectiontype = 2131099652;

			// aapt resource value: 0x7f060005
			public static int default_connectiontypeAlt = 2131099653;

			// aapt resource value: 0x7f060007
			public static int disabled = 2131099655;

			// aapt resource value: 0x7f060009
			public static int disabled_autostart = 2131099657;

			// aapt resource value: 0x7f06000b
			public static int disabled_bluetooth = 2131099659;

			// aapt resource value: 0x7f06000d
			public static int disabled_bluetoothsend = 2131099661;

			// aapt resource value: 0x7f06000f
			public static int disabled_hwlocator = 2131099663;

			// aapt resource value: 0x7f060011
			public static int disabled_noticebar = 2131099665;

			// aapt resource value: 0x7f060013
			public static int disabled_startup = 2131099667;

			// aapt resource value: 0x7f060015
			public static int disabled_voicecontrol = 2131099669;

			// aapt resource value: 0x7f060006
			public static int enabled = 2131099654;

			// aapt resource value: 0x7f060008
			public static int enabled_autostart = 2131099656;

			// aapt resource value: 0x7f06000a
			public static int enabled_bluetooth = 2131099658;

			// aapt resource value: 0x7f06000c
			public static int enabled_bluetoothsend = 2131099660;

			// aapt resource value: 0x7f06000e
			public static int enabled_hwlocator = 2131099662;

			// aapt resource value: 0x7f060010
			public static int enabled_noticebar = 2131099664;

			// aapt resource value: 0x7f060012
			public static int enabled_startup = 2131099666;

			// aapt resource value: 0x7f060014
			public static int enabled_voicecontrol = 2131099668;

			// aapt resource value: 0x7f060020
			public static int loadSavedSchemaFile = 2131099680;

			// aapt resource value: 0x7f060021
			public static int loadSchemaViaTCP = 2131099681;

			// aapt resource value: 0x7f060027
			public static int message_no_project_assigned = 2131099687;

			// aapt resource value: 0x7f060028
			public static int message_no_visualizations_on_project = 2131099688;

			// aapt resource value: 0x7f060029
			public static int message_system_offline = 2131099689;

			// aapt resource value: 0x7f060000
			public static int name = 2131099648;

			// aapt resource value: 0x7f060022
			public static int noSchemaAvailable = 2131099682;

			// aapt resource value: 0x7f060001
			public static int ongoing = 2131099649;

			// aapt resource value: 0x7f060023
			public static int outdatedVersion = 2131099683;

			// aapt resource value: 0x7f060002
			public static int preferences = 2131099650;

			// aapt resource value: 0x7f060024
			public static int schemaFetchFailed = 2131099684;

			// aapt resource value: 0x7f060025
			public static int schemaLoadFailed = 2131099685;

			// aapt resource value: 0x7f060026
			public static int schemaPassed = 2131099686;

			// aapt resource value: 0x7f06001f
			public static int webserviceError = 2131099679;

			private String()
			{
			}
		}
		public partial class Xml
		{

			// aapt resource value: 0x7f040000
			public static int preferences = 2130968576;

			private Xml()
			{
			}
		}
	}
}
