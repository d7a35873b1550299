/*
 * Generated Android resource id tables: each static constructor calls
 * ResourceIdManager.UpdateIdValues before its class is first used, and the ids are public static,
 * non-readonly fields holding values from the resource build.
 */
namespace System.IO.Ports {
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute ("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource {
		static Resource()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		public Resource()
		{
		}
		public partial class Attribute {
			static Attribute()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			private Attribute()
			{
			}
		}
		public partial class String {
			
			// aapt resource value: 0x7f020001
			public static int app_name = 2130837505;
			
			// aapt resource value: 0x7f020000
			public static int hello = 2130837504;
			static String()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			private String()
			{
			}
		}
	}
}
