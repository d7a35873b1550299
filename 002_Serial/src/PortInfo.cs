/*
 * Wraps a Java serial/PortInfo object whose three string fields, port, description and hardwareId,
 * are read and written directly as JNI instance fields. No Java getter or setter is called. Each
 * access crosses JNI, so each read builds a new managed string from the current field value.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Serial {
	[global::Android.Runtime.Register ("serial/PortInfo", DoNotGenerateAcw=true)]
	public sealed class PortInfo : global::Java.Lang.Object {

		[global::Android.Runtime.Register ("description")]
		public string Description {
			get {
				// Reads the field named with its JNI signature on this object; GetString makes a
				// managed string and, under TransferLocalRef, releases the local reference it was
				// given.
				return JNIEnv.GetString (_members.InstanceFields.GetObjectValue ("description.Ljava/lang/String;", this).Handle, JniHandleOwnership.TransferLocalRef);
			}
			set {
				// A local Java string is created and stored into the field. Only the local
				// reference is deleted afterwards, because the Java field holds the string object
				// on its own.
				IntPtr native_value = global::Android.Runtime.JNIEnv.NewString (value);
				try {
					_members.InstanceFields.SetValue ("description.Ljava/lang/String;", this, new JniObjectReference (native_value));
				} finally {
					global::Android.Runtime.JNIEnv.DeleteLocalRef (native_value);
				}
			}
		}

		[global::Android.Runtime.Register ("hardwareId")]
		public string HardwareId {
			get {
				return JNIEnv.GetString (_members.InstanceFields.GetObjectValue ("hardwareId.Ljava/lang/String;", this).Handle, JniHandleOwnership.TransferLocalRef);
			}
			set {
				IntPtr native_value = global::Android.Runtime.JNIEnv.NewString (value);
				try {
					_members.InstanceFields.SetValue ("hardwareId.Ljava/lang/String;", this, new JniObjectReference (native_value));
				} finally {
					global::Android.Runtime.JNIEnv.DeleteLocalRef (native_value);
				}
			}
		}

		[global::Android.Runtime.Register ("port")]
		public string Port {
			get {
				return JNIEnv.GetString (_members.InstanceFields.GetObjectValue ("port.Ljava/lang/String;", this).Handle, JniHandleOwnership.TransferLocalRef);
			}
			set {
				IntPtr native_value = global::Android.Runtime.JNIEnv.NewString (value);
				try {
					_members.InstanceFields.SetValue ("port.Ljava/lang/String;", this, new JniObjectReference (native_value));
				} finally {
					global::Android.Runtime.JNIEnv.DeleteLocalRef (native_value);
				}
			}
		}

		/// <summary>
		/// Ties the field keys used above to the Java class serial/PortInfo.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("serial/PortInfo", typeof (PortInfo));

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
		/// Wraps an existing Java PortInfo reference; transfer decides ownership of javaReference.
		/// </summary>
		internal PortInfo (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}
	}
}
