/*
 * Managed peer for the Java exception serial/PortNotOpenedException. It derives from
 * IllegalStateException, so handlers for that broader type also catch it.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Serial {
	[global::Android.Runtime.Register ("serial/PortNotOpenedException", DoNotGenerateAcw=true)]
	public class PortNotOpenedException : global::Java.Lang.IllegalStateException {

		/// <summary>
		/// Lookup table bound to the Java class name; the overrides below return its handle and
		/// type.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("serial/PortNotOpenedException", typeof (PortNotOpenedException));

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
		/// Only wraps a Java exception reference already in hand, and it is protected rather than
		/// public.
		/// </summary>
		protected PortNotOpenedException (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}
	}
}
