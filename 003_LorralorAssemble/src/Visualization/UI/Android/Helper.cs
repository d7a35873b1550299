/*
 * Static helpers for the Android visualization: measuring text with an Android Paint, splitting a
 * firmware string into a name and a Version, mapping line joins, visibility and boldness to
 * SVG/CSS keywords, telling PNG from JPEG in Base64, rewriting an SVG's size attributes, viewBox
 * and namespace, escaping text for XML, and classifying content types. The class holds no state,
 * so the methods do not depend on each other; PostToUiThread alone reaches outside state, the
 * activity obtained through Connection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Lorralor.Assemble.Model.Serializer;
using System.IO;
using System.Xml;
using Lorralor.Assemble.View.Controls;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    public static class Helper
    {
        /// <summary>
        /// Runs Console.WriteLine on the UI thread of the activity held by the Connection instance;
        /// the message is only written to the console.
        /// </summary>
        internal static void PostToUiThread(string message)
        {
            Connection.GetInstance().Activity.RunOnUiThread(() =>
            {
                Console.WriteLine(message);
            });
        }

        /// <summary>
        /// Returns the pixel size of the tight glyph bounds from Paint.GetTextBounds, with fontsize
        /// as the Paint text size and isBold choosing the default bold typeface. Because the bounds
        /// enclose only the drawn glyphs, the result is not the advance width or the line height.
        /// </summary>
        public static System.Drawing.Size MeasureString(string s, int fontsize, string fontfamily, bool isBold)
        {
            var textPaint = new global::Android.Graphics.Paint();
            var bounds = new global::Android.Graphics.Rect();
            if (isBold)
                textPaint.SetTypeface(global::Android.Graphics.Typeface.DefaultBold);
            else
                textPaint.SetTypeface(global::Android.Graphics.Typeface.Default);
            textPaint.TextSize = fontsize;
            textPaint.GetTextBounds(s, 0, s.Length, bounds);
            int width = bounds.Width();
            int height = bounds.Height();

            return new Size(width, height);
        }

        public static bool GetNameAndVersion(string lastConnectedMFVersion, out string firmwareName, out Version currentVersion)
        {
            if (string.IsNullOrEmpty(lastConnectedMFVersion))
            {
                firmwareName = null;
                currentVersion = null;
                return false;
            }
            string[] details = lastConnectedMFVersion.Split(' ');
            if (details.Length < 2)
            {
                firmwareName = null;
                currentVersion = null;
                return false;
            }
            firmwareName = details[0];
            int i = 1;
            // Skips tokens shorter than 7 characters but never moves past the last token, so a
            // short final token is still used.
            while (details[i].Length < 7 && details.Length > i + 1)
            {
                i++;
            }
            StringBuilder versionNo = new StringBuilder(details[i]);
            while (versionNo.Length > 7 && versionNo[versionNo.Length - 1] != '.' && (versionNo[versionNo.Length - 1] < '0' || versionNo[versionNo.Length - 1] > '9'))
            {
                versionNo.Remove(versionNo.Length - 1, 1);
            }
            // Version's constructor throws on text it cannot parse, such as "1" or "1.x"; nothing
            // here catches that, so false is returned only for the cases above.
            currentVersion = new Version(versionNo.ToString());
            return true;
        }

        /// <summary>
        /// Maps the pen line join to the matching SVG stroke-linejoin keyword; any other value
        /// gives an empty string.
        /// </summary>
        public static string GetStrokeLineJoinString(Lorralor.Assemble.Visualization.UI.GtkSharp.Link.LinkHelper.PenLineJoin item)
        {
            switch (item)
            {
                case Lorralor.Assemble.Visualization.UI.GtkSharp.Link.LinkHelper.PenLineJoin.Round:
                    return "round";
                case Lorralor.Assemble.Visualization.UI.GtkSharp.Link.LinkHelper.PenLineJoin.Bevel:
                    return "bevel";
                case Lorralor.Assemble.Visualization.UI.GtkSharp.Link.LinkHelper.PenLineJoin.Miter:
                    return "miter";
                default:
                    return string.Empty;
            }
        }


        /// <summary>
        /// Returns the CSS visibility keyword for the flag.
        /// </summary>
        public static string GetVisibiltyString(bool isVisible)
        {
            if (isVisible)
                return "visible";
            else
                return "hidden";
        }

        /// <summary>
        /// Returns the CSS font-weight keyword for the flag.
        /// </summary>
        public static string GetBoldString(bool isBold)
        {
            if (isBold)
                return "bold";
            else
                return "normal";
        }

        /// <summary>
        /// Tells PNG from JPEG by the first five Base64 characters compared in upper case: a PNG
        /// file's signature encodes to "iVBOR" and a JPEG's start marker to "/9j/4". Anything else
        /// gives an empty string, and input shorter than five characters makes Substring throw.
        /// </summary>
        public static string GetImageType(string base64imagestring)
        {
            switch (base64imagestring.Substring(0, 5).ToUpper())
            {
                case "IVBOR":
                    return "png";
                case "/9J/4":
                    return "jpg";
                default:
                    return string.Empty; // else its svg
            }
        }

        /// <summary>
        /// Decodes a Base64 SVG document, rewrites its width, height and viewBox, puts it in the
        /// SVG namespace, and returns the XML text. The viewBox becomes "0 0" plus the drawing's
        /// own size, taken from its width/height attributes or else from the viewBox, while the
        /// attributes get the caller's size in px when setNewSize is true and 100% otherwise. E.g.
        /// width="24px" height="32px" with setNewSize, width 48 and height 64 gives width 48px,
        /// height 64px and viewBox "0 0 24 32", drawing the content at twice its size.
        /// </summary>
        public static string GetSvgString(string svgSourceString, double width, double height, bool setNewSize = false)
        {
            using (MemoryTributary mem = new MemoryTributary(System.Convert.FromBase64String(svgSourceString)))
            {
                // With DtdProcessing.Ignore a DOCTYPE in the source is skipped instead of
                // processed, so it does not stop the load.
                using (XmlReader xr = XmlReader.Create(mem, new XmlReaderSettings()
                {
                    DtdProcessing = DtdProcessing.Ignore
                }))
                {
                    xr.MoveToContent();
                    XElement svg = XElement.Load(xr);
                    String attribiteSide = String.Empty;
                    String attributeVersion = String.Empty;
                    
                    var vieBox = svg.Attributes().FirstOrDefault(y => y.Name.LocalName == "viewBox");
                    if (vieBox != null)
                    {
                        // Takes the last two space-separated viewBox values: for "0 0 24 32",
                        // attribiteSide gets "24" (the width) and attributeVersion gets "32" (the
                        // height).
                        var indexOfLastSpace = vieBox.Value.LastIndexOf(" ");
                        var indexOfSecondLastSpace = vieBox.Value.LastIndexOf(" ", (indexOfLastSpace - 1));
                        attributeVersion = vieBox.Value.Substring(indexOfLastSpace + 1);
                        attribiteSide = vieBox.Value.Substring(indexOfSecondLastSpace + 1, (indexOfLastSpace - (indexOfSecondLastSpace + 1)));
                    }
                    
                    XAttribute svgHeightProp = svg.Attributes().FirstOrDefault(y => y.Name.LocalName == "height");
                    if (svgHeightProp != null)
                    {
                        try
                        {
                            // Strips "px" and parses with the invariant culture; a value such as
                            // "50%" or "3em" makes Parse throw, and then both the attribute and
                            // the caller's height stay unchanged.
                            var svgHeight = double.Parse(svgHeightProp.Value.Replace("px", String.Empty), System.Globalization.CultureInfo.InvariantCulture);
                            if (setNewSize)
                                svg.Attribute("height").Value = height.ToString() + "px";
                            else
                                svg.Attribute("height").Value = "100%";
                            // height now holds the drawing's own height, truncated, for the
                            // viewBox below; the attribute written above already used the caller's
                            // value.
                            height = (int)svgHeight;
                        }
                        catch (Exception)
                        {
                            // Else do not set height something went wrong
                        }
                    }
                    else
                    {
                        // With no height attribute, the caller's height (or 100%) is written
                        // first, and only then is height replaced by the viewBox height, if there
                        // was one.
                        if (setNewSize)
                            svg.Add(new XAttribute("height", height.ToString() + "px"));
                        else
                            svg.Add(new XAttribute("height", "100%"));
                        if (!String.IsNullOrEmpty(attributeVersion))
                            height = (int)double.Parse(attributeVersion.Replace("px", String.Empty), System.Globalization.CultureInfo.InvariantCulture);
                    }

                    // Same steps as for height, using the width attribute and attribiteSide.
                    XAttribute svgWidthProp = svg.Attributes().FirstOrDefault(y => y.Name.LocalName == "width");
                    if (svgWidthProp != null)
                    {
                        try
                        {
                            var svgWidth = double.Parse(svgWidthProp.Value.Replace("px", String.Empty), System.Globalization.CultureInfo.InvariantCulture);
                            if (setNewSize)
                                svg.Attribute("width").Value = width.ToString() + "px";
                            else
                                svg.Attribute("width").Value = "100%";
                            width = (int)svgWidth;
                        }
                        catch (Exception)
                        {
                            // Else do not set width something went wrong
                        }
                    }
                    else
                    {
                        if (setNewSize)
                            svg.Add(new XAttribute("width", width.ToString() + "px"));
                        else
                            svg.Add(new XAttribute("width", "100%"));
                        if (!String.IsNullOrEmpty(attribiteSide))
                            width = (int)double.Parse(attribiteSide.Replace("px", String.Empty), System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // Resets the viewBox origin to 0 0 and sets its size to the width and height
                    // found above, so the content is scaled to fill the new width and height
                    // attributes.
                    if (vieBox != null)
                        svg.Attribute("viewBox").Value = "0 0 " + width.ToString() + " " + height.ToString();
                    else
                        svg.Add(new XAttribute("viewBox", "0 0 " + width.ToString() + " " + height.ToString()));

                    // A default namespace declaration appears as an attribute with local name
                    // xmlns; if present, its value is set to the SVG namespace.
                    if (svg.Attributes().FirstOrDefault(y => y.Name.LocalName == "xmlns") != null)
                    {
                        svg.Attribute("xmlns").Value = "http://www.w3.org/2000/svg";
                    }
                    else
                    {
                        // Without a declaration, every element in no namespace is moved into the
                        // SVG namespace before the xmlns attribute is added, so the element names
                        // agree with the declared default namespace when serialized.
                        XNamespace svgNamespace = "http://www.w3.org/2000/svg";
                        foreach (var element in svg.DescendantsAndSelf().Where(e => e.Name.Namespace == XNamespace.None))
                            element.Name = svgNamespace + element.Name.LocalName;
                        svg.Add(new XAttribute("xmlns", "http://www.w3.org/2000/svg"));
                    }
                    // Returns the XML text of the root element, not Base64.
                    return svg.ToString();
                }
            }
        }

        /// <summary>
        /// Escapes text for XML: &lt;, &gt; and &amp; always become entities; quotes, apostrophes,
        /// newline, carriage return and tab become entities or character references only when
        /// isAttribute is true, otherwise quotes stay literal and the three whitespace characters
        /// become backslash sequences. E.g. a&lt;b followed by a newline gives a&amp;lt;b\n as text
        /// and a&amp;lt;b&amp;#xA; as an attribute.
        /// </summary>
        public static string XmlString(string text, bool isAttribute = false)
        {
            StringBuilder sb = new StringBuilder(text.Length + (int)(text.Length * 0.1));
            foreach (var ch in text)
                switch (ch)
                {
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '&': sb.Append("&amp;"); break;
                    case '\"': if (isAttribute) sb.Append("&quot;"); else sb.Append(ch); break;
                    case '\'': if (isAttribute) sb.Append("&apos;"); else sb.Append(ch); break;
                    case '\n': if (isAttribute) sb.Append("&#xA;"); else sb.Append("\\n"); break;
                    case '\r': if (isAttribute) sb.Append("&#xD;"); else sb.Append("\\r"); break;
                    case '\t': if (isAttribute) sb.Append("&#x9;"); else sb.Append("\\t"); break;

                    default:
                        // Any other control character below space is not allowed in XML 1.0, so it
                        // throws InvalidOperationException with its numeric code.
                        if (ch < ' ')
                            throw new System.InvalidOperationException("Invalid XML char:#" + Convert.ToInt16(ch).ToString() + " in: ");
                        sb.Append(ch);
                        break;
                }
            return sb.ToString();
        }


        /// <summary>
        /// True for the content types listed below and false for every value not listed.
        /// </summary>
        public static bool RotateWithCairo(Lorralor.Assemble.View.Visualization.Grafics.GraficsContentTypes type)
        {
            switch (type)
            {
                case View.Visualization.Grafics.GraficsContentTypes.AbsoluteActualGraphic:
                case View.Visualization.Grafics.GraficsContentTypes.AbsoluteFluctuatingGraphic:
                case View.Visualization.Grafics.GraficsContentTypes.AbsoluteMinGraphic:
                case View.Visualization.Grafics.GraficsContentTypes.Button:
                case View.Visualization.Grafics.GraficsContentTypes.ColorPaletteControl:
                case View.Visualization.Grafics.GraficsContentTypes.Ellipse:
                case View.Visualization.Grafics.GraficsContentTypes.EnumGraphic:
                case View.Visualization.Grafics.GraficsContentTypes.IndicatorWithNeedle:
                case View.Visualization.Grafics.GraficsContentTypes.NDState:
                case View.Visualization.Grafics.GraficsContentTypes.PercentChartWithBackground:
                case View.Visualization.Grafics.GraficsContentTypes.PercentWithBackground:
                case View.Visualization.Grafics.GraficsContentTypes.Polygon:
                case View.Visualization.Grafics.GraficsContentTypes.Rectangle:
                case View.Visualization.Grafics.GraficsContentTypes.RelativePercentChart:
                case View.Visualization.Grafics.GraficsContentTypes.SimpleImageGraphic:
                case View.Visualization.Grafics.GraficsContentTypes.WatchStopControl:
                case View.Visualization.Grafics.GraficsContentTypes.BatteryChild:
                case View.Visualization.Grafics.GraficsContentTypes.MultipleNumericValue:
                case View.Visualization.Grafics.GraficsContentTypes.ProportionalBarWithText:
                case View.Visualization.Grafics.GraficsContentTypes.TextDisplayWithBackground:
                case View.Visualization.Grafics.GraficsContentTypes.WaterTank:
                case View.Visualization.Grafics.GraficsContentTypes.RoundWithImageAndText:
                case View.Visualization.Grafics.GraficsContentTypes.SimpleImageWithRightLeftClick:
                case View.Visualization.Grafics.GraficsContentTypes.IFrame:
                case View.Visualization.Grafics.GraficsContentTypes.OptionRichListBox:
                case View.Visualization.Grafics.GraficsContentTypes.Dragable:
                case View.Visualization.Grafics.GraficsContentTypes.EmojiSmileRating:
                case View.Visualization.Grafics.GraficsContentTypes.VerticalMeter:
                case View.Visualization.Grafics.GraficsContentTypes.CompositeGauge:
                    return true;
                default:
                    return false;
            }
        }
    }
}
