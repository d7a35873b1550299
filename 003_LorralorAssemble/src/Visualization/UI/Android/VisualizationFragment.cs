/*
 * Builds one page of a visualization schema as a single SVG document and shows it in a WebView
 * that hosts page script. OnCreateView configures the WebView, connects the JS2CS bridge and calls
 * DrawBlock. DrawBlock picks the first visible block by index, tears down the previous view's
 * canvases, and assembles new SVG from cached or freshly loaded ImageCanvas objects. For each
 * canvas, AddControlInteractiveSVG injects inline script calls that make it respond to touch
 * according to its content type and port. Shared state lives in the Cache singleton (current view,
 * loaded items, display cache, progress dialog, mode flags), and both drawing entry points bracket
 * their work with MonitorEnter and MonitorExit on that cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Webkit;
using com.visualisierung.mobil;
using Lorralor.Assemble.Mobile.DataService;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.View.Visualization.Grafics;
using Lorralor.Assemble.View.Visualization.Grafics.Dynamic;
using Lorralor.Assemble.View.Visualization.Grafics.Static;
using Lorralor.Assemble.ViewModel.Visualization;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    /// <summary>
    /// Fragment that owns the visualization WebView. Because OnCreate retains the instance, its
    /// fields, including the WebView and the hover groups, outlive activity re-creation.
    /// OnCreateView and DrawBlock therefore clean up old state themselves instead of relying on a
    /// new instance.
    /// </summary>
    public class VisualizationFragment : Fragment
    {
        #region Globale Variablen

        /// <summary>
        /// The one WebView shown by this fragment. It is replaced on each OnCreateView, receives
        /// DrawBlock's page load, and is passed to the canvases' Load and Detach calls.
        /// </summary>
        private WebView _visualizationWeb;

        /// <summary>
        /// Canvases grouped by their hover item ID.
        /// </summary>
        internal Dictionary<Guid, List<ImageCanvas>> HoverGroups = new Dictionary<Guid, List<ImageCanvas>>();

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets the cache of the active session.
        /// </summary>
        public Cache Cache => (Cache) Activity.Application;

        #endregion

        #region Überschreibungen

        /// <summary>
        /// Public parameterless constructor, which Android requires for fragments. It does no work
        /// because setup happens in the lifecycle callbacks.
        /// </summary>
        public VisualizationFragment()
        {
        }

        /// <summary>
        /// Marks the fragment as retained, so the platform keeps this object across activity
        /// re-creation. That is why OnCreateView may find an old WebView still in
        /// _visualizationWeb. No options menu is offered.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            RetainInstance = true;
            SetHasOptionsMenu(false);
        }

        /// <summary>
        /// Runs after OnCreateView has returned the WebView, so _visualizationWeb is set here.
        /// GetLocationOnScreen writes the view's screen x and y into the cache's coordinate array.
        /// </summary>
        public override void OnViewCreated(global::Android.Views.View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            _visualizationWeb.GetLocationOnScreen(Cache.GetInstance().WebViewCoordinates);
        }

        /// <summary>
        /// Each time the fragment becomes visible, it shows the schema name as the activity title
        /// when a schema is loaded. It then rereads settings into the cache, using the activity as
        /// context.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            if (Cache.GetInstance().VisualizationSchema != null)
            {
                Activity.Title = Cache.GetInstance().VisualizationSchema.Name;
            }

            Cache.GetInstance().ReadSettings(Activity);
        }

        public override void OnStop()
        {
            base.OnStop();
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            base.OnCreateOptionsMenu(menu, inflater);
        }

        /// <summary>
        /// Creates and configures a fresh WebView, draws the first visible block into it and
        /// dismisses any progress dialog. The cache monitor is held only for setup and drawing; the
        /// dialog dismissal after the finally block runs without it. When no schema is loaded, the
        /// WebView is returned empty and DrawBlock is not called.
        /// </summary>
        public override global::Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Entered under this method's name. The finally block below exits it on every path,
            // including exceptions thrown while drawing.
            Cache.GetInstance().MonitorEnter(nameof(OnCreateView));
            try
            {
                // With a retained instance, the previous WebView may still be attached to the
                // container, so it is removed before a replacement is inflated.
                if (_visualizationWeb != null)
                {
                    container.RemoveView(_visualizationWeb);
                }

                // Set before drawing so that DrawBlock detaches every cached canvas from the
                // WebView once and then clears the flag. Later DrawBlock calls in the same view
                // skip that step.
                Cache.GetInstance().UpdateItems = true;

                // The layout's root is the WebView itself, hence the direct cast of the inflated
                // view.
                _visualizationWeb = (WebView) inflater.Inflate(Resource.Layout.visualization_layout, null, true);

                _visualizationWeb.Settings.SetRenderPriority(WebSettings.RenderPriority.High);
                // Default text encoding matches the UTF-8 encoding that DrawBlock passes along
                // with the page data.
                _visualizationWeb.Settings.DefaultTextEncodingName = "utf-8";

                // Both branches enable pinch zoom without on-screen zoom buttons and lay the page
                // out at overview width. Kiosk mode additionally clears the padding and sets an
                // explicit initial scale.
                if (Cache.GetInstance().KioskMode)
                {
                    _visualizationWeb.Settings.SetSupportZoom(true);
                    _visualizationWeb.Settings.BuiltInZoomControls = true;
                    _visualizationWeb.Settings.DisplayZoomControls = false;
                    _visualizationWeb.Settings.LoadWithOverviewMode = true;
                    _visualizationWeb.Settings.UseWideViewPort = true;
                    _visualizationWeb.SetPadding(0, 0, 0, 0);
                    _visualizationWeb.SetInitialScale(-1);
                }
                else
                {
                    _visualizationWeb.Settings.SetSupportZoom(true);
                    _visualizationWeb.Settings.BuiltInZoomControls = true;
                    _visualizationWeb.Settings.DisplayZoomControls = false;
                    _visualizationWeb.Settings.LoadWithOverviewMode = true;
                    _visualizationWeb.Settings.UseWideViewPort = true;
                }

                // Script must be enabled for the blink timer, the cs.js include and the injected
                // control scripts. Page script is also allowed to open windows on its own.
                _visualizationWeb.Settings.JavaScriptEnabled = true;
                _visualizationWeb.Settings.JavaScriptCanOpenWindowsAutomatically = true;
                _visualizationWeb.Settings.SetSupportMultipleWindows(true);

                // JS2CS receives both the WebView and this fragment, so page script can call back
                // into C# through the object exposed as window.Android.
                var jsToCsObject = new JS2CS(_visualizationWeb, this);
                _visualizationWeb.AddJavascriptInterface(jsToCsObject, "Android"); //Needed for JS functions
                _visualizationWeb.Settings.SetPluginState(WebSettings.PluginState.On);
                // Custom chrome and view clients handle page events; the view client is also given
                // the WebView and this fragment.
                _visualizationWeb.SetWebChromeClient(new LoadingWebChromeClient());
                _visualizationWeb.SetWebViewClient(new LoadingWebViewClient(_visualizationWeb, this));

                // Drawing happens only when a schema is cached. DrawBlock() can also handle a null
                // schema with a toast, but it is not reached from here in that case.
                if (Cache.GetInstance().VisualizationSchema != null)
                {
                    DrawBlock();

                    try
                    {
                        // Finds the schema's control system by comparing each system ID with the
                        // parsed ControlSystemId. FirstOrDefault yields null when none matches.
                        RssSystem controlSystem = Cache.GetInstance().Systems.FirstOrDefault(IsControlSystem);

                        if (controlSystem != null)
                        {
                            // The toast appears only when the control system exists, is offline
                            // and the connection type is TouchOverBeacon. Any exception from this
                            // lookup is discarded, so the view is still returned.
                            if (!controlSystem.IsOnline)
                            {
                                if (Cache.GetInstance().ConnectionType == (int)CONNECTIONTYPES.TouchOverBeacon)
                                {
                                    Activity.RunOnUiThread(ShowSystemOfflineToast);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                Cache.GetInstance().MonitorExit(nameof(OnCreateView));
            }

            // Runs outside the monitor. The dialog is dismissed and disposed, and the cache
            // reference is cleared, so later calls see null and do nothing.
            if (Cache.GetInstance().ProgressDialog != null)
            {
                Cache.GetInstance().ProgressDialog.Dismiss();
                Cache.GetInstance().ProgressDialog.Dispose();
                Cache.GetInstance().ProgressDialog = null;
            }

            return _visualizationWeb;
        }

        /// <summary>
        /// Public entry for closing the loading dialog from any thread. It does nothing when the
        /// fragment is not attached to an activity, since there is then no activity to post to.
        /// </summary>
        public void CloseLoadingScreen()
        {
            if(Activity != null)
            {
                Activity.RunOnUiThread(CloseLoadingScreenDelegate);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Draws the first block, in ascending Index order, that DrawBlock(block) reports as
        /// visible; a null schema or a schema without visualizations shows a toast instead.
        /// Example: blocks with Index null, 2 and 1 are tried as 0, 1, 2. If the first is hidden
        /// and the second visible, the third is never tried. If no block is visible, nothing is
        /// loaded and no message is shown.
        /// </summary>
        private void DrawBlock()
        {
            if (Cache.GetInstance().VisualizationSchema == null)
            {
                Activity.RunOnUiThread(ShowNoProjectMessage);
                return;
            }

            if (Cache.GetInstance().VisualizationSchema.Functionblock.Visualizations.Count == 0)
            {
                Activity.RunOnUiThread(ShowEmptyProjectMessage);
                return;
            }

            // OrderBy is stable, so blocks sharing an index keep their list order, and a null
            // Index sorts as 0.
            foreach (Visualizationblock item in Cache.GetInstance().VisualizationSchema.Functionblock.Visualizations.OrderBy(v => v.Index ?? 0))
            {
                Console.WriteLine("Block ausgelesen: " + item.Name);

                // If DrawBlock could load a block -> exit
                if (DrawBlock(item))
                    break;
            }
        }

        /// <summary>
        ///     Draws the visualization block.
        /// </summary>
        /// <param name="block">The block.</param>
        public bool DrawBlock(Visualizationblock block)
        {
            // Holds the cache monitor for the whole method. The finally block releases it on both
            // returns and on exceptions.
            Cache.GetInstance().MonitorEnter(nameof(DrawBlock));
            try
            {
                // FirstLoad and IsLoading are raised before the visibility check, so they are set
                // even when the block turns out to be hidden and false is returned.
                Cache.GetInstance().FirstLoad = true;

                if (!Cache.GetInstance().DirectConnection)
                {
                    // Stop Request for continuously data.
                    Connection.GetInstance().StopQueryData();
                }

                Cache.GetInstance().IsLoading = true;

                // Visibility uses the mobile flag by default, and the touch flag in kiosk mode or
                // with the FestInstallierterPC connection type. The same rule is applied to each
                // item further down.
                bool isVisible = block.VisibleMobil;

                if (Cache.GetInstance().KioskMode || Cache.GetInstance().ConnectionType == (int)CONNECTIONTYPES.FestInstallierterPC)
                {
                    isVisible = block.VisibleTouch;
                }

                if (isVisible)
                {
                    // Hover groups belong to the previous page. They are rebuilt as each drawn
                    // canvas passes through AddControlInteractiveSVG.
                    HoverGroups.Clear();

                    #region Alte Canvase löschen

                    // The new block's ID is stored as the current view before the connection is
                    // notified of the change.
                    Cache.GetInstance().CurrentView = block.ID;

                    //Info an webservice senden... aktuelle Ansicht
                    Connection.GetInstance().ViewChanged();

                    // Every canvas of the previous view is unsubscribed and the list is emptied.
                    // Canvases that are reused below are subscribed again and re-added.
                    foreach (var imageContainer in Cache.GetInstance().LoadedItems)
                    {
                        imageContainer.UnSubscribe();
                    }

                    Cache.GetInstance().LoadedItems.Clear();

                    // True only on the first draw after OnCreateView. In that case every canvas in
                    // DisplayCache, not just the loaded ones, is detached from the WebView.
                    if (Cache.GetInstance().UpdateItems)
                    {
                        foreach (var imageContainerKeyPair in Cache.GetInstance().DisplayCache)
                        {
                            imageContainerKeyPair.Value.Detach(_visualizationWeb);
                        }

                        Cache.GetInstance().UpdateItems = false;
                    }

                    #endregion

                    #region Neue Canvase laden...

                    // The page is built as one SVG string in this order: root element, inline
                    // scripts, shared definitions, then a content group holding every item's
                    // markup.
                    StringBuilder svg = new StringBuilder();

                    // All item coordinates live in a 2000 by 1125 user space. preserveAspectRatio
                    // meet scales that space uniformly to fit the WebView and centers it.
                    svg.AppendLine(@"<svg xmlns=""http://www.w3.org/2000/svg"" xmlns:xlink=""http://www.w3.org/1999/xlink"" xmlns:ev=""http://www.w3.org/2001/xml-events"" viewBox=""0,0,2000,1125"" preserveAspectRatio=""xMidYMid meet"">");

                    // Page-level script state. BlinkItemArray holds blinking entries keyed by
                    // name, and the interval timer calls blink() every 200 ms.
                    svg.AppendLine(@"<script>
			var Border=true,
				HoldCounter = 0,
				BlinkerTimer = window.setInterval(""blink()"", 200),
				BlinkerOn = true,
				ItemArray = new Object(),//Array(),
				BlinkItemArray = new Object();");

                    // blink() sets each listed element's fill and stroke to its A or B values
                    // depending on BlinkerOn, skips names that have no element, then flips
                    // BlinkerOn. Each entry therefore alternates every 200 ms.
                    svg.AppendLine(@"

			function blink() //Timer für das Blinken
			{
				for ( var i in BlinkItemArray )
					{
						
						var elem = document.getElementById(BlinkItemArray[i].Name);
						if (elem != null)
						{
							elem.setAttribute(""fill"", (BlinkerOn) ? BlinkItemArray[i].FillA : BlinkItemArray[i].FillB);
							elem.setAttribute(""stroke"", (BlinkerOn) ? BlinkItemArray[i].BorderA : BlinkItemArray[i].BorderB);
						}
					}
				
				BlinkerOn = !BlinkerOn;
			} //ENND: blink()");

                    svg.AppendLine("</script>");
                    // The relative href is resolved against the base URL passed to
                    // LoadDataWithBaseURL at the end of this method, which is the template
                    // directory on external storage.
                    svg.AppendLine("<script xlink:href=\"cs.js\"/>");

                    // Background rect spanning the whole user space. The block color is appended
                    // after '#', so it has to be stored as hex digits without that sign.
                    // pointer-events all lets the rect receive touches wherever no item is drawn.
                    svg.AppendLine("<rect fill=\"#" + block.BackgroundColor.Color + "\" pointer-events=\"all\" class=\"svg_backgroundrect\" x=\"0\" y=\"0\" width=\"2000\" height=\"1125\" opacity=\"1\"/>");
                    // Shared definitions that item markup can reference by id: start and end
                    // arrowhead markers in default and red fill, two blur-based gradient filters
                    // and four drop-shadow filters.
                    svg.AppendLine("<defs id=\"defs_block\"> ");
                    svg.AppendLine(
                        "<marker id=\"StartArrow\" viewBox=\"0 0 10 10\" refX=\"9\" refY=\"5\" markerUnits=\"strokeWidth\" markerWidth=\"10\" markerHeight=\"10\" orient=\"auto\">" +
                        "    <path d=\"M 10 0 L 0 5 L 10 10 z\" />" +
                        "</marker>");
                    svg.AppendLine(
                        "<marker id=\"StartArrowRed\" viewBox=\"0 0 10 10\" refX=\"9\" refY=\"5\" markerUnits=\"strokeWidth\" markerWidth=\"10\" markerHeight=\"10\" orient=\"auto\">" +
                        "    <path d=\"M 10 0 L 0 5 L 10 10 z\" fill=\"#ff0000\" />" +
                        "</marker>");
                    svg.AppendLine(
                        "<marker id=\"EndArrow\" viewBox=\"0 0 10 10\" refX=\"1\" refY=\"5\" markerUnits=\"strokeWidth\" markerWidth=\"10\" markerHeight=\"10\" orient=\"auto\">" +
                        "    <path d=\"M 0 0 L 10 5 L 0 10 z\" />" +
                        "</marker>");
                    svg.AppendLine(
                        "<marker id=\"EndArrowRed\" viewBox=\"0 0 10 10\" refX=\"1\" refY=\"5\" markerUnits=\"strokeWidth\" markerWidth=\"10\" markerHeight=\"10\" orient=\"auto\">" +
                        "    <path d=\"M 0 0 L 10 5 L 0 10 z\" fill=\"#ff0000\" />" +
                        "</marker>");
                    svg.AppendLine("<filter style=\"color-interpolation-filters:sRGB;\" id=\"lightgradient\"><feGaussianBlur stdDeviation=\"20\" in=\"SourceGraphic\" result=\"blur\"/><feColorMatrix values=\"1.2 0 0 0 0  0 1.2 0 0 0  0 0 1.2 0 0  0 0 0 0 1\" mode=\"matrix\" /></filter>");
                    svg.AppendLine("<filter style=\"color-interpolation-filters:sRGB;\" id=\"darkgradient\"><feGaussianBlur stdDeviation=\"20\" in=\"SourceGraphic\" result=\"blur\"/><feColorMatrix values=\"0.8 0 0 0 0  0 0.8 0 0 0  0 0 0.8 0 0  0 0 0 0 1\" mode=\"matrix\" /></filter>");
                    svg.AppendLine("<filter style=\"color-interpolation-filters:sRGB;\" id=\"offdropshadow_gray\"  width=\"500%\" height=\"500%\"><feOffset result=\"offOut\" in=\"SourceAlpha\" dx=\"20\" dy=\"20\" /><feGaussianBlur result=\"blurOut\" in=\"offOut\" stdDeviation=\"20\" /><feBlend in=\"SourceGraphic\" in2=\"blurOut\" mode=\"normal\" /></filter>");
                    svg.AppendLine("<filter style=\"color-interpolation-filters:sRGB;\" id=\"offdropshadow_green\" width=\"500%\" height=\"500%\"><feFlood flood-color=\"#32b480\" result=\"FloodOut\" /><feComposite operator=\"out\" in=\"FloodOut\" in2=\"SourceAlpha\" result=\"CompOut\" /><feComposite operator=\"in\" in=\"CompOut\" in2=\"SourceAlpha\" result=\"comp2\"/><feGaussianBlur in=\"comp2\" stdDeviation=\"30 30\" result=\"blur\"/><feOffset dx=\"30\" dy=\"30\" result=\"offset\"/><feComposite operator=\"over\" in=\"SourceGraphic\" in2=\"offset\" /></filter>");
                    svg.AppendLine("<filter style=\"color-interpolation-filters:sRGB;\" id=\"offdropshadow_red\" width=\"500%\" height=\"500%\"><feFlood flood-color=\"#ff0000\" result=\"FloodOut\" /><feComposite operator=\"out\" in=\"FloodOut\" in2=\"SourceAlpha\" result=\"CompOut\" /><feComposite operator=\"in\" in=\"CompOut\" in2=\"SourceAlpha\" result=\"comp2\"/><feGaussianBlur in=\"comp2\" stdDeviation=\"30 30\" result=\"blur\"/><feOffset dx=\"30\" dy=\"30\" result=\"offset\"/><feComposite operator=\"over\" in=\"SourceGraphic\" in2=\"offset\" /></filter>");
                    svg.AppendLine("<filter style=\"color-interpolation-filters:sRGB;\" id=\"offdropshadow_lightblue\" width=\"500%\" height=\"500%\"><feFlood flood-color=\"#94a7f7\" result=\"FloodOut\" /><feComposite operator=\"out\" in=\"FloodOut\" in2=\"SourceAlpha\" result=\"CompOut\" /><feComposite operator=\"in\" in=\"CompOut\" in2=\"SourceAlpha\" result=\"comp2\"/><feGaussianBlur in=\"comp2\" stdDeviation=\"30 30\" result=\"blur\"/><feOffset dx=\"30\" dy=\"30\" result=\"offset\"/><feComposite operator=\"over\" in=\"SourceGraphic\" in2=\"offset\" /></filter>");
                    svg.AppendLine("</defs>");
                    // Every item's markup goes into this group, which is closed together with the
                    // root element after the item loop. The id content_block is also the anchor
                    // that AddControlInteractiveSVG searches for in each canvas string.
                    svg.AppendLine("<g style=\"color-interpolation-filters:sRGB;\" id=\"content_block\">");

                    // Items are emitted in ascending Index order, with null as 0. SVG paints later
                    // elements over earlier ones, so higher indexes appear on top.
                    foreach (Visualizationitem item in block.VisualizationItems.OrderBy(container => container.Index ?? 0))
                    {
                        isVisible = item.VisibleMobil;

                        if (Cache.GetInstance().KioskMode || Cache.GetInstance().ConnectionType == (int)CONNECTIONTYPES.FestInstallierterPC)
                        {
                            isVisible = item.VisibleTouch;
                        }

                        if (isVisible)
                        {
                            // Expert-only items are skipped outside expert mode even when their
                            // visibility flag is set.
                            if (item.VisibleExpert && !Cache.GetInstance().IsExpertMode)
                            {
                                continue;
                            }

                            // A canvas already built for this key is reloaded, resubscribed and
                            // reused. Two items sharing a key therefore both use the first canvas,
                            // and the Dictionary.Add below is never reached for a duplicate.
                            if (Cache.GetInstance().DisplayCache.ContainsKey(item.Key))
                            {
                                ImageCanvas canvas = Cache.GetInstance().DisplayCache[item.Key];
                                canvas.Load();
                                canvas.Subscribe();

                                Cache.GetInstance().LoadedItems.Add(canvas);

                                AddControlInteractiveSVG(canvas);
                                svg.Append(canvas.FullSvgString);
                            }
                            else
                            {
                                // GetSvgFromType returns -1 for types that produce no output here
                                // and 1 for embedded websites. Any other value is handed on to
                                // ImageCanvas.Load.
                                int typeResult = SvgMapping.GetSvgFromType(this, (GraficsContentTypes)item.ContentType);

                                if (typeResult != -1)
                                {
                                    // Computed for every type, but only the ImageCanvas branch
                                    // uses it.
                                    var rotate = Helper.RotateWithCairo((GraficsContentTypes)item.ContentType);

                                    if (typeResult == 1)
                                    {
                                        // Website items get no canvas. They are not cached,
                                        // subscribed, added to LoadedItems or made interactive;
                                        // they are only emitted as an iframe.
                                        object content = GraficsContentFactory.CreateContent((GraficsContentTypes)item.ContentType);
                                        ImageCanvas.LoadDynamicControlAndCustomObjects(content, item, Cache.GetInstance());
                                        WebsiteControl website = (WebsiteControl)content;

                                        // The frame is inset by 10 units on every side, after
                                        // truncating to int. Example: Left 100, Top 50, Width 300,
                                        // Height 200 gives x 110, y 60, width 280, height 180.
                                        int width = (int)item.Width - 20;
                                        int height = (int)item.Height - 20;
                                        int left = (int)item.Left + 10;
                                        int top = (int)item.Top + 10;

                                        // The link is XML-escaped with SecurityElement.Escape
                                        // because it sits inside an attribute. Coordinates use
                                        // invariant culture so that no locale-specific separators
                                        // appear.
                                        string websiteSvg = string.Format(
                                            "<foreignObject x=\"{1}\" y=\"{2}\" width=\"{4}\" height=\"{5}\" style=\"z-index:{3}\"><iframe xmlns=\"http://www.w3.org/1999/xhtml\" src=\"{0}\" width=\"{4}\" height=\"{5}\" frameborder=\"0\"></iframe></foreignObject>",
                                            SecurityElement.Escape(website.Link),
                                            left.ToString(CultureInfo.InvariantCulture),
                                            top.ToString(CultureInfo.InvariantCulture),
                                            item.ZIndex,
                                            width.ToString(CultureInfo.InvariantCulture),
                                            height.ToString(CultureInfo.InvariantCulture));
                                        svg.Append(websiteSvg);
                                    }
                                    else
                                    {
                                        // New canvases enter DisplayCache under the item key, so
                                        // any later draw of a block containing this key reuses
                                        // them instead of loading again.
                                        ImageCanvas c = ImageCanvas.Load(_visualizationWeb, Activity, typeResult, item, rotate);
                                        c.Subscribe();
                                        Cache.GetInstance().DisplayCache.Add(item.Key, c);
                                        Cache.GetInstance().LoadedItems.Add(c);

                                        AddControlInteractiveSVG(c);
                                        svg.Append(c.FullSvgString);
                                    }
                                }
                            }
                        }
                    }

                    // Marked as loaded before the page is actually shown, since the WebView load
                    // runs later on the UI thread.
                    block.IsLoaded = true;
                    svg.Append("</g></svg>");

                    // The WebView is touched only on the UI thread. The base URL ends with a
                    // separator so that relative references such as cs.js resolve inside the
                    // template directory. The content is declared as image/svg+xml in UTF-8.
                    Activity.RunOnUiThread(() =>
                    {
                        _visualizationWeb.LoadDataWithBaseURL("file:///" + global::Android.OS.Environment.ExternalStorageDirectory + System.IO.Path.DirectorySeparatorChar + DataManager.DataDirectory + System.IO.Path.DirectorySeparatorChar + DataManager.TemplateDirectory + System.IO.Path.DirectorySeparatorChar, svg.ToString(), "image/svg+xml", "UTF-8", null);
                    });

                    // true tells DrawBlock() to stop trying further blocks.
                    return true;
                    #endregion
                }
                else
                {
                    return false;
                }
            }
            finally
            {
                Cache.GetInstance().MonitorExit(nameof(DrawBlock));
            }
        }

        /// <summary>
        /// Decides how a canvas responds to touch and writes that as an inline script element into
        /// its own SVG string, after first registering the canvas in its hover group. Dynamic
        /// controls get a generic click hook unless they belong to several display-only types that
        /// are not selectable; the switch then adds a type-specific call. Any exception is logged
        /// and leaves the canvas without the collected script.
        /// </summary>
        private void AddControlInteractiveSVG(ImageCanvas c)
        {
            try
            {
                AddHovergroup(c);

                // Insertion offset: five characters past the first occurrence of content_block in
                // the canvas string. Both the MotionSensor script and the collected script are
                // inserted there.
                int a = c.FullSvgString.IndexOf("content_block") + 5;

                string jsFunction = string.Empty;

                // Only canvases whose item is a DynamicControl can receive the generic port click
                // hook. Other items get only the switch's calls.
                var s = c.VisualizationItemBase as Lorralor.Assemble.View.Visualization.Grafics.DynamicControl;

                jsFunction = string.Empty;

                if (s != null)
                {
                    // && binds tighter than ||, so this reads: the type is none of the seven
                    // excluded ones, or it is one of four types whose Selectable is true. Example:
                    // a Frame never gets the generic hook; a ValuePolygon gets it only when
                    // selectable.
                    if (c.VisualizationItemType != GraficsContentTypes.StatusMonitoring
                        && c.VisualizationItemType != GraficsContentTypes.MotionSensor
                        && c.VisualizationItemType != GraficsContentTypes.Frame
                        && c.VisualizationItemType != GraficsContentTypes.ValueArea
                        && c.VisualizationItemType != GraficsContentTypes.ValuePolygon
                        && c.VisualizationItemType != GraficsContentTypes.ImagePresenter
                        && c.VisualizationItemType != GraficsContentTypes.SvgPresenter
                        || (c.VisualizationItemType == GraficsContentTypes.ValueArea && ((ValueArea)c.VisualizationItemBase).Selectable)
                        || (c.VisualizationItemType == GraficsContentTypes.ImagePresenter && ((ImagePresenter)c.VisualizationItemBase).Selectable)
                        || (c.VisualizationItemType == GraficsContentTypes.SvgPresenter && ((SvgPresenter)c.VisualizationItemBase).Selectable)
                        || (c.VisualizationItemType == GraficsContentTypes.ValuePolygon && ((ValuePolygon)c.VisualizationItemBase).Selectable))
                    {
                        if (s.Port != null)
                        {
                            // The port name and the altered module assignment go through
                            // ToJsStringContent because they sit inside single-quoted JavaScript
                            // strings. The assignment gets a leading '|'.
                            jsFunction += string.Format("window.CS.triggerPortViewClicked('{0}', '|{1}'); ", ToJsStringContent(s.Port.Name), ToJsStringContent(s.Port.ModulAssignment.Replace("PLUME", "COLLABORATION")));
                        }
                        jsFunction += string.Format("window.CS.makeControlInteractive('{0}'); ", c.VisualizationItem.Key);
                    }
                }

                switch (c.VisualizationItemType)
                {
                    // ControlIndicator and ValueDisplay decide in the same order. With an
                    // externally changeable value, indexing mode on and ModusIndex -1: analog
                    // ports get a slider, ExternPort ports get WertUeberschreiben, and other ports
                    // get text entry or external port change depending on IsTextDisplay.
                    // Otherwise, manual control adds the indicator call. A null port adds nothing.
                    case GraficsContentTypes.ControlIndicator:
                        {
                            // The explicit cast throws if the item is of another type. The catch
                            // at the end of the method turns that into a log line.
                            Lorralor.Assemble.View.Visualization.Grafics.Dynamic.SensorValueBoxV3 _indicator = (SensorValueBoxV3)c.VisualizationItemBase;

                            if (_indicator != null)
                            {
                                if (_indicator.Port != null)
                                {
                                    if (_indicator.GetValueConnector().IsExternChangeable && _indicator.ModusIndexierung && _indicator.ModusIndex == -1)
                                    {
                                        if (_indicator.Port.PortType == PortTypes.Analog)
                                        {
                                            jsFunction += string.Format("window.CS.makeControlInteractiveAnalogInputSlider('{0}'); ", c.VisualizationItem.Key);
                                        }
                                        else if (_indicator.Port.PortType == PortTypes.ExternPort)
                                        {
                                            jsFunction += string.Format("window.CS.makeControlInteractiveWertUeberschreiben('{0}'); ", c.VisualizationItem.Key);
                                        }
                                        else
                                        {
                                            if (_indicator.IsTextDisplay)
                                            {
                                                jsFunction += string.Format("window.CS.makeControlInteractiveManualTextEntry('{0}'); ", c.VisualizationItem.Key);
                                            }
                                            else
                                            {
                                                jsFunction += string.Format("window.CS.makeControlInteractiveExternalPortChange('{0}'); ", c.VisualizationItem.Key);
                                            }
                                        }
                                    }
                                    else if (_indicator.IsManualControlEnabled)
                                    {
                                        jsFunction += string.Format("window.CS.makeControlInteractiveIndicator('{0}'); ", c.VisualizationItem.Key);
                                    }
                                }
                            }
                        }
                        break;
                    // Same decision as ControlIndicator, applied to a ValueDisplay.
                    case GraficsContentTypes.ValueDisplay:
                        {
                            Lorralor.Assemble.View.Visualization.Grafics.Dynamic.ValueDisplay _valueDisplay = (ValueDisplay)c.VisualizationItemBase;

                            if (_valueDisplay != null)
                            {
                                if (_valueDisplay.Port != null)
                                {
                                    if (_valueDisplay.GetValueConnector().IsExternChangeable && _valueDisplay.ModusIndexierung && _valueDisplay.ModusIndex == -1)
                                    {
                                        if (_valueDisplay.Port.PortType == PortTypes.Analog)
                                        {
                                            jsFunction += string.Format("window.CS.makeControlInteractiveAnalogInputSlider('{0}'); ", c.VisualizationItem.Key);
                                        }
                                        else if (_valueDisplay.Port.PortType == PortTypes.ExternPort)
                                        {
                                            jsFunction += string.Format("window.CS.makeControlInteractiveWertUeberschreiben('{0}'); ", c.VisualizationItem.Key);
                                        }
                                        else
                                        {
                                            if (_valueDisplay.IsTextDisplay)
                                            {
                                                jsFunction += string.Format("window.CS.makeControlInteractiveManualTextEntry('{0}'); ", c.VisualizationItem.Key);
                                            }
                                            else
                                            {
                                                jsFunction += string.Format("window.CS.makeControlInteractiveExternalPortChange('{0}'); ", c.VisualizationItem.Key);
                                            }
                                        }
                                    }
                                    else if (_valueDisplay.IsManualControlEnabled)
                                    {
                                        jsFunction += string.Format("window.CS.makeControlInteractiveIndicator('{0}'); ", c.VisualizationItem.Key);
                                    }
                                }
                            }
                        }
                        break;
                    // Only selectable presenters with a port are interactive. The first matching
                    // rule wins: ExternPort, then Event, then image display as a press button,
                    // then an externally changeable value.
                    case GraficsContentTypes.ImagePresenter:
                        {
                            Lorralor.Assemble.View.Visualization.Grafics.Dynamic.ImagePresenter _imagePresenter = (ImagePresenter)c.VisualizationItemBase;

                            if (_imagePresenter.Selectable && _imagePresenter.Port != null)
                            {
                                if (_imagePresenter.Port.PortType == PortTypes.ExternPort)
                                {
                                    jsFunction += string.Format("window.CS.makeControlInteractiveWertUeberschreiben('{0}'); ", c.VisualizationItem.Key);
                                }
                                else if (_imagePresenter.Port.PortType == PortTypes.Event)
                                {
                                    jsFunction += string.Format("window.CS.makeControlInteractivePresenterSelectEvent('{0}'); ", c.VisualizationItem.Key);
                                }
                                else if (_imagePresenter.IsImageDisplay)
                                {
                                    jsFunction += string.Format("window.CS.makeControlInteractivePressButton('{0}'); ", c.VisualizationItem.Key);
                                }
                                else if (_imagePresenter.GetValueConnector().IsExternChangeable)
                                {
                                    jsFunction += string.Format("window.CS.makeControlInteractiveExternalPortChange('{0}'); ", c.VisualizationItem.Key);
                                }
                            }
                        }
                        break;
                    // Same order as ImagePresenter, but image displays use the Svg variant of the
                    // press-button call.
                    case GraficsContentTypes.SvgPresenter:
                        {
                            Lorralor.Assemble.View.Visualization.Grafics.Dynamic.SvgPresenter _svgPresenter = (SvgPresenter)c.VisualizationItemBase;

                            if (_svgPresenter.Selectable && _svgPresenter.Port != null)
                            {
                                if (_svgPresenter.Port.PortType == PortTypes.ExternPort)
                                {
                                    jsFunction += string.Format("window.CS.makeControlInteractiveWertUeberschreiben('{0}'); ", c.VisualizationItem.Key);
                                }
                                else if (_svgPresenter.Port.PortType == PortTypes.Event)
                                {
                                    jsFunction += string.Format("window.CS.makeControlInteractivePresenterSelectEvent('{0}'); ", c.VisualizationItem.Key);
                                }
                                else if (_svgPresenter.IsImageDisplay)
                                {
                                    jsFunction += string.Format("window.CS.makeControlInteractivePressButtonSvg('{0}'); ", c.VisualizationItem.Key);
                                }
                                else if (_svgPresenter.GetValueConnector().IsExternChangeable)
                                {
                                    jsFunction += string.Format("window.CS.makeControlInteractiveExternalPortChange('{0}'); ", c.VisualizationItem.Key);
                                }
                            }
                        }
                        break;
                    // Full port handling needs a port, Selectable, indexing mode and ModusIndex
                    // -1. If any of these fails, manual control still adds the indicator call.
                    case GraficsContentTypes.ValueArea:
                        {
                            Lorralor.Assemble.View.Visualization.Grafics.Dynamic.ValueArea _valueArea = (ValueArea)c.VisualizationItemBase;

                            if (_valueArea != null && _valueArea.Port != null && _valueArea.Selectable && _valueArea.ModusIndexierung && _valueArea.ModusIndex == -1)
                            {
                                if (_valueArea.Port.PortType == PortTypes.ExternPort)
                                {
                                    jsFunction += string.Format("window.CS.makeControlInteractiveWertUeberschreiben('{0}'); ", c.VisualizationItem.Key);
                                }
                                else if (_valueArea.Port.PortType == PortTypes.Event)
                                {
                                    jsFunction += string.Format("window.CS.makeControlInteractivePresenterSelectEvent('{0}'); ", c.VisualizationItem.Key);
                                }
                                else if (_valueArea.IsManualControlEnabled)
                                {
                                    jsFunction += string.Format("window.CS.makeControlInteractiveIndicator('{0}'); ", c.VisualizationItem.Key);
                                }
                            }
                            else if (_valueArea.IsManualControlEnabled)
                            {
                                jsFunction += string.Format("window.CS.makeControlInteractiveIndicator('{0}'); ", c.VisualizationItem.Key);
                            }
                        }
                        break;
                    // Only selectable polygons whose port is of type ExternPort or Event get a
                    // type-specific call; other port types add nothing.
                    case GraficsContentTypes.ValuePolygon:
                        {
                            Lorralor.Assemble.View.Visualization.Grafics.Dynamic.ValuePolygon _valuePolygon = (ValuePolygon)c.VisualizationItemBase;

                            if (_valuePolygon != null && _valuePolygon.Port != null && _valuePolygon.Selectable)
                            {
                                if (_valuePolygon.Port.PortType == PortTypes.ExternPort)
                                {
                                    jsFunction += string.Format("window.CS.makeControlInteractiveWertUeberschreiben('{0}'); ", c.VisualizationItem.Key);
                                }
                                else if (_valuePolygon.Port.PortType == PortTypes.Event)
                                {
                                    jsFunction += string.Format("window.CS.makeControlInteractivePresenterSelectEvent('{0}'); ", c.VisualizationItem.Key);
                                }
                            }
                        }
                        break;
                    // An ExternPort sensor gets WertUeberschreiben. Any other port type needs
                    // manual control enabled for the indicator call.
                    case GraficsContentTypes.DigitalSensor:
                        {
                            Lorralor.Assemble.View.Visualization.Grafics.Dynamic.DigitalSensor _digitalSensor = (DigitalSensor)c.VisualizationItemBase;

                            if (_digitalSensor != null)
                            {
                                if (_digitalSensor.Port != null)
                                {
                                    if (_digitalSensor.Port.PortType == PortTypes.ExternPort)
                                    {
                                        jsFunction += string.Format("window.CS.makeControlInteractiveWertUeberschreiben('{0}'); ", c.VisualizationItem.Key);
                                    }
                                    else if (_digitalSensor.IsManualControlEnabled)
                                    {
                                        jsFunction += string.Format("window.CS.makeControlInteractiveIndicator('{0}'); ", c.VisualizationItem.Key);
                                    }
                                }
                            }
                        }
                        break;
                    // Added without checking for a port or any flags.
                    case GraficsContentTypes.StatusMonitoring:
                        jsFunction += string.Format("window.CS.makeControlInteractiveWertUeberschreiben('{0}'); ", c.VisualizationItem.Key);
                        break;
                    // MotionSensor writes its own script element straight into the canvas string
                    // instead of adding to jsFunction. Because the generic hook excludes
                    // MotionSensor, jsFunction stays empty and no second script is inserted.
                    case GraficsContentTypes.MotionSensor:
                        c.FullSvgString = c.FullSvgString.Insert(a, string.Format(@"<script xlink:href=""#script_notused"">window.CS.makeControlInteractiveMotionSensor('{0}'); </script>", c.VisualizationItem.Key));
                        break;
                    // Frames always get the forward call, with no port or flag checks.
                    case GraficsContentTypes.Frame:
                        jsFunction += string.Format("window.CS.makeControlInteractiveForward('{0}'); ", c.VisualizationItem.Key);
                        break;
                    // The first matching rule wins: system settings opens the system menu; a
                    // hyperlink passes its escaped link; otherwise, a block ID that is not a
                    // system ID navigates to that block. A system ID adds nothing.
                    case GraficsContentTypes.LinkButton:
                        {
                            Lorralor.Assemble.View.Visualization.Grafics.Static.LinkButton _linkButton = (LinkButton)c.VisualizationItemBase;
                            if (_linkButton.SystemSettings)
                            {
                                jsFunction += string.Format("window.CS.makeControlInteractiveSystemMenu(); ");
                            }
                            else if (_linkButton.IsHyperlink())
                            {
                                jsFunction += string.Format("window.CS.makeControlInteractiveHyperlink('{0}'); ", ToJsStringContent(_linkButton.Hyperlink));
                            }
                            else if (!_linkButton.IsSystemID())
                            {
                                jsFunction += string.Format("window.CS.makeControlInteractiveBlock('{0}'); ", _linkButton.BlockID);
                            }
                        }
                        break;
                    // The equipment types from here down to Flap all add the indicator call only
                    // when manual control is enabled.
                    case GraficsContentTypes.HeatPump:
                        {
                            Lorralor.Assemble.View.Visualization.Grafics.Dynamic.HeatPump _heatPump = (HeatPump)c.VisualizationItemBase;

                            if (_heatPump.IsManualControlEnabled)
                            {
                                jsFunction += string.Format("window.CS.makeControlInteractiveIndicator('{0}'); ", c.VisualizationItem.Key);
                            }
                        }
                        break;
                    case GraficsContentTypes.Mixer:
                        {
                            Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Mixer _mixer = (Mixer)c.VisualizationItemBase;

                            if (_mixer.IsManualControlEnabled)
                            {
                                jsFunction += string.Format("window.CS.makeControlInteractiveIndicator('{0}'); ", c.VisualizationItem.Key);
                            }
                        }
                        break;
                    case GraficsContentTypes.PhasePump:
                        {
                            Lorralor.Assemble.View.Visualization.Grafics.Dynamic.PhasePump _phasePump = (PhasePump)c.VisualizationItemBase;

                            if (_phasePump.IsManualControlEnabled)
                            {
                                jsFunction += string.Format("window.CS.makeControlInteractiveIndicator('{0}'); ", c.VisualizationItem.Key);
                            }
                        }
                        break;
                    case GraficsContentTypes.Pump:
                        {
                            Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Pump _pump = (Pump)c.VisualizationItemBase;

                            if (_pump.IsManualControlEnabled)
                            {
                                jsFunction += string.Format("window.CS.makeControlInteractiveIndicator('{0}'); ", c.VisualizationItem.Key);
                            }
                        }
                        break;
                    case GraficsContentTypes.SwitchValve:
                        {
                            Lorralor.Assemble.View.Visualization.Grafics.Dynamic.SwitchValve _switchValve = (SwitchValve)c.VisualizationItemBase;

                            if (_switchValve.IsManualControlEnabled)
                            {
                                jsFunction += string.Format("window.CS.makeControlInteractiveIndicator('{0}'); ", c.VisualizationItem.Key);
                            }
                        }
                        break;
                    case GraficsContentTypes.Ventilator:
                        {
                            Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Ventilator _ventilator = (Ventilator)c.VisualizationItemBase;

                            if (_ventilator.IsManualControlEnabled)
                            {
                                jsFunction += string.Format("window.CS.makeControlInteractiveIndicator('{0}'); ", c.VisualizationItem.Key);
                            }
                        }
                        break;
                    case GraficsContentTypes.Ventilator2:
                        {
                            Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Ventilator2 _ventilator2 = (Ventilator2)c.VisualizationItemBase;

                            if (_ventilator2.IsManualControlEnabled)
                            {
                                jsFunction += string.Format("window.CS.makeControlInteractiveIndicator('{0}'); ", c.VisualizationItem.Key);
                            }
                        }
                        break;
                    case GraficsContentTypes.Flap:
                        {
                            Lorralor.Assemble.View.Visualization.Grafics.Dynamic.Flap _Flap = (Flap)c.VisualizationItemBase;

                            if (_Flap.IsManualControlEnabled)
                            {
                                jsFunction += string.Format("window.CS.makeControlInteractiveIndicator('{0}'); ", c.VisualizationItem.Key);
                            }
                        }
                        break;
                }

                // All calls collected for this canvas go into one script element at offset a; a
                // canvas with no calls keeps its markup unchanged. Example: a DigitalSensor that
                // is a DynamicControl with an ExternPort port collects triggerPortViewClicked,
                // makeControlInteractive and makeControlInteractiveWertUeberschreiben, in that
                // order.
                if (!string.IsNullOrEmpty(jsFunction))
                {
                    jsFunction = string.Format(@"<script xlink:href=""#script_notused"">{0}</script>", jsFunction);
                    c.FullSvgString = c.FullSvgString.Insert(a, jsFunction);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("AddControlInteractiveSVG: " + e.Message);
            }
        }

        /// <summary>
        /// Groups canvases by their item's HoverItemID, where Guid.Empty means no group. The first
        /// canvas creates the list and later ones with the same ID are appended, so each group
        /// lists its canvases in drawing order.
        /// </summary>
        private void AddHovergroup(ImageCanvas container)
        {
            if (container.VisualizationItem.HoverItemID != Guid.Empty)
            {
                if (!HoverGroups.ContainsKey(container.VisualizationItem.HoverItemID))
                {
                    List<ImageCanvas> g = new List<ImageCanvas>();
                    g.Add(container);

                    HoverGroups.Add(container.VisualizationItem.HoverItemID, g);
                }
                else
                {
                    HoverGroups[container.VisualizationItem.HoverItemID].Add(container);
                }
            }
        }

        private static string ToJsStringContent(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                if (char.IsLetterOrDigit(ch) || ch == ' ' || ch == '.' || ch == ',' || ch == '_' || ch == '-' || ch == ':' || ch == '/' || ch == '|' || ch == '?' || ch == '=' || ch == '#' || ch == '%' || ch == '+')
                {
                    sb.Append(ch);
                }
                else
                {
                    sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Predicate for FirstOrDefault in OnCreateView. It builds a new Guid from the schema's
        /// ControlSystemId string on every call, so a malformed ID throws on the first system
        /// checked.
        /// </summary>
        private bool IsControlSystem(RssSystem system)
        {
            return system.SystemID == new Guid(Cache.GetInstance().VisualizationSchema.ControlSystemId);
        }

        #endregion

        #region Delegates

        /// <summary>
        /// Posted to the UI thread from OnCreateView. The offline message is a resource string
        /// shown as a long toast.
        /// </summary>
        private void ShowSystemOfflineToast()
        {
            global::Android.Widget.Toast
            .MakeText(Activity, string.Format(Resources.GetString(Resource.String.message_system_offline)), global::Android.Widget.ToastLength.Long)
                                                      .Show();
        }

        /// <summary>
        /// Posted by CloseLoadingScreen. It dismisses and releases the shared progress dialog in
        /// the same way as the end of OnCreateView, then, in kiosk mode, hides the system UI,
        /// passing whether the device is rooted.
        /// </summary>
        private void CloseLoadingScreenDelegate()
        {
            if (Cache.GetInstance().ProgressDialog != null)
            {
                Cache.GetInstance().ProgressDialog.Dismiss();
                Cache.GetInstance().ProgressDialog.Dispose();
                Cache.GetInstance().ProgressDialog = null;
            }

            if (Cache.GetInstance().KioskMode)
            {
                UIHelper.HideSystemUI(Activity.Window, Cache.GetInstance().IsRooted);
            }
        }

        /// <summary>
        /// Posted by DrawBlock() when no schema is cached.
        /// </summary>
        private void ShowNoProjectMessage()
        {
            global::Android.Widget.Toast
            .MakeText(Activity, String.Format(Resources.GetString(Resource.String.message_no_project_assigned)), global::Android.Widget.ToastLength.Long)
                                                      .Show();
        }

        /// <summary>
        /// Posted by DrawBlock() when the schema has no visualizations. The schema name is
        /// substituted into the resource format string.
        /// </summary>
        private void ShowEmptyProjectMessage()
        {
            global::Android.Widget.Toast
            .MakeText(Activity, string.Format(Resources.GetString(Resource.String.message_no_visualizations_on_project), Cache.GetInstance().VisualizationSchema.Name), global::Android.Widget.ToastLength.Long)
                                                      .Show();
        }

        #endregion
    }
}
