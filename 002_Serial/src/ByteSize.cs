/*
 * Exposes the Java enum serial/ByteSize to managed code as a bound wrapper. Every member goes
 * through the shared _members descriptor, which finds Java fields and methods by name plus JNI
 * signature. The constants, ValueOf and Values each fetch a Java reference and wrap it in a
 * managed ByteSize, while BitLength reads and writes the Java object's int field directly.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Serial{
	// Metadata.xml XPath class reference: path="/api/package[@name='serial']/class[@name='ByteSize']"
	[global::Android.Runtime.Register ("serial/ByteSize", DoNotGenerateAcw=true)]
	public sealed class ByteSize : global::Java.Lang.Enum {


		// Metadata.xml XPath field reference: path="/api/package[@name='serial']/class[@name='ByteSize']/field[@name='EightBits']"
		[Register ("EightBits")]
		public static global::Serial.ByteSize EightBits {
			get {
				// The key is the field name, a dot, then the JNI type descriptor, and a mismatch
				// in either part fails the lookup. TransferLocalRef hands the local reference to
				// the wrapper, so the caller frees nothing. Each get calls into Java again, since
				// nothing is cached here.
				return global::Java.Lang.Object.GetObject<global::Serial.ByteSize> (_members.StaticFields.GetObjectValue ("EightBits.Lserial/ByteSize;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		// Metadata.xml XPath field reference: path="/api/package[@name='serial']/class[@name='ByteSize']/field[@name='FiveBits']"
		[Register ("FiveBits")]
		public static global::Serial.ByteSize FiveBits {
			get {
				// Same lookup as EightBits, with only the field name changed.
				return global::Java.Lang.Object.GetObject<global::Serial.ByteSize> (_members.StaticFields.GetObjectValue ("FiveBits.Lserial/ByteSize;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		// Metadata.xml XPath field reference: path="/api/package[@name='serial']/class[@name='ByteSize']/field[@name='SevenBits']"
		[Register ("SevenBits")]
		public static global::Serial.ByteSize SevenBits {
			get {
				return global::Java.Lang.Object.GetObject<global::Serial.ByteSize> (_members.StaticFields.GetObjectValue ("SevenBits.Lserial/ByteSize;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		// Metadata.xml XPath field reference: path="/api/package[@name='serial']/class[@name='ByteSize']/field[@name='SixBits']"
		[Register ("SixBits")]
		public static global::Serial.ByteSize SixBits {
			get {
				return global::Java.Lang.Object.GetObject<global::Serial.ByteSize> (_members.StaticFields.GetObjectValue ("SixBits.Lserial/ByteSize;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		// Metadata.xml XPath field reference: path="/api/package[@name='serial']/class[@name='ByteSize']/field[@name='bitLength']"
		[Register ("bitLength")]
		public int BitLength {
			get {
				// Read live from the Java object on each access; "I" is the JNI descriptor for
				// int, so the Java field must be an int.
				return _members.InstanceFields.GetInt32Value ("bitLength.I", this);
			}
			set {
				// Writes straight into the Java object, so every holder of this enum constant sees
				// the new value.
				_members.InstanceFields.SetValue ("bitLength.I", this, value);
			}
		}

		/// <summary>
		/// JNI class handle taken from _members, the same handle ThresholdClass returns below.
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

		/// <summary>
		/// Paired with ThresholdClass, this names the managed type that matches the Java class
		/// handle.
		/// </summary>
		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Used when wrapping an existing Java reference; transfer says whether the wrapper takes
		/// over that reference.
		/// </summary>
		internal ByteSize (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		// Metadata.xml XPath method reference: path="/api/package[@name='serial']/class[@name='ByteSize']/method[@name='valueOf' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
		[Register ("valueOf", "(Ljava/lang/String;)Lserial/ByteSize;", "")]
		public static unsafe global::Serial.ByteSize ValueOf (string name)
		{
			// Turns the managed name into a Java string local reference, which the finally block
			// must release.
			var native_name = global::Android.Runtime.JNIEnv.NewString (name);
			try  {
				// A one-slot stack buffer matches the single String parameter in the signature.
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_name);
				var __rm = _members.StaticMethods.InvokeObjectMethod ("valueOf.(Ljava/lang/String;)Lserial/ByteSize;", __args);
				return global::Java.Lang.Object.GetObject<global::Serial.ByteSize> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				// Runs even when the Java call throws, so the string's local reference is not
				// leaked.
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_name);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='serial']/class[@name='ByteSize']/method[@name='values' and count(parameter)=0]"
		[Register ("values", "()[Lserial/ByteSize;", "")]
		public static unsafe global::Serial.ByteSize[] Values ()
		{
			// Invokes Java values() with no arguments, then GetArray turns the returned Java array
			// into a managed ByteSize[] whose element type comes from typeof; TransferLocalRef
			// lets it release the array reference.
			return (global::Serial.ByteSize[]) global::Android.Runtime.JNIEnv.GetArray (_members.StaticMethods.InvokeObjectMethod ("values.()[Lserial/ByteSize;", null).Handle, JniHandleOwnership.TransferLocalRef, typeof (global::Serial.ByteSize));
		}

		/// <summary>
		/// Built once when the type initializes; the JNI class name and managed type given here are
		/// what every lookup above resolves against.
		/// </summary>
		static readonly global::Java.Interop.JniPeerMembers _members = new global::Android.Runtime.XAPeerMembers ("serial/ByteSize", typeof (ByteSize));
	}
}
