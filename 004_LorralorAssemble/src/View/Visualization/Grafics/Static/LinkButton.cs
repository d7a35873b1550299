/*
 * Holds the settings of a clickable link control: text, font, size, boldness, alignment, spacing,
 * corner radius, four brushes and a Hyperlink target, with each setter raising a change
 * notification. Three events keep their handler lists with lock-free add and remove, and their
 * private raise methods pass either a message string or the control as sender. IsHyperlink and
 * IsSystemID classify the Hyperlink text. DeserializeObjects restores state from a versioned list
 * of byte arrays, and SetSerializeCompatiblity records a format number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

namespace Lorralor.Assemble.View.Visualization.Grafics.Static
{
	public class LinkButton : VisualizationControl, ICustomObjects, IDisposable
	{
		/// <summary>
		/// Defaults go through the properties, so each one raises a change notification, and Text
		/// comes from a resource lookup under TextKeyName. The brushes use the byte triples (0,0,0)
		/// for text, (221,221,221) for background and border, and (244,244,244) for hover.
		/// </summary>
		public LinkButton() : base(ce.zs(1204973323))
		{
			Text = DynamicControl.GetResourceString(TextKeyName);
			TextFamily = ce.zs(1204969557);
			TextSize = 18d;
			TextDistance = 5d;
			TextColor = new SVGSolidColorBrush((byte)0, (byte)0, (byte)0);
			BackgroundColor = new SVGSolidColorBrush((byte)221, (byte)221, (byte)221);
			BorderColor = new SVGSolidColorBrush((byte)221, (byte)221, (byte)221);
			HoverColor = new SVGSolidColorBrush((byte)244, (byte)244, (byte)244);
			TextHAlign = LinkHelper.HorizontalAlignment.Center;
			TextVAlign = LinkHelper.VerticalAlignment.Center;
			CornerRadius = 3d;
		}

		private EventHandler blockChangeClick;
		public event EventHandler BlockChangeClick
		{
			// Lock-free subscribe: read the current list, build a combined list, and store it only
			// if the field still holds what was read. If another thread changed the field
			// meanwhile, CompareExchange returns a different delegate and the loop retries, so no
			// concurrent subscription is lost.
			add
			{
				bool flag;
				EventHandler value2;
				do
				{
					EventHandler eventHandler = blockChangeClick;
					value2 = (EventHandler)Delegate.Combine(eventHandler, value);
					EventHandler eventHandler2 = System.Threading.Interlocked.CompareExchange(ref blockChangeClick, value2, eventHandler);
					flag = (eventHandler2 == eventHandler);
				}
				while (!flag);
			}
			// Same retry loop using Delegate.Remove. Removing a handler that was never added
			// leaves the list unchanged, and removing the last handler sets the field back to
			// null.
			remove
			{
				bool flag;
				EventHandler value2;
				do
				{
					EventHandler eventHandler = blockChangeClick;
					value2 = (EventHandler)Delegate.Remove(eventHandler, value);
					EventHandler eventHandler2 = System.Threading.Interlocked.CompareExchange(ref blockChangeClick, value2, eventHandler);
					flag = (eventHandler2 == eventHandler);
				}
				while (!flag);
			}
		}

		/// <summary>
		/// Passes the message string as sender instead of this control, so handlers must cast
		/// sender to string to read it.
		/// </summary>
		private void BlockChangeClickInvoke(string message)
		{
			if (blockChangeClick != null)
			{
				blockChangeClick(message, new System.EventArgs());
			}
		}

		private EventHandler hyperlinkClick;
		public event EventHandler HyperlinkClick
		{
			// Same compare-exchange loop as BlockChangeClick, on the hyperlinkClick field.
			add
			{
				bool flag;
				EventHandler value2;
				do
				{
					EventHandler eventHandler = hyperlinkClick;
					value2 = (EventHandler)Delegate.Combine(eventHandler, value);
					EventHandler eventHandler2 = System.Threading.Interlocked.CompareExchange(ref hyperlinkClick, value2, eventHandler);
					flag = (eventHandler2 == eventHandler);
				}
				while (!flag);
			}
			remove
			{
				bool flag;
				EventHandler value2;
				do
				{
					EventHandler eventHandler = hyperlinkClick;
					value2 = (EventHandler)Delegate.Remove(eventHandler, value);
					EventHandler eventHandler2 = System.Threading.Interlocked.CompareExchange(ref hyperlinkClick, value2, eventHandler);
					flag = (eventHandler2 == eventHandler);
				}
				while (!flag);
			}
		}

		private void HyperlinkClickInvoke(string message)
		{
			if (hyperlinkClick != null)
			{
				hyperlinkClick(message, new System.EventArgs());
			}
		}

		private EventHandler systemSettingsClick;
		public event EventHandler SystemSettingsClick
		{
			add
			{
				bool flag;
				EventHandler value2;
				do
				{
					EventHandler eventHandler = systemSettingsClick;
					value2 = (EventHandler)Delegate.Combine(eventHandler, value);
					EventHandler eventHandler2 = System.Threading.Interlocked.CompareExchange(ref systemSettingsClick, value2, eventHandler);
					flag = (eventHandler2 == eventHandler);
				}
				while (!flag);
			}
			remove
			{
				bool flag;
				EventHandler value2;
				do
				{
					EventHandler eventHandler = systemSettingsClick;
					value2 = (EventHandler)Delegate.Remove(eventHandler, value);
					EventHandler eventHandler2 = System.Threading.Interlocked.CompareExchange(ref systemSettingsClick, value2, eventHandler);
					flag = (eventHandler2 == eventHandler);
				}
				while (!flag);
			}
		}

		/// <summary>
		/// Unlike the other two raise methods, this one takes no message and passes the control
		/// itself as sender.
		/// </summary>
		private void SystemSettingsClickInvoke()
		{
			if (systemSettingsClick != null)
			{
				systemSettingsClick(this, new System.EventArgs());
			}
		}

		/// <summary>
		/// True only for a non-empty Hyperlink that starts with one of two fixed prefixes.
		/// </summary>
		public bool IsHyperlink()
		{
			return !string.IsNullOrEmpty(Hyperlink) && (Hyperlink.StartsWith(ce.zs(1204972799)) || Hyperlink.StartsWith(ce.zs(1204972777)));
		}

        /// <summary>
        /// Without the marker text, the whole Hyperlink must parse as one GUID. With the marker, a
        /// split on ';' into exactly two parts needs both parts to parse. For example, two GUIDs
        /// joined by ';' give true, while three joined parts fall back to parsing the whole string,
        /// which fails on the semicolons.
        /// </summary>
        public bool IsSystemID()
		{
			Guid guid;
			bool flag = false;
			if (!string.IsNullOrEmpty(Hyperlink))
			{
                if (Hyperlink.Contains(ce.zs(1204942771)))
				{
                    string[] array = Hyperlink.Split(new char[]
					{
                        ';',
					});
					if (array.Length == 2)
					{
						// Only parse success matters; the parsed value is discarded.
						flag = (Guid.TryParse(array[0], out guid) && Guid.TryParse(array[1], out guid));
					}
					else
					{
						flag = Guid.TryParse(Hyperlink, out guid);
					}
				}
				else
				{
					flag = Guid.TryParse(Hyperlink, out guid);
				}
			}
			return flag;
		}

		private string textfamily = ce.zs(1204969557);

		private string text;

		/// <summary>
		/// Starts empty, so IsHyperlink and IsSystemID both return false until a target is set.
		/// </summary>
		private string hyperlink = string.Empty;

		private bool systemSettings;

		private double textSize = 18d;

		private double cornerRadius = 3d;

		private double textDistance = 5d;

		private string blockID = string.Empty;

		/// <summary>
		/// Format number chosen by SetSerializeCompatiblity; 9 matches the newest case and the
		/// default case.
		/// </summary>
		private int writtenVersion = 9;

		/// <summary>
		/// arrowHeight and _arrowCenter are assigned only in DeserializeObjects and have no
		/// accessor.
		/// </summary>
		private double arrowHeight;

		private double _arrowCenter;

        /// <summary>
        /// Replaces the id without a change notification; since BlockID has no setter, this method
        /// and DeserializeObjects are the only ways to change it.
        /// </summary>
        public void RenewLinkID(string id)
		{
			blockID = id;
		}

		public string BlockID
		{
			get
			{
				return blockID;
			}
		}

		public string TextFamily
		{
			get
			{
				return textfamily;
			}
			// Like every setter here, it notifies without comparing to the old value, so assigning
			// the same value still raises a notification.
			set
			{
				textfamily = value;
                OnPropertyChanged(ce.zs(1204969515));
			}
		}

		public string Text
		{
			get
			{
				return text;
			}
			set
			{
				text = value;
                OnPropertyChanged(ce.zs(1204917034));
			}
		}

		public string Hyperlink
		{
			get
			{
				return hyperlink;
			}
			set
			{
				hyperlink = value;
                OnPropertyChanged(ce.zs(1204972698));
			}
		}

		public bool SystemSettings
		{
			get
			{
				return systemSettings;
			}
			set
			{
				systemSettings = value;
                OnPropertyChanged(ce.zs(1204972682));
			}
		}

		public double CornerRadius
		{
			get
			{
				return cornerRadius;
			}
			set
			{
				cornerRadius = value;
                OnPropertyChanged(ce.zs(1204969608));
			}
		}

		public double TextDistance
		{
			get
			{
				return textDistance;
			}
			set
			{
				textDistance = value;
                OnPropertyChanged(ce.zs(1204969946));
			}
		}

		public double TextSize
		{
			get
			{
				return textSize;
			}
			set
			{
				textSize = value;
                OnPropertyChanged(ce.zs(1204971344));
			}
		}

		/// <summary>
		/// DeserializeObjects writes isbold directly, so loading data raises no IsBold
		/// notification.
		/// </summary>
		private bool isbold = false;

		public bool IsBold
		{
			get
			{
				return isbold;
			}
			set
			{
				isbold = value;
                OnPropertyChanged(ce.zs(1204971329));
			}
		}

		private LinkHelper.HorizontalAlignment textHAlign;
		public LinkHelper.HorizontalAlignment TextHAlign
		{
			get
			{
				return textHAlign;
			}
			set
			{
				textHAlign = value;
                OnPropertyChanged(ce.zs(1204969981));
			}
		}

		private LinkHelper.VerticalAlignment textVAlign;
		public LinkHelper.VerticalAlignment TextVAlign
		{
			get
			{
				return textVAlign;
			}
			set
			{
				textVAlign = value;
                OnPropertyChanged(ce.zs(1204969964));
			}
		}

		private SVGBrushes textColor;

		public SVGBrushes TextColor
		{
			get
			{
				return textColor;
			}
			set
			{
				textColor = value;
                OnPropertyChanged(ce.zs(1204971388));
			}
		}

		private SVGBrushes backgroundColor;

		public SVGBrushes BackgroundColor
		{
			get
			{
				return backgroundColor;
			}
			set
			{
				backgroundColor = value;
                OnPropertyChanged(ce.zs(1204969661));
			}
		}

		private SVGBrushes borderColor;

		public SVGBrushes BorderColor
		{
			get
			{
				return borderColor;
			}
			set
			{
				borderColor = value;
                OnPropertyChanged(ce.zs(1204969639));
			}
		}

		private SVGBrushes hoverColor;

		public SVGBrushes HoverColor
		{
			get
			{
				return hoverColor;
			}
			set
			{
				hoverColor = value;
                OnPropertyChanged(ce.zs(1204969875));
			}
		}

		#region ICustomObjects implementations

        /// <summary>
        /// V312 and V32x give 6, V33x gives 7, V400 through V502 give 8, and V510 or any unlisted
        /// version gives 9.
        /// </summary>
        public void SetSerializeCompatiblity(Model.Connect.SerializeVersion version)
        {
            switch (version)
            {
                case Model.Connect.SerializeVersion.V312:
                case Model.Connect.SerializeVersion.V32x: writtenVersion = 6; break;
                case Model.Connect.SerializeVersion.V33x: writtenVersion = 7; break;
                case Model.Connect.SerializeVersion.V400:
                case Model.Connect.SerializeVersion.V410:
                case Model.Connect.SerializeVersion.V420:
                case Model.Connect.SerializeVersion.V500:
                case Model.Connect.SerializeVersion.V501:
                case Model.Connect.SerializeVersion.V502:
                    writtenVersion = 8; break;
                case Model.Connect.SerializeVersion.V510:
                    writtenVersion = 9; break;
                default:
                    writtenVersion = 9; break;
            }
        }

		/// <summary>
		/// Returns a new empty list on every call.
		/// </summary>
		public List<byte[]> SerializedObjects()
		{
			List<byte[]> bytesList = new List<byte[]>();
			return bytesList;
		}

		/// <summary>
		/// Reads fixed positions: entry 0 is the version and entries 1 to 8 always follow; entry 9
		/// needs a version above 5 and entry 10 a version above 6. Read entries are cut from the
		/// front of the caller's list, so later reads restart at index 0. For version 9, that means
		/// removing 11, then 2, then 1 entry before the brushes. Fewer than 9 entries makes the
		/// indexing throw.
		/// </summary>
		public void DeserializeObjects(bool isVersion3, List<byte[]> bytes)
		{
			// isVersion3 is passed by ref, so DeserializeVersion can change the flag that every
			// later Deserialize call uses.
			int version = DeserializeVersion(ref isVersion3, bytes[0]);
            Text = (string)ViewModel.Serializer.SerializeSilverlight.Deserialize(isVersion3, typeof(string), bytes[1]);
            isbold = (bool)ViewModel.Serializer.SerializeSilverlight.Deserialize(isVersion3, typeof(bool), bytes[2]);
            TextSize = (double)ViewModel.Serializer.SerializeSilverlight.Deserialize(isVersion3, typeof(double), bytes[3]);
            TextHAlign = (LinkHelper.HorizontalAlignment)(int)ViewModel.Serializer.SerializeSilverlight.Deserialize(isVersion3, typeof(int), bytes[4]);
			blockID = (string)ViewModel.Serializer.SerializeSilverlight.Deserialize(isVersion3, typeof(string), bytes[5]);
			double arrowHeightMax = (double)ViewModel.Serializer.SerializeSilverlight.Deserialize(isVersion3, typeof(double), bytes[6]);
			arrowHeight = arrowHeightMax;
			double arrowDistance = (double)ViewModel.Serializer.SerializeSilverlight.Deserialize(isVersion3, typeof(double), bytes[7]);
			_arrowCenter = arrowDistance;
			CornerRadius = (double)ViewModel.Serializer.SerializeSilverlight.Deserialize(isVersion3, typeof(double), bytes[8]);
			if (version > 5)
			{
                Hyperlink = (string)ViewModel.Serializer.SerializeSilverlight.Deserialize(isVersion3, typeof(string), bytes[9]);
				if (version > 6)
				{
                    // Written to the field, so there is no notification; at version 6 this entry
                    // is absent and systemSettings keeps its earlier value.
                    systemSettings = (bool)ViewModel.Serializer.SerializeSilverlight.Deserialize(isVersion3, typeof(bool), bytes[10]);
					// The removal count equals the entries consumed: 11 here, 10 without
					// systemSettings, and 9 for version 5 or lower.
					bytes.RemoveRange(0, 11);
				}
				else
				{
					bytes.RemoveRange(0, 10);
				}
			}
			else
			{
				bytes.RemoveRange(0, 9);
			}

			if (version > 7)
			{
                TextDistance = (double)ViewModel.Serializer.SerializeSilverlight.Deserialize(isVersion3, typeof(double), bytes[0]);
                TextVAlign = (LinkHelper.VerticalAlignment)(int)ViewModel.Serializer.SerializeSilverlight.Deserialize(isVersion3, typeof(int), bytes[1]);
				bytes.RemoveRange(0, 2);
			}
			else
			{
				// Older data gets a distance of 0 rather than the constructor's 5, plus centered
				// vertical text.
				TextDistance = 0d;
				TextVAlign = LinkHelper.VerticalAlignment.Center;
			}
            if (version > 8)
            {
                TextFamily = (string)ViewModel.Serializer.SerializeSilverlight.Deserialize(isVersion3, typeof(string), bytes[0]);
                bytes.RemoveRange(0, 1);
            }
            else
            {
                TextFamily = ce.zs(1204969858);
            }
            // The shortened list is passed whole; the brushes must be read in this order (text,
            // background, border, hover) to match the stored order.
            TextColor = ViewModel.Serializer.SerializeSilverlight.DeserializeBrush(bytes);
            BackgroundColor = ViewModel.Serializer.SerializeSilverlight.DeserializeBrush(bytes);
            BorderColor = ViewModel.Serializer.SerializeSilverlight.DeserializeBrush(bytes);
            HoverColor = ViewModel.Serializer.SerializeSilverlight.DeserializeBrush(bytes);
		}

		#endregion

		public void Dispose()
		{
		}
	}
}
