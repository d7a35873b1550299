/*
 * Exposes the Java enum serial/Parity to C# as a managed peer. Each static property reads the
 * matching static field of the Java class through JNI and wraps the reference it gets back.
 * ValueOf and Values call the enum's own static methods in the same way. Every field, method and
 * class lookup goes through the shared _members table, which is keyed by the JNI class name.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Serial {
	[global::Android.Runtime.Register ("serial/Parity", DoNotGenerateAcw=true)]
	public sealed class Parity : global::Java.Lang.Enum {


		[Register ("Even")]
		public static global::Serial.Parity Even {
			get {
				// The key is the field name followed by its JNI type signature. TransferLocalRef
				// hands the returned local reference to GetObject to manage, so no delete call
				// follows here.
				return global::Java.Lang.Object.GetObject<global::Serial.Parity>(_members.StaticFields.GetObjectValue ("Even.Lserial/Parity;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[Register ("Mark")]
		public static global::Serial.Parity Mark {
			get {
				return global::Java.Lang.Object.GetObject<global::Serial.Parity>(_members.StaticFields.GetObjectValue ("Mark.Lserial/Parity;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[Register ("None")]
		public static global::Serial.Parity None {
			get {
				return global::Java.Lang.Object.GetObject<global::Serial.Parity>(_members.StaticFields.GetObjectValue ("None.Lserial/Parity;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[Register ("Odd")]
		public static global::Serial.Parity Odd {
			get {
				return global::Java.Lang.Object.GetObject<global::Serial.Parity>(_members.StaticFields.GetObjectValue ("Odd.Lserial/Parity;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[Register ("Space")]
		public static global::Serial.Parity Space {
			get {
				return global::Java.Lang.Object.GetObject<global::Serial.Parity>(_members.StaticFields.GetObjectValue ("Space.Lserial/Parity;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		/// <summary>
		/// Binds this type to the Java class serial/Parity, so the string must match that class
		/// path exactly; each property and method above resolves through this table.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("serial/Parity", typeof (Parity));

		/// <summary>
		/// Raw handle of the Java class; it comes from the same _members table as ThresholdClass.
		/// </summary>
		internal static new IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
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
		/// Wraps a Java reference that already exists; transfer states who owns javaReference after
		/// the call.
		/// </summary>
		internal Parity (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		[Register ("valueOf", "(Ljava/lang/String;)Lserial/Parity;", "")]
		public static unsafe global::Serial.Parity ValueOf (string name)
		{
			// Creates a JNI local string for the argument; the finally block deletes it whether
			// valueOf returns or throws, so no local reference is left behind.
			IntPtr native_name = global::Android.Runtime.JNIEnv.NewString (name);
			try {
				var __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_name);
				// The key pairs the method name with its signature: it takes a java.lang.String
				// and returns a serial/Parity.
				var __rm = _members.StaticMethods.InvokeObjectMethod ("valueOf.(Ljava/lang/String;)Lserial/Parity;", __args);
				return global::Java.Lang.Object.GetObject<global::Serial.Parity> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_name);
			}
		}

		[Register ("values", "()[Lserial/Parity;", "")]
		public static unsafe global::Serial.Parity[] Values ()
		{
			// Calls the enum's values() with no arguments; GetArray turns the returned Java array
			// into a Parity[] and takes over the local reference.
			return (global::Serial.Parity[]) JNIEnv.GetArray (_members.StaticMethods.InvokeObjectMethod ("values.()[Lserial/Parity;", null).Handle, JniHandleOwnership.TransferLocalRef, typeof (global::Serial.Parity));
		}

	}
}
