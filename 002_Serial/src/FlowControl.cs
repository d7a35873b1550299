/*
 * Binds the Java enum serial/FlowControl for managed code. Each constant getter and the static
 * ValueOf and Values calls go through the shared _members descriptor, which resolves Java members
 * by name plus JNI signature. Results come back as local references that are wrapped as
 * FlowControl objects.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Serial{
	// Metadata.xml XPath class reference: path="/api/package[@name='serial']/class[@name='FlowControl']"
	[global::Android.Runtime.Register ("serial/FlowControl", DoNotGenerateAcw=true)]
	public sealed class FlowControl : global::Java.Lang.Enum {

		// Metadata.xml XPath field reference: path="/api/package[@name='serial']/class[@name='FlowControl']/field[@name='Hardware']"
		[Register ("Hardware")]
		public static global::Serial.FlowControl Hardware {
			get {
				// Reads the static field by name and descriptor on every call; TransferLocalRef
				// gives the returned local reference to the wrapper.
				return global::Java.Lang.Object.GetObject<global::Serial.FlowControl> (_members.StaticFields.GetObjectValue ("Hardware.Lserial/FlowControl;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		// Metadata.xml XPath field reference: path="/api/package[@name='serial']/class[@name='FlowControl']/field[@name='None']"
		[Register ("None")]
		public static global::Serial.FlowControl None {
			get {
				// Same lookup as Hardware with another field name.
				return global::Java.Lang.Object.GetObject<global::Serial.FlowControl> (_members.StaticFields.GetObjectValue ("None.Lserial/FlowControl;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		// Metadata.xml XPath field reference: path="/api/package[@name='serial']/class[@name='FlowControl']/field[@name='Software']"
		[Register ("Software")]
		public static global::Serial.FlowControl Software {
			get {
				return global::Java.Lang.Object.GetObject<global::Serial.FlowControl> (_members.StaticFields.GetObjectValue ("Software.Lserial/FlowControl;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		/// <summary>
		/// Class handle from _members, also returned by ThresholdClass.
		/// </summary>
		internal static new IntPtr class_ref {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Wraps an existing Java reference; transfer decides whether the wrapper owns it.
		/// </summary>
		internal FlowControl (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		// Metadata.xml XPath method reference: path="/api/package[@name='serial']/class[@name='FlowControl']/method[@name='valueOf' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
		[Register ("valueOf", "(Ljava/lang/String;)Lserial/FlowControl;", "")]
		public static unsafe global::Serial.FlowControl ValueOf (string name)
		{
			// Allocates a Java string local reference that the finally block frees.
			var native_name = global::Android.Runtime.JNIEnv.NewString (name);
			try  {
				// A single stack slot holds the one String argument the signature declares.
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_name);
				var __rm = _members.StaticMethods.InvokeObjectMethod ("valueOf.(Ljava/lang/String;)Lserial/FlowControl;", __args);
				return global::Java.Lang.Object.GetObject<global::Serial.FlowControl> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				// Runs whether or not valueOf throws, so the string reference never outlives the
				// call.
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_name);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='serial']/class[@name='FlowControl']/method[@name='values' and count(parameter)=0]"
		[Register ("values", "()[Lserial/FlowControl;", "")]
		public static unsafe global::Serial.FlowControl[] Values ()
		{
			// Calls values() with no arguments and converts the returned Java array into a managed
			// FlowControl[], releasing the array's local reference.
			return (global::Serial.FlowControl[]) global::Android.Runtime.JNIEnv.GetArray (_members.StaticMethods.InvokeObjectMethod ("values.()[Lserial/FlowControl;", null).Handle, JniHandleOwnership.TransferLocalRef, typeof (global::Serial.FlowControl));
		}

		/// <summary>
		/// Initialized once per type; all field and method lookups above resolve against the Java
		/// class named here.
		/// </summary>
		static readonly global::Java.Interop.JniPeerMembers _members = new global::Android.Runtime.XAPeerMembers ("serial/FlowControl", typeof (FlowControl));
	}
}
