using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Communication
{
	public static class GlobalsMfc
	{
		private static SchemaMfc _schema;
		private static bool _KeepConfig;
		/// <summary>
		/// Shared static settings with no synchronisation of their own.
		/// </summary>
		public static bool ControllerHasInterruptSupport = false;
		public static MessageConnector MessageConnector = new MessageConnector();
		/// <summary>
		/// A single process-wide lock object for controller communication.
		/// </summary>
		public static Compatibility.TraceLockObject LockObject = new Compatibility.TraceLockObject("LockObject");
		/// <summary>
		/// Points pool left by an older runtime version; read and deleted once at start.
		/// </summary>
		public static string PersistenceXMLFile => Compatibility.FlashMfc.VolumeName + "/persistence.xml";

		public static SchemaMfc Schema
		{
			get => _schema;
            set => _schema = value;
        }

		public static bool KeepConfig
		{
			get => _KeepConfig;
            set => _KeepConfig = value;
        }
	}
}
