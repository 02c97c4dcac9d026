/*
 * Renders a Google map in a SharePoint web part, placing markers from list items that carry
 * Latitude and Longitude columns or from a row or field received through a web part connection.
 * CreateChildControls parses the pipe-separated Options string, resolves site, list and view names
 * (query-string values override properties) and builds the view, list and filter controls.
 * OnPreRender checks the license, reads items into parallel arrays and builds a per-instance map
 * script into lit. RenderContents writes that after the child controls, with footer, license text,
 * CSS and the dmp trace log; the connection callbacks only store values OnPreRender later reads.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections;
using System.IO;
using System.Configuration;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace AEGeoMapperWebpart
{
    /// <summary>
    /// Every public property below is WebBrowsable and Personalizable, so users set it in the tool
    /// pane and it is stored per web part. Each accessor only reads or writes the protected field
    /// of the same name with a leading underscore, and that field's initializer supplies the
    /// default. Many string properties carry small syntaxes with separators and suffixes that are
    /// parsed only when the page runs, in CreateChildControls and OnPreRender, so the setters
    /// accept any text.
    /// </summary>
    public class AEGeoMapper : WebPart
    {
        // Properties
        #region "Properties"
        #region "General"
        [WebBrowsable(true), Personalizable, WebDisplayName("Site Name"), WebDescription("Enter the name of the site")]
        public string SiteName
        {
            get { return _SiteName; }
            set { _SiteName = value; }
        }
        /// <summary>
        /// Several list names may be given, separated by commas or semicolons, with an optional
        /// '/id=Column' suffix naming the column used to match view rows (default ID). With more
        /// than one name, ShowListCombo decides between a drop-down of lists and overlaying them
        /// all. The query-string parameters AEGMListname and list override this value for one
        /// request, list taking precedence.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("List Name"), WebDescription("Enter the name of the list")]
        public string ListName
        {
            get { return _ListName; }
            set { _ListName = value; }
        }
        /// <summary>
        /// Several views may be given, separated by commas or semicolons, which produces a view
        /// drop-down; text after '|' becomes its label instead of 'View'. A single name filters
        /// items to that view without a drop-down, and the entry 'all' means no view filter.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("View Name"), WebDescription("Enter the name of the List View (optional)")]
        public string ViewName
        {
            get { return _ViewName; }
            set { _ViewName = value; }
        }
        /// <summary>
        /// Rendered as '&lt;value&gt;px'; 0 switches the map div and filter bar to 100% width, and
        /// a non-empty 'ifr' query parameter does the same regardless of this value.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Map width (px)"), WebDescription("Enter the Map width in pixels")]
        public int MapWidth
        {
            get { return _MapWidth; }
            set { _MapWidth = value; }
        }
        /// <summary>
        /// Map div height in pixels; with '/right' in InfoBoxColumn it is also the height of the
        /// side box.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Map height (px)"), WebDescription("Enter the Map height in pixels")]
        public int MapHeight
        {
            get { return _MapHeight; }
            set { _MapHeight = value; }
        }
        /// <summary>
        /// A negative value is used by its absolute value as the initial zoom and also makes the
        /// script fit the map to all markers, e.g. -5 starts at zoom 5 and then calls fitBounds. A
        /// 'zoom' query parameter overrides it, a ZoomLevel column from a connected row wins over
        /// both, and a geocoded center filter replaces it with the 'zoom' option value.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Initial Zoom level"), WebDescription("Enter the initial Map Zoom Level")]
        public int Zoom
        {
            get { return _Zoom; }
            set { _Zoom = value; }
        }
        [WebBrowsable(true), Personalizable, WebDisplayName("Initial Map Center"), WebDescription("Enter the optional map center latitude and longitude, separated by a semicolon (;). Leave this field empty to auto-center.")]
        public string MapCenter
        {
            get { return _MapCenter; }
            set { _MapCenter = value; }
        }
        [WebBrowsable(true), Personalizable, WebDisplayName("KML Overlay URL"), WebDescription("Enter the URL of an optional KML overlay file")]
        public string KMLoverlay
        {
            get { return _KMLoverlay; }
            set { _KMLoverlay = value; }
        }
        /// <summary>
        /// Icon file name without the '.png' extension, looked up in IconDirectory. The default
        /// 'red' (compared case-insensitively) or an empty value, with no IconColumn set, emits no
        /// icon option, so Google's standard marker is drawn.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Map Icon"), WebDescription("Enter the name of a Google map icon")] 
        public string IconType
        {
            get { return _IconType; }
            set { _IconType = value; }
        }
        /// <summary>
        /// Prefix of each icon URL; the script appends '/&lt;icon&gt;.png'. When empty, the Google
        /// marker icon folder written in the marker code is used.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Map Icon Directory"), WebDescription("Enter the Google map icon directory")]
        public string IconDirectory
        {
            get { return _IconDirectory; }
            set { _IconDirectory = value; }
        }
        /// <summary>
        /// When set and present in the list, each item's value in this column replaces IconType for
        /// that marker, with a lookup prefix up to ';#' removed. For a connected row, a column with
        /// this display name does the same.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Icon Column Name"), WebDescription("Enter the column name containing the Icon information")]
        public string IconColumn
        {
            get { return _IconColumn; }
            set { _IconColumn = value; }
        }
        /// <summary>
        /// When set and present in the list, each marker gets a text label from this column through
        /// MarkerWithLabel, whose script CreateChildControls registers. A '/style=' suffix replaces
        /// the default label CSS, e.g. 'City/style=color:red;opacity:0.5'; the part from
        /// ';opacity:' on goes into the label's inline style and the rest into the AEGMlabels
        /// class.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Marker Column Name"), WebDescription("optionally enter the column name containing the Marker information")]
        public string MarkerColumn
        {
            get { return _MarkerColumn; }
            set { _MarkerColumn = value; }
        }
        [WebBrowsable(true), Personalizable, WebDisplayName("Info Bubble Template"), WebDescription("Enter the List columns (separated by commas) to be displayed in the info bubble")]
        public string InfoBubbleTemplate
        {
            get { return _InfoBubbleTemplate; }
            set { _InfoBubbleTemplate = value; }
        }
        /// <summary>
        /// When greater than 0 it becomes a CSS height on the bubble's div, which scrolls when
        /// content overflows; 0 leaves the height to the content.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Info Bubble Height"), WebDescription("Enter the Info Bubble Height in pixels")]
        public int InfoBubbleHeight
        {
            get { return _InfoBubbleHeight; }
            set { _InfoBubbleHeight = value; }
        }
        /// <summary>
        /// Used as the InfoWindow maxWidth and, when greater than 0, as a CSS width on the bubble's
        /// div; 0 or less drops the CSS width and uses a maxWidth of 225.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Info Bubble Width"), WebDescription("Enter the maximum Info Bubble Width in pixels")]
        public int InfoBubbleWidth
        {
            get { return _InfoBubbleWidth; }
            set { _InfoBubbleWidth = value; }
        }
        /// <summary>
        /// True creates one shared InfoWindow per map that is closed and refilled on each marker
        /// click, so only one bubble is open at a time; false creates a new InfoWindow per click,
        /// so bubbles stay open. This is separate from the 'infobubbleclose' option, which only
        /// governs closing on mouseout when bubbles open on hover.
        /// </summary>
        [WebBrowsable(true), Personalizable,WebDisplayName("Info Bubble Auto Close"), WebDescription("enable or suppress the info bubble auto closing")]
        public bool InfoBubbleClose
        {
            get { return _InfoBubbleClose; }
            set { _InfoBubbleClose = value; }
        }
        /// <summary>
        /// Same '{Field}' syntax as the bubble template but without link or format suffixes; the
        /// text becomes each marker's title, shown by the browser on hover, only when no
        /// MarkerColumn is used, because labelled markers get no title.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Tooltip Template"),
         WebDescription("Enter the List columns (separated by commas) to be displayed in the tooltips")]
        public string ToolTipTemplate
        {
            get { return _ToolTipTemplate; }
            set { _ToolTipTemplate = value; }
        }
        /// <summary>
        /// Either a plain column name whose value fills the box below the map, or a template with
        /// '{Field}' placeholders filled from every visible list field. '/style=' appends CSS to
        /// the box and '/right' puts it beside the map; '/style=' is split off first and takes the
        /// rest of the text, so 'Notes/right/style=color:blue' works while
        /// 'Notes/style=color:blue/right' puts '/right' into the CSS.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Info Box Column Name"), WebDescription("Enter the List column name to be displayed in the info box below the map")]
        public string InfoBoxColumn
        {
            get { return _InfoBoxColumn; }
            set { _InfoBoxColumn = value; }
        }
        /// <summary>
        /// 0 hides the info box, and together with ShowDetailsView then adds a '(Details..)' link
        /// to each bubble instead. With '/right' in InfoBoxColumn the value is used as the box's
        /// width while the map height sets its height.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Info Box Window Height"), WebDescription("Enter the Info Box Window Height in pixels")]
        public int InfoBoxHeight
        {
            get { return _InfoBoxHeight; }
            set { _InfoBoxHeight = value; }
        }
        /// <summary>
        /// Drives three map options at once: draggable, scrollwheel and, inverted,
        /// disableDefaultUI, so false gives a static map without controls.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Interactive Map"), WebDescription("turn on/off the map controls")]
        public bool Interactive
        {
            get { return _Interactive; }
            set { _Interactive = value; }
        }
        /// <summary>
        /// Registers the embedded FullScreenControl.js and pushes a FullScreenControl into the
        /// map's top-right control slot.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Full Screen Option"), WebDescription("either enable or disable the Fullscreen option")]
        public bool FullScreen
        {
            get { return _FullScreen; }
            set { _FullScreen = value; }
        }
        /// <summary>
        /// Only takes effect when ListName holds more than one list: true shows a postback
        /// drop-down and maps just the selected list, false overlays every listed list on one map.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Show List Combo"), WebDescription("either use combo box for selecting a list or overlay all lists")]
        public bool ShowListCombo
        {
            get { return _ShowListCombo; }
            set { _ShowListCombo = value; }
        }
        /// <summary>
        /// With InfoBoxHeight 0, adds a link to the list's display form with the item's identity to
        /// each bubble; with a visible info box, wraps the bubble text in a link that fills the box
        /// instead.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Show Details View Link"), WebDescription("add a link to the Info Bubble pointing to the detail view page")]
        public bool ShowDetailsView
        {
            get { return _ShowDetailsView; }
            set { _ShowDetailsView = value; }
        }
        /// <summary>
        /// Semicolon-separated definitions in the form 'Field|Caption=Default:Width' with an
        /// optional prefix. '@' makes a drop-down matched with Eq; no prefix a text box matched
        /// with Contains; '$Field' a text box whose value is geocoded to recenter the map;
        /// '$Field=value' a hidden fixed filter, where '{name}' takes the value from the query
        /// string or a connected field. A 'filter' query parameter replaces this value, and at most
        /// ten definitions get controls.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Search Filter(s)"), WebDescription("Enter the List column name(s) for interactive searching")]
        public string SearchFilter
        {
            get { return _SearchFilter; }
            set { _SearchFilter = value; }
        }
        /// <summary>
        /// The member name is upper-cased into the google.maps.MapTypeId constant used in the map
        /// options.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Map Type"), WebDescription("Select a map type")]
        public MapTypes MapType
        {
            get { return _MapType; }
            set { _MapType = value; }
        }
        /// <summary>
        /// Appended as '&amp;language=' to the Maps API script URL when not empty.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Map Language"), WebDescription("optionally enter the desired system locale")]
        public string Language
        {
            get { return _Language; }
            set { _Language = value; }
        }
        /// <summary>
        /// Written after the map; '{now}' is replaced with the server's current time in long time
        /// format.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Footer Text"), WebDescription("optionally enter the desired text below the web part")]
        public string Footer
        {
            get { return _Footer; }
            set { _Footer = value; }
        }
        /// <summary>
        /// Lookup order for the Maps key: a 'key=' option wins, then a 'googlekey' query parameter,
        /// then this property, then the AE_GoogleMapsKey app setting. The key is URL-encoded into
        /// the script URL.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Google API Key"), WebDescription("Enter your Google API key for this web site")]
        public string GoogleAPIKey
        {
            get { return _GoogleAPIKey; }
            set { _GoogleAPIKey = value; }
        }
        /// <summary>
        /// Pipe-separated 'name=value' pairs, e.g. 'zoom=12|radius=2000|trace=1'.
        /// CreateChildControls reads them with case-insensitive names and ignores unknown names,
        /// while OnInit searches the raw text for 'IE10=0' before that parsing happens.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Options"), WebDescription("Enter additional web part options as needed")]
        public string Options
        {
            get { return _Options; }
            set { _Options = value; }
        }
        #endregion
        #region "Product Activation"
        /// <summary>
        /// Dash-separated key checked in OnPreRender. When empty, the AEGM and AEWB app settings,
        /// then a License.txt file in the feature folder, then for tiles an 'lk' query parameter
        /// are tried in that order.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("License Key"), WebDescription("Enter your Product License Key")]
        public string LicenseKey
        {
            get { return _LicenseKey; }
            set { _LicenseKey = value; }
        }
        /// <summary>
        /// Not shown in the tool pane. Set to the current time on the first render outside tiles,
        /// saved when a web part manager is present, and used to count the 30-day evaluation when
        /// no license key is found.
        /// </summary>
        [WebBrowsable(false), Personalizable, WebDisplayName("Install Date")]
        public DateTime InstallDate
        {
            get { return _InstallDate; }
            set { _InstallDate = value; }
        }
        #endregion
        #endregion

        // Variables
        #region "Variables"
        // Properties
        #region "Properties"
        // General
        #region "General"
        // WebPart base properties
        protected string _SiteName = "";
        protected string _ListName = "";
        protected string _ViewName = "";
        /// <summary>
        /// Defaults used until a property is set: a 300 by 300 pixel map at zoom 1.
        /// </summary>
        protected int _MapWidth = 300;
        protected int _MapHeight = 300;
        protected int _Zoom = 1;
        protected string _MapCenter = "";
        protected string _KMLoverlay = "";
        /// <summary>
        /// Default icon; the marker loop emits no icon option for 'red', so Google's standard
        /// marker is drawn.
        /// </summary>
        protected string _IconType = "red";
        protected string _IconDirectory = "";
        protected string _IconColumn = "";
        protected string _MarkerColumn = "";
        protected string _InfoBubbleTemplate = "";
        /// <summary>
        /// Default bubble size in pixels, turned into the div's CSS and the InfoWindow maxWidth.
        /// </summary>
        protected int _InfoBubbleHeight = 75;
        protected int _InfoBubbleWidth = 225;
        protected bool _InfoBubbleClose = true;
        protected string _ToolTipTemplate = "";
        protected string _InfoBoxColumn = "";
        protected int _InfoBoxHeight = 100;
        protected bool _Interactive = true;
        protected bool _FullScreen = false;
        protected bool _ShowListCombo = false;
        protected bool _ShowDetailsView = false;
        protected string _SearchFilter = "";
        /// <summary>
        /// Names are upper-cased into google.maps.MapTypeId constants by the switch in OnPreRender;
        /// a member without a case there emits no map type name.
        /// </summary>
        public enum MapTypes { roadmap, satellite, terrain, hybrid };
        protected MapTypes _MapType = MapTypes.roadmap;
        protected string _Language = "";
        protected string _Footer = "";
        protected string _GoogleAPIKey = "";
        protected string _Options = "";
        #endregion
        #region "Product Activation"
        // Trial & Product activation
        protected string _LicenseKey = "";
        /// <summary>
        /// Stays DateTime.MinValue until OnPreRender sets it, which is how the first render is
        /// detected.
        /// </summary>
        protected DateTime _InstallDate;
        /// <summary>
        /// Static, so its value is shared by every instance in the process and holds whatever the
        /// last license check wrote.
        /// </summary>
        public static string licenseInfo = "";
        #endregion
        #endregion
        // Context Variables
        #region "Context Variables"
        // General
        #region "General"
        // String Buffers
        string lit = "", dmp = "";

        // True Variables
        TextBox[] tbox = new TextBox[10];
        /// <summary>
        /// Filter controls indexed by the filter's position in SearchFilter; a slot stays null when
        /// that position has no control of that kind, so tbox holds only text boxes and combo only
        /// drop-downs. With ten slots, an eleventh filter raises an exception that the try in
        /// CreateChildControls catches and reports in lit.
        /// </summary>
        DropDownList[] combo = new DropDownList[10];
        /// <summary>
        /// One ArrayList per filter position, added for every filter so indexes match sFilter even
        /// for text filters; OnPreRender fills the drop-down ones with distinct column values and
        /// binds them.
        /// </summary>
        ArrayList comboValues = new ArrayList();
        /// <summary>
        /// selListName and selViewName hold the list and view actually used for this request, taken
        /// from the drop-downs or the settings; IDColumn, default ID, is the column compared
        /// between view rows and list items and can be changed by an '/id=' suffix in ListName.
        /// </summary>
        string selViewName = "", selListName = "", lic = "", mapWidth = "", IDColumn = "ID";
        /// <summary>
        /// Set by the 'infobubbleclose' option, where any value but 0 keeps it true; it only adds a
        /// mouseout handler that closes the bubble when bubbles open on hover, unlike the
        /// InfoBubbleClose property.
        /// </summary>
        bool infoBubbleClose = true;
        /// <summary>
        /// Zoom level from the 'zoomonclick' option, inserted unquoted into setZoom when
        /// 'centeronclick=1'.
        /// </summary>
        string zoomOnClick = "";
        /// <summary>
        /// Index of the '$Field' filter whose text is geocoded to recenter the map; -1 means none,
        /// and the last such filter wins when several exist.
        /// </summary>
        int centerFilter = -1;
        string cssStyle = "";
        bool suppressCopyright = true;
        /// <summary>
        /// Zoom applied after a geocoded center filter, set by the 'zoom' option; a non-numeric
        /// option value makes int.TryParse store 0.
        /// </summary>
        int zoomCenterFilter = 8;
        int radius = 5000; // meter = 5 km
        /// <summary>
        /// Size of the window opened by '/!new' bubble fields, placed as text into the window.open
        /// feature list.
        /// </summary>
        string popupWidth = "600", popupHeight = "400";
        /// <summary>
        /// Column names of an optional second coordinate per item, from the 'lat2' and 'lon2'
        /// options, and the icon name for that second marker.
        /// </summary>
        string latitude2 = "", longitude2 = "", pin2 = "blue";
        /// <summary>
        /// connectedIDs is wrapped in commas, e.g. 'ID=3,7' becomes ',3,7,', so a test for
        /// ',&lt;id&gt;,' matches whole IDs only and 3 does not match 13. connectFromTo is only
        /// tested for being non-empty; it turns on lines between consecutive marker pairs.
        /// </summary>
        string connectedIDs = "", connectFromTo = "";
        /// <summary>
        /// javaScript is raw script appended at the end of the map initializer; infoBubble2Template
        /// is a '{Field}' template for the second coordinate's bubble.
        /// </summary>
        string javaScript = "", infoBubble2Template = "";
        /// <summary>
        /// printButton is the caption of a print link and also enables the print function;
        /// rightClick is a '{Field}' template shown in a bubble on right-click.
        /// </summary>
        string printButton = "", rightClick = "";
        /// <summary>
        /// Columns whose values, sorted as strings, order the points joined by route lines.
        /// </summary>
        string routeFromColumn = "", routeToColumn = "";
        /// <summary>
        /// mapID is the per-instance suffix for element ids and script names, assigned in
        /// OnPreRender; pageURL is the request path and query, used for '[url]', detail links and
        /// the reload target.
        /// </summary>
        string mapID = "", pageURL = "";
        /// <summary>
        /// Accumulates '&amp;Field=index' pairs for the selected drop-downs so the automatic reload
        /// keeps the same selections through the query string.
        /// </summary>
        string comboUrlParams = "";
        /// <summary>
        /// CAML from the 'caml' option used when no search filter has a value; the literal
        /// 'defaultview' uses the list's default view schema instead.
        /// </summary>
        string customCaml = "";
        /// <summary>
        /// Raw JavaScript placed after 'styles:' in the map options, so it has to be a valid style
        /// array literal.
        /// </summary>
        string mapStyles = "";
        /// <summary>
        /// Raw script that replaces the whole body of the marker click handler, overriding bubble
        /// and link behaviour.
        /// </summary>
        string customClickHandler = "";
        /// <summary>
        /// Field names parsed from SearchFilter with caption, width and default removed but the '@'
        /// or '$' prefix kept, which later code uses to tell filter kinds apart; sPreset holds each
        /// position's default value or an empty string.
        /// </summary>
        string[] sFilter;
        string[] sPreset;
        #endregion
        #region "False Variables"
        // False properties
        string siteName = "", listName = "", viewName = "", searchFilter = "";
        #endregion
        #endregion
        #region "Connections"
        // Consumers
        string myConnectedField = "";
        IWebPartField myFieldProvider;
        IWebPartRow myRowProvider;
        /// <summary>
        /// Row received from a connected row provider; null when none arrived, which OnPreRender
        /// treats as connected without data.
        /// </summary>
        System.Data.DataRowView myDRV;
        #endregion
        #endregion

        public AEGeoMapper()
        {
            // WebPartExportMode.All makes exported web part files include every personalizable
            // property value.
            this.ExportMode = WebPartExportMode.All;
        }

        /// <summary>
        /// Numbers the maps on one page so each gets distinct ids and script names: each instance's
        /// OnPreRender increments it and RenderContents sets it back to 0. Since all PreRender
        /// calls of a page run before any rendering, two parts on one page get 1 and 2.
        /// </summary>
        [ThreadStatic]
        private static int mapInstanceCounter = 0;

        /// <summary>
        /// Stores the provider's value; a null value leaves myConnectedField empty, which
        /// OnPreRender treats as no filter and no KML from the connection.
        /// </summary>
        private void ReceiveField(object objField)
        {
            if (objField != null)
            {
                myConnectedField = (string)objField;
                dmp += "<li>FieldConsumer=" + myConnectedField;
            }
        }
        /// <summary>
        /// Requests the value at connect time and marks the part as a field consumer even if the
        /// value is empty, which lets the 'suppressempty' option hide all items until a value
        /// arrives.
        /// </summary>
        [ConnectionConsumer("Field", "MyFieldConsumer")]
        public void SetConnectionInterface(IWebPartField fieldProvider)
        {
            myFieldProvider = fieldProvider;
            fieldProvider.GetFieldValue(new FieldCallback(ReceiveField));
            fieldConsumerConnected = true;
            dmp += "<li>FieldConsumer is connected";
        }

        /// <summary>
        /// The direct cast yields null for a null row and throws for any other type; OnPreRender
        /// only reads the row when myDRV is not null.
        /// </summary>
        private void GetRowData(object rowData)
        {
            myDRV = (System.Data.DataRowView)rowData;
            dmp += "<li>GetRowData";
        }
        /// <summary>
        /// Stores the provider and asks it for the current row through GetRowData; a null provider
        /// leaves myDRV null.
        /// </summary>
        [ConnectionConsumer("RowProvider", "MyRowConsumer")]
        public void SetConnectionInterface(IWebPartRow provider)
        {
            dmp += "<li>SetConnectionInterface";
            myRowProvider = provider;
            if (myRowProvider != null)
            {
                myRowProvider.GetRowData(new RowCallback(GetRowData));
            }
        }

        /// <summary>
        /// Makes text fit inside a double-quoted JavaScript string in the generated script: each
        /// double quote gets a backslash and line breaks become &lt;br&gt;. CR LF is replaced
        /// before lone CR and LF, so a Windows line ending gives one &lt;br&gt;, not two.
        /// </summary>
        private string jsStringCheck(string s)
        {
            s = s.Replace("\"", "\\\"");
            s = s.Replace("\r\n", "<br>");
            s = s.Replace("\r", "<br>");
            s = s.Replace("\n", "<br>");
            return s;
        }

        // User Control Definitions
        #region "User Control Definitions"
        public override EditorPartCollection CreateEditorParts()
        {
            // Adds one editor part whose ID is derived from this web part's ID, which keeps it
            // distinct when several instances share a page.
            ArrayList editors = new ArrayList();
            MyEditor editor = new MyEditor();
            editor.ID = this.ID + "_editorPart";
            editors.Add(editor);
            return new EditorPartCollection(editors);
        }

        /// <summary>
        /// Created in CreateChildControls only when several lists or views are configured, so they
        /// stay null otherwise; hasListCombo and hasViewCombo record whether several names were
        /// given and guard every access.
        /// </summary>
        System.Web.UI.WebControls.DropDownList ViewCombo;
        System.Web.UI.WebControls.DropDownList ListCombo;
        bool hasViewCombo, hasListCombo;
        /// <summary>
        /// Names split from the list and view settings; Lnames[0] is the default list and Vnames[0]
        /// the default view.
        /// </summary>
        string[] Lnames;
        string[] Vnames;
        /// <summary>
        /// Records the chosen list; OnPreRender reads ListCombo.SelectedValue again and also splits
        /// a ':View' suffix from it.
        /// </summary>
        private void ListCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            selListName = ListCombo.SelectedValue;
        }
        /// <summary>
        /// 'all' means no view filter, so it becomes empty; viewChanged makes OnPreRender rebind
        /// the filter drop-downs on this postback, since their values depend on the view.
        /// </summary>
        private void ViewCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            selViewName = ViewCombo.SelectedValue;
            if (selViewName == "all")
            {
                selViewName = "";
            }
            viewChanged = true;
        }
        /// <summary>
        /// Set by any filter drop-down change; OnPreRender then ignores a connected row so the
        /// filtered list is mapped instead.
        /// </summary>
        protected void ComboFilter_Changed(object sender, EventArgs e)
        {
            if (trace) dmp += "<li>Combo changed";
            filterSubmitted = true;
        }
        #endregion

        /// <summary>
        /// Nothing runs, not even base.OnInit, when the query string has AEdisabled=1 or the title
        /// ends with '/disabled', the same test CreateChildControls uses for isDisabled.
        /// </summary>
        protected override void OnInit(System.EventArgs e)
        {
            if ( (Page.Request.QueryString["AEdisabled"] == "1") || (Title.EndsWith("/disabled")) ) return;
            dmp += "<li><b>OnInit</b>";
            try
            {
                // The lowered user agent can be replaced by a 'useragent' query parameter; a
                // request without a user agent makes ToLower throw, which the catch records in
                // dmp.
                string uagent = HttpContext.Current.Request.UserAgent.ToLower();
                string AEUA = HttpContext.Current.Request.QueryString["useragent"];
                if (!string.IsNullOrEmpty(AEUA)) uagent = AEUA;
                dmp += "<br>UA=" + HttpUtility.HtmlEncode(uagent);
                // Agents without 'chrome/' get an X-UA-Compatible meta tag asking for the latest
                // document mode, unless the raw Options text contains 'IE10=0'.
                if ((!uagent.Contains("chrome/")) && (!_Options.Contains("IE10=0")))
                {
                    dmp += "<br>setting Edge Mode..";
                    HtmlMeta UAMeta = new HtmlMeta();
                    UAMeta.HttpEquiv = "X-UA-Compatible";
                    UAMeta.Content = "IE=edge";
                    // Inserted at index 0 so it comes first in the page head.
                    Page.Header.Controls.AddAt(0, UAMeta);
                }
            }
            catch (Exception ux) { dmp += "<li>UserAgent Error:" + ux.Message; }
            base.OnInit(e);
        }

        /// <summary>
        /// Per-request flags set while parsing options and the query string in CreateChildControls
        /// or during OnPreRender, and read by the later stages.
        /// </summary>
        bool wpEditing;
        bool trace;
        bool mapOK, viewChanged;
        bool showRandomItem, infoBubbleOnHover, infoBubbleDisablePan;
        bool centerOnClick, fulltrace;
        /// <summary>
        /// isDisabled is computed in CreateChildControls and checked first in OnPreRender and
        /// RenderContents; suppressIfEmpty comes from 'suppressempty' and useSessionState from
        /// 'sessionstate'.
        /// </summary>
        bool isDisabled, fieldConsumerConnected, suppressIfEmpty, useSessionState;
        int SPVersion;
        /// <summary>
        /// Seconds between automatic page reloads from the 'refresh' option; 0 means no reload.
        /// </summary>
        int pageReload;
        bool filterSubmitted;
        int SPBuild;
        bool isTile, isSPFx;
        /// <summary>
        /// Stays 0 until a key or the evaluation period passes the check; the code only ever
        /// compares it with 0.
        /// </summary>
        int Licensed;
        /// <summary>
        /// Reads the Options and query string into fields, registers the Maps API script and helper
        /// resources, and adds the optional view and list drop-downs, filter controls and filter
        /// button inside a grey paragraph above the map. OnPreRender reads these controls and
        /// fields, and RenderContents calls EnsureChildControls before rendering them; a disabled
        /// part returns before adding any control.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Same switch as OnInit; when true, no control is created and the later stages return
            // immediately.
            isDisabled = (Page.Request.QueryString["AEdisabled"] == "1") || (Title.EndsWith("/disabled"));
            if (isDisabled) return;
            dmp += "<li><b>CreateChildControls</b>";
            base.CreateChildControls();

            // A 'wp' query parameter marks a tile rendering, which skips the web part manager,
            // install-date and evaluation logic; a non-empty 'ifr' parameter forces full width.
            isTile = HttpContext.Current.Request.QueryString["wp"] != null;
            isSPFx = Page.Request.QueryString["ifr"] != null && Page.Request.QueryString["ifr"] != "";

            // aetrace=1 gives the trace log, aetrace=2 also the per-field dump of the info box
            // loop; a 'trace' option below replaces both flags.
            trace = (Page.Request.QueryString["aetrace"] == "1");
            fulltrace = (Page.Request.QueryString["aetrace"] == "2");
            string sCaption = "";
            string parameter = "";
            // Key precedence so far: 'googlekey' query parameter, then the property, then the
            // AE_GoogleMapsKey app setting; a 'key' option parsed below overrides all of them.
            string googleKey = _GoogleAPIKey;
            if (HttpContext.Current.Request.QueryString["googlekey"] != null)
                googleKey = HttpContext.Current.Request.QueryString["googlekey"];
            if (string.IsNullOrEmpty(googleKey)) googleKey = ConfigurationSettings.AppSettings["AE_GoogleMapsKey"];

            // Options
            foreach (string option in _Options.Split('|'))
            {
                // Splits at the first '=' only, so values may contain '=' (e.g.
                // 'caml=<Where>...'); an entry without '=' or starting with '=' gets an empty
                // value. Example: 'zoom=12' gives key 'zoom' and value '12'.
                string key = option, value = "";
                int pos = key.IndexOf("=");
                if (pos > 0)
                {
                    value = key.Substring(pos + 1);
                    key = key.Substring(0, pos);
                }
                // Names are matched lower-cased but values are kept as typed; flags turn on only
                // for the exact value '1'.
                switch(key.ToLower())
                {
                    case "random": showRandomItem = (value == "1"); break;
                    case "infobubbleonhover": infoBubbleOnHover = (value == "1"); break;
                    case "infobubbleclose": infoBubbleClose = (value != "0"); break;
                    case "infobubbledisablepan": infoBubbleDisablePan = (value == "1"); break;
                    case "centeronclick": centerOnClick = (value == "1"); break;
                    case "zoomonclick": zoomOnClick = value; break;
                    // int.TryParse writes 0 to its output on failure, so a non-numeric 'zoom',
                    // 'radius' or 'refresh' value replaces the default with 0 rather than keeping
                    // it.
                    case "zoom": int.TryParse(value, out zoomCenterFilter); break;
                    case "radius": int.TryParse(value, out radius); break;
                    case "filterbutton": sCaption = value; break;
                    case "copyright": suppressCopyright = (value == "0"); break;
                    case "popupwidth": popupWidth = value; break;
                    case "popupheight": popupHeight = value; break;
                    case "lat2": latitude2 = value; break;
                    case "lon2": longitude2 = value; break;
                    case "pin2": pin2 = value; break;
                    case "infobubble2": infoBubble2Template = value; break;
                    case "connect": connectFromTo = value; break;
                    case "suppressempty": suppressIfEmpty = (value == "1"); break;
                    case "javascript": javaScript = value; break;
                    case "sessionstate": useSessionState = (value == "1"); break;
                    case "print": printButton = value; break;
                    case "rightclick": rightClick = value; break;
                    case "routefrom": routeFromColumn = value; break;
                    case "routeto": routeToColumn = value; break;
                    case "refresh": int.TryParse(value, out pageReload); break;
                    case "caml": customCaml = value; break;
                    case "parameter": parameter = value; break;
                    case "key": googleKey = value; break;
                    case "styles": mapStyles = value; break;
                    case "clickhandler": customClickHandler = value; break;
                    case "css": cssStyle = value; break;
                    // Overrides the query-string trace: 'trace=1' gives the log, 'trace=2' the
                    // full dump, and 'trace=0' turns both off.
                    case "trace":
                        trace = (value == "1");
                        fulltrace = (value == "2");
                        break;
                }
                dmp += "<li>Option " + key + "=" + value;
            }
            // The full dump needs the ordinary trace flag too, since most dmp writes test only
            // trace.
            if (fulltrace) trace = true;

            // The farm's major version selects the layouts path for the license file and the user
            // profile links, and with the build number it takes part in the license check.
            SPVersion = Microsoft.SharePoint.Administration.SPFarm.Local.BuildVersion.Major;
            SPBuild = Microsoft.SharePoint.Administration.SPFarm.Local.BuildVersion.Build;
            if (trace) dmp += "<li>SP Version=" + SPVersion + "|Build=" + SPBuild + "<li>Postback=" + Page.IsPostBack;

            // Sets the CSS classes on the web part's outer element.
            CssClass = "AEGM AEWebpart";

            // initialize map
            string mapURL = ConfigurationSettings.AppSettings["AEGM_MapsURL"];
            // The 'parameter' option replaces the default 'v=3' query entirely, so it must carry
            // its own version if one is wanted; language and key are appended after it. Example:
            // parameter 'v=weekly' and key K give '...js?v=weekly&key=K'.
            if (string.IsNullOrEmpty(mapURL)) mapURL = "https://maps.googleapis.com/maps/api/js";
            if (string.IsNullOrEmpty(parameter)) mapURL += "?v=3";
            else mapURL += "?" + parameter;
            if (!string.IsNullOrEmpty(_Language)) mapURL += "&language=" + _Language;
            if (!string.IsNullOrEmpty(googleKey)) mapURL += "&key=" + HttpUtility.UrlEncode(googleKey);

            // Google API script
            ClientScriptManager cs = Page.ClientScript;
            // The key is fixed, so with several instances on a page the Maps API script and
            // AEdoMail are registered once. AEdoMail raises each character code by one before
            // opening a mailto: address, the reverse of the lowering done when '[mailto:...]'
            // values are rendered in bubbles.
            String csname2 = "AEGMapper_AEdoMail";
            Type cstype = GetType();
            if (!cs.IsClientScriptBlockRegistered(cstype, csname2))
            {
                String cstext2 = "<script src='" + mapURL + "' type='text/javascript'></script>\n";
                cstext2 += "<script type='text/javascript'>\n";
                cstext2 += "function AEdoMail(s) {\n";
                cstext2 += "var realAdr = '';\n";
                cstext2 += " for(i=0;i<s.length;i++) {;\n";
                cstext2 += "   nextchar = s.charCodeAt(i);\n";
                cstext2 += "   nextchar++;\n";
                cstext2 += "   realAdr += String.fromCharCode(nextchar);\n";
                cstext2 += " }\n";
                cstext2 += " document.location.href = 'mailto:' + realAdr;\n";
                cstext2 += "}\n";
                cstext2 += "</script>\n";
                cs.RegisterClientScriptBlock(cstype, csname2, cstext2);
            }

            // add marker script if used
            if (!string.IsNullOrEmpty(_MarkerColumn))
            {
                // The MarkerWithLabel class used by the generated script comes from this embedded
                // resource, so it is registered only when labels are configured.
                this.Page.ClientScript.RegisterClientScriptResource(this.GetType(), "AEGeoMapperWebpart.markerwithlabel_packed.js");
            }
            if (_FullScreen)
            {
                this.Page.ClientScript.RegisterClientScriptResource(this.GetType(), "AEGeoMapperWebpart.FullScreenControl.js");
            }

            // Property values are copied so query parameters can override them for one request
            // without changing stored settings; the short names site, list and view are read last
            // and win over the AEGM-prefixed ones.
            siteName = _SiteName;
            listName = _ListName;
            viewName = _ViewName;
            if (HttpContext.Current.Request.QueryString["AEGMSitename"] != null)
                siteName = HttpContext.Current.Request.QueryString["AEGMSitename"];
            if (HttpContext.Current.Request.QueryString["AEGMListname"] != null)
                listName = HttpContext.Current.Request.QueryString["AEGMListname"];
            if (HttpContext.Current.Request.QueryString["AEGMViewname"] != null)
                viewName = HttpContext.Current.Request.QueryString["AEGMViewname"];
            if (HttpContext.Current.Request.QueryString["site"] != null)
                siteName = HttpContext.Current.Request.QueryString["site"];
            if (HttpContext.Current.Request.QueryString["list"] != null)
                listName = HttpContext.Current.Request.QueryString["list"];
            if (HttpContext.Current.Request.QueryString["view"] != null)
                viewName = HttpContext.Current.Request.QueryString["view"];

            // Example: 450 gives '450px'; 0 or an 'ifr' parameter gives '100%'.
            mapWidth = _MapWidth + "px";
            if (_MapWidth == 0) mapWidth = "100%";
            if (isSPFx) mapWidth = "100%";

            // Any exception while building the controls ends this block and is shown through lit;
            // controls added before the exception stay on the page.
            try // Combo
            {
                char[] sep = { ',', ';' };
                if (!string.IsNullOrEmpty(listName))
                {
                    string LLIDlistname = listName;
                    // Example: 'Stores;Depots/id=StoreNo' sets IDColumn to StoreNo and leaves
                    // 'Stores;Depots', which splits into two list names.
                    if (LLIDlistname.Contains("/id="))
                    {
                        int idpos = LLIDlistname.IndexOf("/id=");
                        IDColumn = LLIDlistname.Substring(idpos + 4);
                        LLIDlistname = LLIDlistname.Substring(0, idpos);
                    }
                    Lnames = LLIDlistname.Split(sep);
                    // Several list names lead either to a drop-down when ShowListCombo is on, or
                    // to all lists being overlaid in OnPreRender.
                    hasListCombo = Lnames.Length > 1;
                    if (hasListCombo && _ShowListCombo)
                    {
                        ListCombo = new DropDownList();
                        ListCombo.ID = "AEGmdLC";
                        // Item value equals its text; a name such as 'Stores:Open' is later split
                        // so the part after ':' is used as the view.
                        for (int x = 0; x <= Lnames.Length - 1; x++)
                            ListCombo.Items.Add(new ListItem(Lnames[x], Lnames[x]));
                        // Selecting a list posts back immediately; view state keeps the selection
                        // across postbacks.
                        ListCombo.AutoPostBack = true;
                        ListCombo.EnableViewState = true;
                        ListCombo.SelectedIndexChanged += new EventHandler(ListCombo_SelectedIndexChanged);
                        this.Controls.Add(ListCombo);
                    }
                }
                string viewTitle = "View";
                if (!string.IsNullOrEmpty(viewName))
                {
                    string viewname = viewName;
                    // Example: 'Open;Closed;all|Status' gives the label 'Status' and the view
                    // names Open, Closed and all.
                    if (viewname.Contains("|"))
                    {
                        int vpos = viewname.IndexOf("|");
                        viewTitle = viewname.Substring(vpos + 1);
                        viewname = viewname.Substring(0, vpos);
                    }
                    Vnames = viewname.Split(sep);
                    // A single view needs no drop-down; OnPreRender then uses Vnames[0].
                    hasViewCombo = Vnames.Length > 1;
                }
                searchFilter = _SearchFilter;
                // A 'filter' query parameter replaces the configured SearchFilter for this
                // request.
                if (HttpContext.Current.Request.QueryString["filter"] != null) // pass a search filter in the URL
                    searchFilter = HttpContext.Current.Request.QueryString["filter"];
                if ((!string.IsNullOrEmpty(searchFilter)) || (hasViewCombo))
                {
                    // The filter bar takes the map's width so it lines up above it.
                    this.Controls.Add(new LiteralControl("<p style='background-color:#ececec; width:" + mapWidth + "; padding-left:2px; margin-top:5px; margin-bottom:1px'>"));
                    if (hasViewCombo)
                    {
                        Label label2 = new Label();
                        label2.Text += viewTitle + ":&nbsp;";
                        this.Controls.Add(label2);
                        ViewCombo = new DropDownList();
                        ViewCombo.ID = "AEGmdVC";
                        for (int x = 0; x <= Vnames.Length - 1; x++)
                            ViewCombo.Items.Add(new ListItem(Vnames[x], Vnames[x]));
                        ViewCombo.AutoPostBack = true;
                        ViewCombo.SelectedIndexChanged += new EventHandler(ViewCombo_SelectedIndexChanged);
                        this.Controls.Add(ViewCombo);
                    }
                    if (!string.IsNullOrEmpty(searchFilter))
                    {
                        // Both arrays come from the same split and are overwritten per position
                        // below: sFilter with the bare field name and prefix, sPreset with the
                        // default value.
                        sFilter = searchFilter.Split(';');
                        sPreset = searchFilter.Split(';');
                        for (int x = 0; x < sFilter.Length; x++)
                        {
                            if (trace) dmp += "<li>adding Filter:" + sFilter[x];
                            Label label1 = new Label();
                            // Every control after the first in the bar gets two spaces in front of
                            // its label.
                            if ((x > 0) || hasViewCombo)
                                label1.Text = "&nbsp;&nbsp;";
                            string ss = sFilter[x];
                            // '$Field=value' is a fixed filter with no visible control or caption.
                            bool hidden = (ss.StartsWith("$") && ss.Contains("="));
                            string colWidth = "";
                            // Parsing order defines the syntax '@Field|Caption=Default:Width'.
                            // Example: '@Region|Area=North:120' gives width 120, default North,
                            // caption Area and field '@Region'. The width split runs first and
                            // takes everything after the first ':'.
                            if (ss.Contains(":"))
                            {
                                int startL = ss.IndexOf(":");
                                colWidth = ss.Substring(startL + 1);
                                ss = ss.Substring(0, startL);
                            }
                            string defaultValue = "";
                            if (ss.Contains("=") && !ss.StartsWith("$"))
                            {
                                int startL = ss.IndexOf("=");
                                defaultValue = ss.Substring(startL + 1);
                                ss = ss.Substring(0, startL);
                            }
                            string fCaption = ss;
                            if (ss.StartsWith("@"))
                                fCaption = fCaption.Substring(1);
                            else if (ss.StartsWith("$") && !ss.Contains("="))
                            {
                                // '$Field' without '=' marks the text box whose content is
                                // geocoded to center the map; the CAML builder skips it.
                                centerFilter = x;
                                fCaption = fCaption.Substring(1);
                            }
                            if (ss.Contains("|"))
                            {
                                int startL = ss.IndexOf("|");
                                fCaption = ss.Substring(startL + 1);
                                ss = ss.Substring(0, startL);
                            }
                            // Stored with the '@' or '$' prefix still in place so OnPreRender can
                            // tell the filter kinds apart.
                            sFilter[x] = ss;
                            sPreset[x] = defaultValue;
                            if (hidden == false) label1.Text += fCaption + ":&nbsp;";
                            this.Controls.Add(label1);
                            // Added for every filter, not only drop-downs, to keep indexes aligned
                            // with sFilter.
                            comboValues.Add(new ArrayList());
                            if (ss.StartsWith("@"))
                            {
                                combo[x] = new DropDownList();
                                combo[x].ID = "AEGMcombo" + x;
                                // Controls post back on change only when no filter button is
                                // configured; with a button, all filter values are submitted
                                // together when it is pressed.
                                combo[x].AutoPostBack = (string.IsNullOrEmpty(sCaption));
                                combo[x].SelectedIndexChanged += new EventHandler(ComboFilter_Changed);
                                if (colWidth != "")
                                    combo[x].Width = int.Parse(colWidth);
                                combo[x].EnableViewState = true;
                                // preselect field
                                ss = ss.Substring(1);
                                string cpname = "";
                                if (HttpContext.Current.Request.QueryString[ss] != null)
                                    cpname = HttpContext.Current.Request.QueryString[ss];
                                if (!string.IsNullOrEmpty(cpname))
                                {
                                    int spn = -1;
                                    int.TryParse(cpname, out spn);
                                    if (spn >= 0)
                                        combo[x].SelectedIndex = spn;
                                }
                                else if ((defaultValue != "") && (!this.Page.IsPostBack))
                                {
                                    // The default is applied only on the first load; on postbacks
                                    // view state keeps the user's choice. OnPreRender also skips
                                    // items that do not match these presets on the first load.
                                    combo[x].SelectedValue = defaultValue;
                                    if (trace) dmp += "<li>Filter Preset=" + defaultValue;
                                }
                                this.Controls.Add(combo[x]);
                            }
                            else
                            {
                                if (hidden == false)
                                {
                                    // Hidden fixed filters get no text box, so tbox stays null at
                                    // their positions.
                                    tbox[x] = new TextBox();
                                    tbox[x].AutoPostBack = (string.IsNullOrEmpty(sCaption));
                                    tbox[x].CssClass = "ms-input";
                                    // Default width of 12 characters, replaced by a ':Width'
                                    // value.
                                    tbox[x].Columns = 12;
                                    if (colWidth != "")
                                        tbox[x].Columns = int.Parse(colWidth);
                                    this.Controls.Add(tbox[x]);
                                }
                            }
                        }
                        // add button control
                        if (!string.IsNullOrEmpty(sCaption))
                        {
                            this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
                            // The button has no click handler; its postback alone makes
                            // OnPreRender read the filter values again.
                            Button NewButton = new Button();
                            NewButton.ID = "AEGMFilterButton";
                            NewButton.Text = " " + sCaption + " ";
                            NewButton.CssClass = "UserButton AEGMbutton";
                            this.Controls.Add(NewButton);
                        }
                    }
                    this.Controls.Add(new LiteralControl("</p>"));
                }
            }
            catch (Exception ex)
            {
                // lit is the HTML written in RenderContents, so the error appears where the map
                // would be.
                lit += "Error CreateChildControls:" + ex.Message;
            }
        }

        // Web part events
        #region "Event Overrides"
        protected override void OnPreRender(EventArgs e)
        {
            // Does the main work: checks the license, reads the connected row and the list items,
            // builds filter CAML, collects coordinates and texts into parallel arrays, fills the
            // filter drop-downs, chooses center and zoom, then writes the map script and container
            // HTML into lit. A failed license or list step returns early or leaves mapOK false,
            // which also keeps RenderContents from drawing the filter controls.
            if (isDisabled) return;
            if (trace) dmp += "<li><b>OnPreRender</b>";
            if (!isTile)
            {
                bool WPmanag = false;
                try
                {
                    // Edit mode makes the filter drop-downs rebind on every request; a missing or
                    // failing manager only disables that and the saving of InstallDate.
                    WebPartManager wpm = WebPartManager.GetCurrentWebPartManager(this.Page);
                    WPmanag = (wpm != null);
                    if (WPmanag)
                    {
                        if (wpm.DisplayMode == WebPartManager.EditDisplayMode)
                            wpEditing = true;
                    }
                }
                catch (Exception ex) { lit += "<br>Web Part Manager:" + ex.Message; };
                // First render: stamps the install date that starts the 30-day evaluation.
                if (InstallDate == DateTime.MinValue)
                {
                    InstallDate = DateTime.Now;
                    // Marks personalization changed so the new InstallDate is saved; without a
                    // manager it is only kept for this request.
                    if (WPmanag) this.SetPersonalizationDirty();
                }
            }


            // The first instance on a page gets 'AEGMapperCanv1', the second 'AEGMapperCanv2', and
            // so on.
            mapInstanceCounter++;
            mapID = "AEGMapperCanv" + mapInstanceCounter;
            string boxID = "AEGMapperInfoBox" + mapInstanceCounter;
            bool hasRoute = false;
            ArrayList routeArray = new ArrayList();

            // Key sources in order: property, AEGM app setting, AEWB app setting, License.txt in
            // the feature folder, then the 'lk' query parameter for tiles.
            string lKey = _LicenseKey;
            if (string.IsNullOrEmpty(lKey)) lKey = ConfigurationSettings.AppSettings["AEGM"];
            if (string.IsNullOrEmpty(lKey)) lKey = ConfigurationSettings.AppSettings["AEWB"];
            if (string.IsNullOrEmpty(lKey))
            {
                try
                {
                    // license file:
                    string libf = HttpContext.Current.Server.MapPath("~\\_layouts");
                    // Any '\14' in the mapped layouts path is replaced by the farm's version
                    // folder, the last path segment is dropped and the feature file path appended.
                    // Example: a path 'C:\X\14\TEMPLATE\LAYOUTS' on version 16 becomes
                    // 'C:\X\16\TEMPLATE\Features\AEGeoMapperWebpart\License.txt'.
                    if (SPVersion == 15) libf = libf.Replace(@"\14", @"\15");
                    else if (SPVersion == 16) libf = libf.Replace(@"\14", @"\16");
                    if (trace) dmp += "<li>Feature Folder=" + libf;
                    int len = libf.LastIndexOf(@"\");
                    string licFile = libf.Substring(0, len) + @"\Features\AEGeoMapperWebpart\License.txt";
                    if (trace) dmp += "<br>LicFile=" + licFile;
                    // The whole file becomes the key, so a trailing line break ends up in the last
                    // dash field, where int.Parse accepts surrounding whitespace. A missing file
                    // only shows in the trace and leaves the key empty.
                    StreamReader r = new StreamReader(licFile);
                    lKey = r.ReadToEnd();
                    if (trace) dmp += "<br>LicKey=[" + lKey + "]";
                    r.Close();
                }
                catch (Exception e1) { if (trace) dmp += "<br>License File Read Error:" + e1.Message; }
            }
            // Tiles can carry their key in the 'lk' query parameter when none is configured.
            if ((string.IsNullOrEmpty(lKey)) && (isTile))
            {
                // it is a sharepoint online tile: get the lk param from the query string
                lKey = HttpContext.Current.Request.QueryString["lk"];
            }
            // Without a key, a normal page runs in evaluation mode for 30 days from InstallDate; a
            // tile keeps Licensed at 0, still gets its map, and shows an evaluation banner in
            // RenderContents.
            if ((string.IsNullOrEmpty(lKey)))
            {
                if (!isTile)
                {
                    // TimeSpan.Days counts whole days, so day 30 still passes and day 31 fails.
                    // Example: installed 10 days ago gives '20 days left'.
                    TimeSpan ti = DateTime.Now - _InstallDate;
                    if (ti.Days > 30)
                        lic = "30 day Evaluation period has expired!";
                    else
                    {
                        Licensed = 4;
                        licenseInfo = "30 day Evaluation period: " + (30 - ti.Days) + " days left";
                    }
                }
            }
            else   // decode license key
            {
                try
                {
                    licenseInfo = "";
                    // lic starts as 'Invalid License Key' and is cleared only by a passing check.
                    // The fields are a product code, a version field that must be '2' for AEGM
                    // keys, then maxUsers, days, a type value and a check value; too few or
                    // non-numeric fields throw and give 'License Key Error'.
                    string[] lic2 = lKey.Split(new char[] { '-' });
                    lic = "Invalid License Key";
                    if (((lic2[0] == "AEGM") && (lic2[1] == "2")) || (lic2[0] == "AEWB"))
                    {
                        int maxUsers = int.Parse(lic2[2]);
                        int days = int.Parse(lic2[3]);
                        int purType = int.Parse(lic2[4]);

                        // check SP version against license key
                        if (SPVersion == 16 && SPBuild > 10000 && days < 28130 && purType != 11) 
                        {
                            // On major version 16 farms, keys whose days field is below a fixed
                            // threshold are rejected, with the higher threshold applying when the
                            // build is above 10000; type 11 keys skip this test.
                            lic = "No valid SP 2019 License Key";
                        }
                        else if (SPVersion == 16 && days < 27254 && purType != 11)
                        {
                            lic = "No valid SP 2016 License Key";
                        }
                        else
                        {
                        
                        // The sixth field must equal (maxUsers + days) mod 99; e.g. 10 and 200
                        // give 210 % 99 = 12.
                        int LicChk = (maxUsers + days) % 99;
                        if (LicChk == int.Parse(lic2[5]))
                        {
                            // days is compared with the number of whole days elapsed since a fixed
                            // reference date, so it acts as an absolute end day rather than a
                            // duration.
                            DateTime sets = new DateTime(1951, 10, 17);
                            TimeSpan span = DateTime.Now - sets;
                            int daysused = span.Days;
                            if (daysused <= days)
                            {
                                lic = "";
                                Licensed = 4;
                                // Type 11 keys are licensed but show the remaining days.
                                if (purType == 11)
                                    lic = "Evaluation copy:" + (days - daysused) + " days left";
                            }
                            else
                                lic = "Trial License has expired!";
                        }
                        }

                    }
                }
                catch { lic = "License Key Error"; }
            }

            // With no valid license outside tiles, an evaluation notice is added and nothing else
            // is built; mapOK stays false, so RenderContents shows only the text.
            if ((Licensed == 0) && (!isTile))
            {
                lic += "<br><b><a href='http://www.mapvendor.example/apps/page.asp?Q=5775'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2021 <a href='http://www.mapvendor.example'>MAPVENDOR SOFTWARE</a>)";
                return;
            }
            // 0 means no connected row was handled, 1 that a connected row supplied the single
            // point (its bubble opens at load and its text fills the info box), 2 that a
            // connection existed but gave no usable point, so the center comes from the list or
            // MapCenter.
            int MapItems = 0;
            double lat = 0.0, lon = 0.0, lat2 = 0.0, lon2 = 0.0;
            int addedPoints = 0;
            // TextArray and FileArray accumulate JavaScript assignments to the per-instance Tex
            // and Ref arrays that feed the info box.
            string TextArray = "";
            string FileArray = "";
            // Parallel arrays: index n describes marker n (position, bubble, tooltip, icon, label,
            // right-click bubble). Every path that adds a point pushes to all seven and increments
            // addedPoints, which keeps them aligned for the script loop.
            ArrayList LatArray = new ArrayList();
            ArrayList LonArray = new ArrayList();
            ArrayList PixArray = new ArrayList();
            ArrayList TipArray = new ArrayList();
            ArrayList ToolTipArray = new ArrayList();
            ArrayList MrkArray = new ArrayList();
            ArrayList RtArray = new ArrayList();
            double centerLat = 0.0, centerLon = 0.0;
            // Relative URL including the query string; used by '[url]', detail links and the
            // reload.
            pageURL = HttpContext.Current.Request.Url.PathAndQuery;
            string tipTemplate = _InfoBubbleTemplate;
            tipTemplate = tipTemplate.Replace("[url]", pageURL);
            // A template ending '/popup' makes the details link open in a SharePoint modal dialog;
            // the suffix is removed before the template is split into fields.
            bool popupLink = tipTemplate.EndsWith("/popup");
            if (popupLink) tipTemplate = tipTemplate.Replace("/popup", "");
            char[] fieldSep = { ',', ';' };
            // Commas and semicolons both separate fields, so neither can appear in a prefix or
            // suffix.
            string[] tipFields = tipTemplate.Split(fieldSep);
            string[] toolTipFields = _ToolTipTemplate.Split(fieldSep);
            string infoBoxText = "";
            bool isInfoBox = false, linkToNewForm = false, reportLink = false, isMarkerField = false;
            string markerColumn = _MarkerColumn, markerStyle = "color:black;background-color:white;font-family:verdana,Arial,sans-serif;font-size:10px;font-weight:normal;text-align:center;width:60px;border:1px solid black;white-space:nowrap";
            // Example: 'City/style=color:red;opacity:0.5' gives column City and label CSS
            // 'color:red;opacity:0.5', which is split again into class CSS and inline opacity when
            // the script is written.
            if (markerColumn.Contains("/style="))
            {
                int spos = markerColumn.IndexOf("/style=");
                markerStyle = markerColumn.Substring(spos + 7);
                markerColumn = markerColumn.Substring(0, spos);
            }
            // A 'zoom' query parameter overrides the property; an unparsable value falls back to
            // the property because TryParse writes 0 on failure.
            int cZoom = _Zoom;
            if (HttpContext.Current.Request.QueryString["zoom"] != null)
                if (!int.TryParse(HttpContext.Current.Request.QueryString["zoom"], out cZoom)) cZoom = _Zoom;
            bool autoZoom = false;
            // Example: -5 gives an initial zoom of 5 and a final fitBounds over all markers.
            if (cZoom < 0)
            {
                cZoom = -cZoom;
                autoZoom = true;
            }
            string kmlOverlay = _KMLoverlay;
            bool kmlMgd = false, fldSuppress = false;
            // With the 'sessionstate' option, row IDs stored in the session under 'AELSrows'
            // replace the connected field value. Without session state, reading it throws and the
            // map is not drawn.
            if (useSessionState)
            {
                try
                {
                    string SesConnectedIDs = (string)HttpContext.Current.Session["AELSrows"];
                    if (trace) dmp += "<li>Session Row IDs=" + SesConnectedIDs;
                    if (!string.IsNullOrEmpty(SesConnectedIDs))
                        myConnectedField = SesConnectedIDs;
                }
                catch
                {
                    lit += "<br>Session State Error: Session State must be enabled!";
                    return;
                }
            }
            // A connected value 'ID=3,7' restricts markers to items 3 and 7; any other value is
            // taken as KML overlay URL(s) and lets the map render without list points. When
            // connected with no value and 'suppressempty=1', fldSuppress with an empty ID list
            // hides every item.
            if (!string.IsNullOrEmpty(myConnectedField))
            {
                if (myConnectedField.StartsWith("ID="))
                {
                    connectedIDs = "," + myConnectedField.Substring(3) + ",";
                    fldSuppress = true;
                }
                else
                {
                    kmlOverlay = myConnectedField;
                    kmlMgd = true;
                }
            }
            else if ((fieldConsumerConnected) && (suppressIfEmpty))
                fldSuppress = true;
            if (trace) dmp += "<li>KML=" + kmlOverlay;
            string infoBoxColumn = _InfoBoxColumn;
            string divStyle = "";
            if (infoBoxColumn.Contains("/style="))
            {
                int istart = infoBoxColumn.IndexOf("/style=");
                divStyle = infoBoxColumn.Substring(istart + 7);
                infoBoxColumn = infoBoxColumn.Substring(0, istart);
            }
            bool boxright = false;
            // Six characters is the length of '/right'.
            if (infoBoxColumn.EndsWith("/right"))
            {
                infoBoxColumn = infoBoxColumn.Remove(infoBoxColumn.Length - 6);
                boxright = true;
            }

            // Web Part Connection used?
            if ((myRowProvider != null) && (!filterSubmitted))
            {
                // A connected row is used until a filter drop-down posts back; after that,
                // filterSubmitted makes the list alone drive the map.
                if (trace) dmp += "<li>Web part is connected..";
                PropertyDescriptorCollection pdc = myRowProvider.Schema;
                if (trace) dmp += "<li>PDC=" + (pdc != null) + ";DRV=" + (myDRV != null);
                // Needs both a schema and a row; a provider without a current row sets MapItems to
                // 2.
                if ((pdc != null) && (pdc.Count > 0) && (myDRV != null))
                {
                    MapItems = 1;
                    // DataView has matching row, use the data
                    int i = 0;
                    // Copies of the templates and icon receive this row's values; i walks the
                    // row's cells in the same order as the schema descriptors.
                    string tTemplate = tipTemplate;
                    string tColumn = infoBoxColumn;
                    string tIconType = _IconType;
                    foreach (PropertyDescriptor pd in pdc)
                    {
                        if (trace) dmp += "<li>Selected row ID=" + i;
                        // Null and DBNull cells are skipped, but i still advances below so columns
                        // stay aligned.
                        if ((myDRV.Row[i] != null) && (!(myDRV.Row[i] is System.DBNull)))
                        {
                            // Columns are recognised by display name: Latitude, Longitude,
                            // ZoomLevel and KML have fixed meanings; any other column feeds the
                            // info box, the icon or the templates.
                            switch (pd.DisplayName)
                            {
                                case "Latitude":
                                    lat = Convert.ToDouble(myDRV.Row[i]);
                                    centerLat = lat;
                                    LatArray.Add(lat);
                                    if (trace) dmp += "<li>Lat=" + lat;
                                    break;
                                case "Longitude":
                                    lon = Convert.ToDouble(myDRV.Row[i]);
                                    LonArray.Add(lon);
                                    centerLon = lon;
                                    if (trace) dmp += "<li>Lon=" + lon;
                                    break;
                                case "ZoomLevel":
                                    cZoom = int.Parse(myDRV.Row[i].ToString());
                                    if (trace) dmp += "<li>Zoom=" + cZoom;
                                    break;
                                case "KML":
                                    kmlOverlay = myDRV.Row[i].ToString();
                                    if (kmlOverlay.StartsWith("http") && kmlOverlay.Contains(","))
                                    {
                                        int lpos = kmlOverlay.IndexOf(",");
                                        if (lpos >= 0) kmlOverlay = kmlOverlay.Substring(0, lpos);
                                    }
                                    if (trace) dmp += "<li>KML=" + kmlOverlay;
                                    break;
                                default:
                                    string vv = myDRV.Row[i].ToString();
                                    // Lookup values 'id;#text' are reduced to the text, e.g.
                                    // '12;#Berlin' becomes 'Berlin'.
                                    if (vv.Contains(";#")) vv = vv.Substring(vv.IndexOf(";#") + 2);
                                    if (vv.StartsWith("http") && vv.Contains(","))
                                    {
                                        int lpos = vv.IndexOf(",");
                                        if (lpos >= 0) vv = vv.Substring(0, lpos);
                                    }
                                    // A column named exactly like InfoBoxColumn gives the box text
                                    // directly, one named like IconColumn the icon; others replace
                                    // their '{Name}' placeholder in both the bubble and box
                                    // templates, with date-like values first reformatted to the
                                    // short date pattern.
                                    if (pd.DisplayName == infoBoxColumn)
                                    {
                                        infoBoxText = vv;
                                    }
                                    else if ((!string.IsNullOrEmpty(_IconColumn)) && (pd.DisplayName == _IconColumn))
                                    {
                                        tIconType = vv;
                                    }
                                    else
                                    {
                                        DateTime dt;
                                        if (DateTime.TryParse(vv, out dt))
                                        vv = String.Format("{0:d}", dt);
                                        tTemplate = tTemplate.Replace("{" + pd.DisplayName + "}", vv);
                                        tColumn = tColumn.Replace("{" + pd.DisplayName + "}", vv);
                                    }
                                    break;
                            }
                        }
                        i++;
                    }

                    // A zero latitude or longitude counts as missing, so points exactly on the
                    // equator or prime meridian are not mapped from a connected row.
                    mapOK = ((lat != 0.0) && (lon != 0.0));
                    if (!mapOK)
                    {

                        // The message is only shown when no list is configured, because otherwise
                        // list items can still fill the map.
                        if (string.IsNullOrEmpty(listName))
                            lit += "Latitude and/or Longitude not defined!";
                        if (trace) dmp += "<li>Latitude and/or Longitude not defined!";
                        addedPoints = 0;
                        MapItems = 2; // use map ctr as centerpoint
                    }
                    else
                    {
                        // When a list is also mapped, this point's bubble starts empty; a list
                        // item at the same position later merges its bubble into it through the
                        // duplicate check.
                        if (string.IsNullOrEmpty(listName))
                        {
                            TipArray.Add(jsStringCheck(tTemplate));
                        }
                        else
                        {
                            TipArray.Add("");
                        }
                        // All seven parallel arrays receive an entry so index 0 stays aligned.
                        ToolTipArray.Add("");
                        PixArray.Add(tIconType);
                        MrkArray.Add("");
                        RtArray.Add("");
                        // tColumn differs from infoBoxColumn only when placeholders were replaced,
                        // so the filled template is used when no column matched the box name
                        // exactly.
                        if ((infoBoxText == "") && (tColumn != infoBoxColumn))
                            infoBoxText = tColumn;
                        addedPoints = 1;
                    }
                }
                else
                {
                    MapItems = 2;
                    if (trace) dmp += "<li>connected, no data received";
                }
            }

            // The list branch runs whenever a list is configured, after any connected row, and
            // appends its points to the same arrays.
            if (!string.IsNullOrEmpty(listName))
            {
                SPSite siteCol;
                try
                {
                    siteCol = SPContext.Current.Site;
                    SPWeb site = null;
                    // A site name opens a sub-web of the current site collection, which is
                    // disposed in the finally below; otherwise the context's web is used.
                    if (!string.IsNullOrEmpty(siteName))
                        site = siteCol.OpenWeb(siteName);
                    else
                        site = SPContext.Current.Web;
                    SPList list = null;
                    SPListItemCollection Items = null;
                    try
                    {
                        // The first configured list is the default; with a list drop-down its
                        // selection wins, and 'List:View' picks a view as well.
                        selListName = Lnames[0];
                        if ((hasListCombo) && (_ShowListCombo))
                        {
                            selListName = ListCombo.SelectedValue;
                            int vp = selListName.IndexOf(":");
                            if (vp > 0)
                            {
                                selViewName = selListName.Substring(vp + 1);
                                if (trace) dmp += "<li>ListCombo selViewName=" + selViewName;
                                selListName = selListName.Substring(0, vp);
                            }
                            if (trace) dmp += "<li>ListCombo selectedValue=" + selListName;
                        }
                        if (trace) dmp += "<li>**ListCombo selectedValue=" + selListName + "<br>";
                        // An unknown list name throws, which the catch below reports as
                        // 'Sharepoint List not found!'.
                        list = site.Lists[selListName];
                        if (trace) dmp += "<li>List '" + selListName + "' opened";
                        ArrayList vItems = new ArrayList();
                        int ni = 0;
                        // A view from the list drop-down, the view drop-down or ViewName limits
                        // the items; 'all' or empty disables that.
                        if ((!string.IsNullOrEmpty(viewName)) || (selViewName != ""))
                        {
                            if (selViewName == "") selViewName = Vnames[0];
                            // A view drop-down overrides whatever view was chosen before it.
                            if (hasViewCombo) selViewName = ViewCombo.SelectedValue;
                            if (selViewName == "all") selViewName = "";
                            if (selViewName != "")
                            {
                                // The view is read through a separately opened web, disposed in
                                // the finally.
                                SPWeb web = siteCol.OpenWeb(site.ServerRelativeUrl);
                                try
                                {
                                    SPList vList = web.Lists[selListName];
                                    SPView LView = vList.Views[selViewName];
                                    if (trace) dmp += "<li>View Scope=" + LView.Scope;
                                    SPQuery qry = new SPQuery();
                                    // Only the view's CAML query is copied; the recursive scope
                                    // includes items in folders. The matching rows' IDColumn
                                    // values become vItems, checked against each list item below,
                                    // and ni their count for random selection.
                                    qry.Query = LView.Query;
                                    qry.ViewAttributes = "Scope=\"Recursive\"";
                                    SPListItemCollection vItems2 = vList.GetItems(qry);
                                    ni = vItems2.Count;
                                    if (trace) dmp += "<li>View '" + selViewName + "' opened/Nbr. items=" + ni;
                                    foreach (SPListItem vItem in vItems2)
                                    {
                                        vItems.Add(vItem[IDColumn].ToString());
                                        if (trace) dmp += "<li>View Row:" + vItem[IDColumn].ToString();
                                    }
                                }
                                finally
                                {
                                    if (web != null) web.Dispose();
                                }
                            }
                        }
                        // The numeric base template is used later to pick the identity column for
                        // detail links.
                        int lType = (int)list.BaseTemplate;
                        if (trace) dmp += "<li>List Type=" + lType;
                        // The default view's query supplies the Where and OrderBy merged with the
                        // search filters.
                        string camlMain = list.DefaultView.Query;
                        bool filterNotEmpty = false;
                        // Farms from version 15 on keep layouts pages under '_layouts/15/', which
                        // the user profile links need.
                        string reportPath = "../_layouts/";
                        if (SPVersion >= 15) reportPath = "../_layouts/15/";
                        if (trace)
                        {
                            dmp += "<li>List Items opened:" + list.ItemCount;
                            string cc = camlMain.Replace(">", "&gt;");
                            dmp += "<li>CAML=" + cc.Replace("<", "&lt;");
                        }
                        if (!string.IsNullOrEmpty(searchFilter))
                        {
                            string filterCAML = "";
                            try
                            {
                                int filNbr = 0;
                                // Each filter with a value adds an opening '<And>' plus its
                                // condition; the closing tags are balanced after the loop.
                                for (int sf = 0; sf < sFilter.Length; sf++)
                                {
                                    string strFilter = sFilter[sf];
                                    // Geocoding filters ('$Field' without '=') never restrict the
                                    // query.
                                    if ((!strFilter.StartsWith("$")) || (strFilter.Contains("=")))
                                    {
                                        string strValue = "";
                                        // Text-box filters keep this default Contains match.
                                        string txEq = "Contains";
                                        if (trace) dmp += "<li>Filter " + strFilter + "=";
                                        // Drop-downs match exactly and record their selected index
                                        // for the reload URL.
                                        if (strFilter.StartsWith("@"))
                                        {
                                            strFilter = strFilter.Substring(1);
                                            strValue = combo[sf].SelectedValue;
                                            if (combo[sf].SelectedIndex >= 0)
                                                comboUrlParams += "&" + strFilter + "=" + combo[sf].SelectedIndex;
                                            txEq = "Eq";
                                        }
                                        else if (strFilter.StartsWith("$"))
                                        {
                                            // Fixed filter '$Field=value': a value in braces is
                                            // resolved per request. '{filter}' takes the connected
                                            // field value; '{multifilter...}' the connected value,
                                            // using an In match when it contains ';';
                                            // 'multifilterempty' with no connection drops the
                                            // filter. Any other '{name}' reads the query parameter
                                            // 'name', e.g. '$City={town}' with '?town=Paris'
                                            // filters City = Paris.
                                            strFilter = strFilter.Substring(1);
                                            if (trace) dmp += "<br>External Filter ";
                                            int fl = strFilter.IndexOf("=");
                                            if (fl > 0)
                                            {
                                                strValue = strFilter.Substring(fl + 1);
                                                if (trace) dmp += strValue;
                                                txEq = "Eq";
                                                strFilter = strFilter.Substring(0, fl);
                                                if (strValue.StartsWith("{"))
                                                {
                                                    strValue = strValue.Substring(1);
                                                    strValue = strValue.Replace("}", "");
                                                    if (strValue == "filter")
                                                    {
                                                        if (!string.IsNullOrEmpty(myConnectedField))
                                                            strValue = myConnectedField;
                                                    }
                                                    else if (strValue.StartsWith("multifilter"))
                                                    {
                                                        if (!string.IsNullOrEmpty(myConnectedField))
                                                        {
                                                            strValue = myConnectedField;
                                                            if (strValue.Contains(";"))
                                                                txEq = "In";
                                                        }
                                                        else if (strValue == "multifilterempty")
                                                            strValue = "";
                                                    }
                                                    else
                                                        strValue = HttpContext.Current.Request.QueryString[strValue];
                                                    if (trace) dmp += "<br>Filter value=";
                                                }
                                            }
                                        }
                                        else
                                            strValue = tbox[sf].Text;
                                        if (trace) dmp += strValue;
                                        // Empty values add no condition and do not count toward
                                        // filNbr.
                                        if (!string.IsNullOrEmpty(strValue))
                                        {
                                            filterNotEmpty = true;
                                            filNbr++;
                                            // The display name is translated to the internal name
                                            // CAML needs; an unknown field throws and the catch
                                            // stops the map with 'Search Filter Error'.
                                            string internalName = list.Fields[strFilter].InternalName;
                                            if (txEq == "In")
                                            {
                                                string txInValues = "";
                                                string[] values = strValue.Split(';');
                                                // Each value is XML-escaped; 'A;B' becomes two Value
                                                // elements inside In.
                                                for (int i2 = 0; i2 < values.Length; i2++)
                                                    txInValues += "<Value Type='Text'>" + System.Security.SecurityElement.Escape(values[i2]) + "</Value>";
                                                filterCAML = filterCAML + "<And><In><FieldRef Name='" + internalName + "' /><Values>" + txInValues + "</Values></In>";
                                            }
                                            else
                                                filterCAML = filterCAML + "<And><" + txEq + "><FieldRef Name='" + internalName + "' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(strValue) + "</Value></" + txEq + ">";
                                        }
                                    }
                                }
                                if (trace)
                                {
                                    string fcm = filterCAML.Replace("<", "&lt;");
                                    fcm = fcm.Replace(">", "&gt;");
                                    dmp += "<li>CAML2=" + fcm;
                                }
                                // Removing the last '<And>' and adding filNbr-1 closers balances
                                // the chain. Example with A, B, C: '<And>A<And>B<And>C' becomes
                                // '<And>A<And>BC</And></And>'; a single filter becomes just 'A'.
                                int pp = filterCAML.LastIndexOf("<And>");
                                if (pp > -1)
                                    filterCAML = filterCAML.Remove(pp, 5);
                                for (int n = 0; n < filNbr - 1; n++)
                                    filterCAML += "</And>";
                                if (filterNotEmpty)
                                {
                                    // An existing view condition X is combined with the filter
                                    // chain F as '<Where><And>XF</And></Where>'.
                                    if (camlMain.Contains("<Where>"))
                                    {
                                        int p = camlMain.IndexOf("</Where>");
                                        if (p > -1)
                                        {
                                            int ss = camlMain.IndexOf("<Where>");
                                            string camlAdd = camlMain.Substring(ss, p - ss + 8);
                                            camlAdd = camlAdd.Replace("<Where>", "<And>");
                                            camlAdd = camlAdd.Replace("</Where>", "");
                                            filterCAML = camlAdd + filterCAML + "</And>";
                                        }
                                    }
                                    filterCAML = "<Where>" + filterCAML + "</Where>";
                                    // The default view's OrderBy is appended so filtered items
                                    // keep its sort order.
                                    if (camlMain.Contains("<OrderBy>"))
                                    {
                                        int p = camlMain.IndexOf("</OrderBy>");
                                        if (p > -1)
                                        {
                                            int ss = camlMain.IndexOf("<OrderBy>");
                                            filterCAML += camlMain.Substring(ss, p - ss + 10);
                                        }
                                    }
                                    if (trace)
                                    {
                                        string fcm = filterCAML.Replace("<", "&lt;").Replace(">", "&gt;");
                                        dmp += "<li>CAML3=" + fcm + "<br>";
                                    }
                                    SPQuery qry = new SPQuery();
                                    qry.Query = filterCAML;
                                    qry.ViewAttributes = "Scope=\"Recursive\"";

                                    Items = list.GetItems(qry);
                                }
                            }
                            catch (Exception ex3)
                            {
                                lit += "<br>Search Filter Error: " + ex3.Message;
                                return;
                            }
                        }
                        // Without any filter value, all items are read, or those matched by the
                        // 'caml' option.
                        if (!filterNotEmpty)
                        {
                            if (string.IsNullOrEmpty(customCaml))
                            {
                                Items = list.Items;
                            }
                            else
                            {
                                if (trace) dmp += "<li>Custom CAML=" + customCaml.Replace("<", "&lt;").Replace(">", "&gt;");
                                SPQuery qry = new SPQuery();
                                if (customCaml == "defaultview")
                                    qry.ViewXml = list.DefaultView.SchemaXml;
                                else
                                    qry.Query = customCaml;

                                Items = list.GetItems(qry);
                            }
                        }
                        // Bounding box of all coordinates read. With no coordinates, max stays at
                        // double.MinValue and min at double.MaxValue, whose sum is 0, so the
                        // computed center is 0,0.
                        double maxLat = double.MinValue, maxLon = double.MinValue;
                        double minLat = Double.MaxValue, minLon = Double.MaxValue;
                        // Field presence is checked once, on the first or selected list; overlaid
                        // lists reuse these flags.
                        bool hasLatField = list.Fields.ContainsField("Latitude"),
                             hasLonField = list.Fields.ContainsField("Longitude");
                        if (trace) dmp += "<li>Lon/Lat Fields present";
                        bool hasIconField = false;
                        if (!string.IsNullOrEmpty(_IconColumn))
                            hasIconField = list.Fields.ContainsField(_IconColumn);
                        bool hasInfoColField = false;
                        if (!string.IsNullOrEmpty(infoBoxColumn))
                            hasInfoColField = list.Fields.ContainsField(infoBoxColumn);
                        if (trace) dmp += "<li>Icon Column=" + _IconColumn + "/" + hasIconField;
                        if (!string.IsNullOrEmpty(markerColumn))
                            isMarkerField = list.Fields.ContainsField(markerColumn);
                        if (!string.IsNullOrEmpty(infoBoxColumn))
                            isInfoBox = infoBoxColumn.Contains("{");
                        string detailsViewLink = "";
                        if (_ShowDetailsView)
                        {
                            // Display-form URL prefix; the item's identity value is appended when
                            // a bubble link is built.
                            detailsViewLink = site.Url + "/" + list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=";
                            if (trace) dmp += "<li>detailView=" + detailsViewLink;
                        }
                        int ic = 0;
                        // Without the list drop-down every configured list is overlaid; with it
                        // only the selected one is read.
                        int listNr = Lnames.Length;
                        if (_ShowListCombo) listNr = 1; // use only chosen list
                        if (trace) dmp += "<li>nbr of Lists=" + listNr;
                        int randItem = 0;
                        int rItem = -1;
                        // 'random=1' keeps one randomly chosen located item. ni is the view row
                        // count when a view is used, otherwise the item count; Random.Next(0)
                        // returns 0.
                        if (showRandomItem)
                        {
                            System.Random rn = new Random(DateTime.Now.Millisecond);
                            if (ni == 0) ni = Items.Count; // no view: choose among the items
                            randItem = rn.Next(ni);
                            if (trace) dmp += "<li>Random item selected=" + randItem + " of " + ni;
                        }

                        // Lists after the first are read through list.Items, so view, search
                        // filters and custom CAML apply only to the first.
                        for (int n = 0; n <= listNr - 1; n++)
                        {
                            if (n > 0) { list = site.Lists[Lnames[n]]; Items = list.Items; } // overlay: pass n walks list n
                            foreach (SPListItem i in Items)
                            {
                                if (trace) dmp += "<hr><b>ID=" + i.ID + "</b>";
                                // With fldSuppress, only IDs from the connection pass; an empty
                                // connectedIDs lets none through.
                                if ((!fldSuppress) || (connectedIDs.Contains("," + i.ID + ",")))
                                {
                                    bool processThis = true;
                                    // With a view, only items whose IDColumn value appears among
                                    // the view's rows are processed, compared as strings.
                                    if (!string.IsNullOrEmpty(selViewName))
                                    {
                                        processThis = false;
                                        string listRow = i[IDColumn].ToString();
                                        for (int j = 0; j < vItems.Count; j++)
                                        {
                                            if (listRow == vItems[j].ToString())
                                            {
                                                processThis = true;
                                                break;
                                            }
                                        }
                                    }
                                    if (trace) dmp += "..processing=" + processThis;
                                    // Folder items are skipped.
                                    if (processThis && (i.Folder == null)) // no folders
                                    {
                                        // Collects each drop-down's distinct values from the items
                                        // that passed the query, so the choices reflect the
                                        // current filtering.
                                        if ((!string.IsNullOrEmpty(searchFilter)))
                                        {
                                            if (trace) dmp += "<li>SearchFilter/2 Fill Combos";
                                            for (int f = 0; f < sFilter.Length; f++)
                                            {
                                                string cFilter = sFilter[f];
                                                if (cFilter.StartsWith("@"))
                                                {
                                                    cFilter = cFilter.Substring(1);
                                                    if (trace) dmp += "<li>Combo:" + cFilter;
                                                    // An empty first entry lets the user clear the
                                                    // filter; the later sort keeps it first.
                                                    if ((comboValues[f] as ArrayList).Count == 0)
                                                        (comboValues[f] as ArrayList).Add("");
                                                    if (i[cFilter] != null)
                                                    {
                                                        string comboVal = i[cFilter].ToString();
                                                        // Calculated values look like 'string;#North' and
                                                        // are cut after the first '#', lookups like
                                                        // '3;#North' after ';#'; both give 'North'.
                                                        if (i.Fields[cFilter].Type == SPFieldType.Calculated)
                                                        {
                                                            comboVal = comboVal.Remove(0, comboVal.IndexOf("#") + 1);
                                                        }
                                                        else if (i.Fields[cFilter].Type == SPFieldType.Lookup)
                                                        {
                                                            comboVal = comboVal.Substring(comboVal.IndexOf(";#") + 2);
                                                        }
                                                        if (trace) dmp += " " + comboVal;
                                                        // Linear duplicate check against the collected
                                                        // values; the comparison is case-sensitive.
                                                        bool alreadyInList = false;
                                                        for (int cv = 0; cv < (comboValues[f] as ArrayList).Count; cv++)
                                                        {
                                                            if (comboVal == (string)(comboValues[f] as ArrayList)[cv])
                                                            {
                                                                alreadyInList = true;
                                                                break;
                                                            }
                                                        }
                                                        if (alreadyInList == false)
                                                        {
                                                            if (trace) dmp += "..adding";
                                                            (comboValues[f] as ArrayList).Add(comboVal);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // On the first load an item must equal every preset
                                        // drop-down default to be shown, so the map matches the
                                        // preselected values before any postback.
                                        if ((!string.IsNullOrEmpty(searchFilter)) && (!this.Page.IsPostBack))
                                        {
                                            bool pmatch = true;
                                            if (trace) dmp += "<li>Preset Combo Filter";
                                            for (int f = 0; f < sFilter.Length; f++)
                                            {
                                                string cFilter = sFilter[f];
                                                if ((cFilter.StartsWith("@")) && (sPreset[f] != ""))
                                                {
                                                    cFilter = cFilter.Substring(1);
                                                    if (i[cFilter] != null)
                                                    {
                                                        string cpval = i[cFilter].ToString();
                                                        if (i.Fields[cFilter].Type == SPFieldType.Calculated)
                                                        {
                                                            cpval = cpval.Remove(0, cpval.IndexOf("#") + 1);
                                                        }
                                                        else if (i.Fields[cFilter].Type == SPFieldType.Lookup)
                                                        {
                                                            cpval = cpval.Substring(cpval.IndexOf(";#") + 2);
                                                        }
                                                        if (cpval != sPreset[f]) pmatch = false;
                                                        if (trace) dmp += "<li>Preset Filter:" + cFilter + "=" + sPreset[f] + ":" + cpval + "=" + pmatch;
                                                    }
                                                    else
                                                        pmatch = false;
                                                }
                                            }
                                            // A mismatch skips the item entirely, including the ic
                                            // count.
                                            if (!pmatch) continue;
                                        }
                                        bool hasLat = false;
                                        try
                                        {
                                            lat = 0;
                                            if ((hasLatField) && (i["Latitude"] != null))
                                            {
                                                if (trace) dmp += "<li>Lat=" + i["Latitude"];
                                                string sLat = i["Latitude"].ToString();
                                                if (sLat.Contains(";#"))
                                                {
                                                    int p = sLat.IndexOf(";#");
                                                    sLat = sLat.Substring(p + 2);
                                                }
                                                if (!string.IsNullOrEmpty(sLat))
                                                {
                                                    lat = Convert.ToDouble(sLat);
                                                    if (lat > maxLat) maxLat = lat;
                                                    if (lat < minLat) minLat = lat;
                                                    hasLat = true;
                                                }
                                            }
                                        }
                                        catch (Exception ex5) { lit += "<br>Error processing Latitude field (" + lat + ") for ID " + i.ID + "=:" + ex5.Message; }
                                        bool hasLat2 = false;
                                        // Optional second coordinate from the 'lat2' and 'lon2'
                                        // columns; it also widens the bounding box.
                                        if (!string.IsNullOrEmpty(latitude2))
                                        {
                                            try
                                            {
                                                lat2 = 0;
                                                if (i[latitude2] != null)
                                                {
                                                    string sLat2 = i[latitude2].ToString();
                                                    if (trace) dmp += "<li>Lat2=" + sLat2;
                                                    if (sLat2.Contains(";#"))
                                                    {
                                                        int p = sLat2.IndexOf(";#");
                                                        sLat2 = sLat2.Substring(p + 2);
                                                    }
                                                    if (!string.IsNullOrEmpty(sLat2))
                                                    {
                                                        lat2 = Convert.ToDouble(sLat2);
                                                        if (lat2 > maxLat) maxLat = lat2;
                                                        if (lat2 < minLat) minLat = lat2;
                                                        hasLat2 = true;
                                                    }
                                                }
                                            }
                                            catch (Exception ex5) { lit += "<br>Error processing " + latitude2 + " Latitude2 field (" + lat2 + ") for ID " + i.ID + "=:" + ex5.Message; }
                                        }
                                        bool hasLon = false;
                                        try
                                        {
                                            lon = 0;
                                            if ((hasLonField) && (i["Longitude"] != null))
                                            {
                                                if (trace) dmp += "<li>Lon=" + i["Longitude"];
                                                string sLon = i["Longitude"].ToString();
                                                if (sLon.Contains(";#"))
                                                {
                                                    int p = sLon.IndexOf(";#");
                                                    sLon = sLon.Substring(p + 2);
                                                }
                                                if (!string.IsNullOrEmpty(sLon))
                                                {
                                                    lon = Convert.ToDouble(sLon);
                                                    if (lon > maxLon) maxLon = lon;
                                                    if (lon < minLon) minLon = lon;
                                                    hasLon = true;
                                                }
                                            }
                                        }
                                        catch (Exception ex5) { lit += "<br>Error processing Longitude field (" + lon + ") for ID " + i.ID + "=:" + ex5.Message; }
                                        bool hasLon2 = false;
                                        if (!string.IsNullOrEmpty(longitude2))
                                        {
                                            try
                                            {
                                                lon2 = 0;
                                                if ((hasLonField) && (i[longitude2] != null))
                                                {
                                                    string sLon2 = i[longitude2].ToString();
                                                    if (trace) dmp += "<li>Lon2=" + sLon2;
                                                    if (sLon2.Contains(";#"))
                                                    {
                                                        int p = sLon2.IndexOf(";#");
                                                        sLon2 = sLon2.Substring(p + 2);
                                                    }
                                                    if (!string.IsNullOrEmpty(sLon2))
                                                    {
                                                        lon2 = Convert.ToDouble(sLon2);
                                                        if (lon2 > maxLon) maxLon = lon2;
                                                        if (lon2 < minLon) minLon = lon2;
                                                        hasLon2 = true;
                                                    }
                                                }
                                            }
                                            catch (Exception ex5) { lit += "<br>Error processing Longitude field (" + lon + ") for ID " + i.ID + "=:" + ex5.Message; }
                                        }
                                        string marker = "";
                                        if (isMarkerField)
                                        {
                                            try
                                            {
                                                // Label text with any lookup prefix removed;
                                                // apostrophes are stripped when it is stored because
                                                // it goes into a single-quoted script string.
                                                if (i[markerColumn] != null)
                                                {
                                                    marker = i[markerColumn].ToString();
                                                    if (trace) dmp += "<li>Marker=" + marker;
                                                    if (marker.Contains(";#"))
                                                    {
                                                        int p = marker.IndexOf(";#");
                                                        marker = marker.Substring(p + 2);
                                                    }
                                                }
                                            }
                                            catch (Exception ex) { lit += "<br>Error processing Marker field (" + marker + ") for ID " + i.ID + "=:" + ex.Message; }
                                        }
                                        string iconName = _IconType;
                                        try
                                        {
                                            // Per-item icon from IconColumn, falling back to
                                            // IconType.
                                            if ((hasIconField) && (i[_IconColumn] != null))
                                            {
                                                iconName = i[_IconColumn].ToString();
                                                if (iconName.Contains(";#"))
                                                {
                                                    iconName = iconName.Substring(iconName.IndexOf(";#") + 2);
                                                }
                                            }
                                        }
                                        catch (Exception ex5) { lit += "<br>Error processing " + _IconColumn + " field:" + ex5.Message; }
                                        string reportURL = "";
                                        try
                                        {
                                            // FileRef gives the item or document path; for paths
                                            // ending in '.000' the URL of the last attachment is
                                            // used instead, or nothing without attachments. The
                                            // result feeds the 'open Document..' links.
                                            if ((list.Fields.ContainsField("FileRef")) && (i["FileRef"] != null))
                                            {
                                                reportURL = i["FileRef"].ToString();
                                                if (reportURL.EndsWith(".000"))
                                                {
                                                    reportURL = "";
                                                    foreach (string fName in i.Attachments)
                                                    {
                                                        reportURL = i.Attachments.UrlPrefix + fName;
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex4) { dmp += "<li>Error processing 'FileRef' field:" + ex4.Message; }
                                        string infoBubble = "";
                                        string infoBubble2 = "";
                                        string infoBubbleRightclick = "";
                                        string infoTip = "";
                                        string infoText = "";
                                        try // bubble Template
                                        {
                                            // Builds the bubble HTML from each template entry in
                                            // turn, appending 'prefix value suffix ' per field
                                            // that exists in the list and has a value.
                                            for (int tt = 0; tt <= tipFields.Length - 1; tt++)
                                            {
                                                string tFieldName = tipFields[tt].Trim();
                                                // '@LatLon' is replaced with the current coordinates
                                                // before the entry is parsed.
                                                tFieldName = tFieldName.Replace("@LatLon", lat + "," + lon);
                                                bool targetBlank = false;
                                                if (trace) dmp += "<li>InfoTip:" + tFieldName.Replace("<", "[").Replace(">", "]") + "=";
                                                // Example: '<b>{Title}</b>' gives prefix '<b>',
                                                // field Title and suffix '</b>'. An entry without
                                                // braces is a bare field name with no prefix or
                                                // suffix.
                                                int p = tFieldName.IndexOf("{");
                                                int p2 = tFieldName.IndexOf("}");
                                                string sLeft = "";
                                                string sRight = "";
                                                bool asPercent = false;
                                                if ((p >= 0) && (p2 >= 0))
                                                {
                                                    sLeft = tFieldName.Substring(0, p);
                                                    sRight = tFieldName.Substring(p2 + 1);
                                                    tFieldName = tFieldName.Substring(p + 1, p2 - p - 1);
                                                    // '/%' formats the value as a percentage: 0.25
                                                    // becomes '25%'.
                                                    if (tFieldName.EndsWith("/%"))
                                                    {
                                                        tFieldName = tFieldName.Substring(0, tFieldName.Length - 2);
                                                        asPercent = true;
                                                    }
                                                    if (trace) dmp += "<li>" + sLeft.Replace("<", "&lt;").Replace(">", "&gt;") + "|" + tFieldName + "|" + sRight.Replace("<", "&lt;").Replace(">", "&gt;");
                                                }
                                                // '/!' makes the bubble the field value itself,
                                                // which the marker click then navigates to;
                                                // linkToNewForm stays set for the rest of the
                                                // request, affecting later items and the generated
                                                // click handler.
                                                if (tFieldName.EndsWith("/!"))
                                                {
                                                    tFieldName = tFieldName.Substring(0, tFieldName.Length - 2);
                                                    linkToNewForm = true;
                                                }
                                                else if (tFieldName.EndsWith("/!new"))
                                                {
                                                    // '/!new' does the same but opens the value in a
                                                    // sized popup window; it is tested after '/!', which
                                                    // it does not end with.
                                                    tFieldName = tFieldName.Substring(0, tFieldName.Length - 5);
                                                    linkToNewForm = true;
                                                    reportLink = true;
                                                }
                                                else if (tFieldName.EndsWith("/new"))
                                                {
                                                    // '/new' only adds target=_blank to generated links.
                                                    tFieldName = tFieldName.Substring(0, tFieldName.Length - 4);
                                                    targetBlank = true;
                                                }
                                                // A '<br>' typed inside the braces is dropped so the
                                                // field name still matches.
                                                tFieldName = tFieldName.Replace("<br>", "");
                                                if ((list.Fields.ContainsField(tFieldName)) && (i[tFieldName] != null))
                                                {
                                                    if (trace) dmp += i[tFieldName];
                                                    // Date values use the short date pattern.
                                                    if (i[tFieldName] is DateTime)
                                                    {
                                                        infoBubble += sLeft + string.Format("{0:d}", i[tFieldName]) + sRight + " ";
                                                    }
                                                    else
                                                    {
                                                        string fVal = i[tFieldName].ToString();
                                                        // Multi-choice values ';#A;#B;#' become 'A,B'.
                                                        if (fVal.StartsWith(";#") && fVal.EndsWith(";#"))
                                                        {
                                                            fVal = fVal.Replace(";#", ",");
                                                            fVal = fVal.Trim(new char[] { ',' });
                                                        }
                                                        else if (fVal.Contains(";#"))
                                                        {
                                                            // Lookup or person values 'id;#text' keep the id for
                                                            // a profile link. Multi-value ones such as
                                                            // '7;#Smith;#9;#Jones' leave 'Smith;#9;#Jones',
                                                            // which is split on '#', trimmed and stripped of
                                                            // numeric ids, giving 'Smith, Jones'.
                                                            int p5 = fVal.IndexOf(";#");
                                                            string id = fVal.Substring(0, p5);
                                                            fVal = fVal.Substring(p5 + 2);
                                                            if (fVal.Contains(";#")) // MLU (SP2013)
                                                            {
                                                                if (trace) dmp += "<br>MLU or Person: ";
                                                                string[] fVvals = fVal.Split('#');
                                                                fVal = "";
                                                                for (int m = 0; m < fVvals.Length; m++)
                                                                {
                                                                    string fVname = fVvals[m].TrimEnd(new char[] { ';', '#' });
                                                                    if (trace) dmp += "|" + fVname;
                                                                    int fVid = 0;
                                                                    if (!int.TryParse(fVname, out fVid))
                                                                    {
                                                                        if (!string.IsNullOrEmpty(fVal)) fVal += ", ";
                                                                        fVal += fVname;
                                                                    }
                                                                }
                                                            }
                                                            else if (i.Fields[tFieldName].Type == SPFieldType.User) // Person (SP2010) => link to UserDisp.aspx
                                                            {
                                                                // A single person value links to the user display
                                                                // page under reportPath.
                                                                fVal = "<a href='" + reportPath + "userdisp.aspx?ID=" + id + "' target=_blank>" + fVal + "</a>";
                                                            }
                                                        }
                                                        // legacy link to email address
                                                        while (true)
                                                        {
                                                            // Each '[mailto:address]' becomes a link calling
                                                            // AEdoMail with the address's character codes
                                                            // lowered by one, e.g. 'ab' becomes '`a'; the shown
                                                            // text replaces '@' with an entity and each dot with
                                                            // a spaced span. The loop repeats until no complete
                                                            // token remains.
                                                            int lk = fVal.IndexOf("[mailto:");
                                                            if (lk >= 0)
                                                            {
                                                                int lk2 = fVal.IndexOf("]", lk + 1);
                                                                if (lk2 > 0)
                                                                {
                                                                    string em2 = fVal.Substring(lk + 8, lk2 - lk - 8);
                                                                    string em3 = "";
                                                                    // Each character is lowered by one here; AEdoMail
                                                                    // raises it again in the browser.
                                                                    for (int nc = 0; nc < em2.Length; nc++)
                                                                        em3 += (char)(em2[nc] - 1);
                                                                    em2 = em2.Replace("@", "&#64;");
                                                                    em2 = em2.Replace(".", "&shy;<SPAN style='margin-left:100px'>&#46;</SPAN>");
                                                                    fVal = fVal.Substring(0, lk) + "<a href='javascript:AEdoMail(\"" + em3 + "\");'>" + em2 + "</a>" + fVal.Substring(lk2 + 1);
                                                                }
                                                                else
                                                                    break;
                                                            }
                                                            else
                                                                break;
                                                        }
                                                        // simple links
                                                        if ((fVal.Contains("@")) && (fVal.Contains(".")) && (!fVal.Contains(" ")) && (fVal.Length < 60))
                                                        {
                                                            // A short value with '@' and '.' and no spaces is
                                                            // turned into a mailto link.
                                                            fVal = "<a href='mailto:" + fVal + "'>" + fVal + "</a>"; // auto link to email
                                                        }
                                                        if (linkToNewForm)
                                                        {
                                                            // For '/!' fields only the part before the first
                                                            // comma is kept, such as a URL without its caption.
                                                            int pp = fVal.IndexOf(",");
                                                            if (pp >= 0)
                                                                fVal = fVal.Substring(0, pp); // get document ID
                                                        }
                                                        else if ((fVal.StartsWith("http:")) || (fVal.StartsWith("https:")))
                                                        {
                                                            // URL values 'target, caption' become a link with
                                                            // the caption text; thumbnail URLs and targets
                                                            // ending in .gif, .jpg or .png stay as plain URLs.
                                                            if (tFieldName != "EncodedAbsThumbnailUrl")
                                                            {
                                                                string fTip = fVal;
                                                                int fp = fVal.IndexOf(",");
                                                                if (fp >= 0)
                                                                {
                                                                    fTip = fVal.Substring(fp + 1); // link caption
                                                                    fVal = fVal.Substring(0, fp); // the actual link target
                                                                }
                                                                if ((!fVal.EndsWith(".gif")) && (!fVal.EndsWith(".jpg")) && (!fVal.EndsWith(".png")))
                                                                {
                                                                    string tgt = "";
                                                                    if (targetBlank) tgt = " target=_blank";
                                                                    fVal = "<a href='" + fVal + "'" + tgt + ">" + fTip + "</a>";
                                                                }
                                                            }
                                                        }
                                                        if (asPercent)
                                                        {
                                                            // Double.Parse uses the current culture and throws
                                                            // on non-numeric text, which the template catch
                                                            // reports.
                                                            double fV = Double.Parse(fVal);
                                                            fVal = String.Format("{0:0%}", fV);
                                                        }
                                                        // Yes/no columns show 'yes' or 'no' instead of True
                                                        // and False.
                                                        if (i.Fields[tFieldName].Type == SPFieldType.Boolean)
                                                        {
                                                            if (fVal == "True")
                                                                fVal = "yes";
                                                            else if (fVal == "False")
                                                                fVal = "no";
                                                        }
                                                        // With link fields the bubble is only the last
                                                        // value, the link target itself.
                                                        if (linkToNewForm)
                                                            infoBubble = fVal;
                                                        else
                                                            infoBubble += sLeft + fVal + sRight + " ";
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex6) { lit += "<br>Info Bubble Template Error:" + ex6.Message; }
                                        // Tooltip text follows the same '{Field}' syntax, with
                                        // only lookup prefixes removed.
                                        if (!string.IsNullOrEmpty(_ToolTipTemplate)) // tip Template
                                        {
                                            try
                                            {
                                                for (int tt = 0; tt <= toolTipFields.Length - 1; tt++)
                                                {
                                                    string tFieldName = toolTipFields[tt].Trim();
                                                    string prefix = "";
                                                    string suffix = "";
                                                    int p = tFieldName.IndexOf("{");
                                                    int p2 = tFieldName.IndexOf("}");
                                                    if ((p >= 0) && (p2 >= 0))
                                                    {
                                                        prefix = tFieldName.Substring(0, p);
                                                        suffix = tFieldName.Substring(p2 + 1);
                                                        tFieldName = tFieldName.Substring(p + 1, p2 - p - 1);
                                                    }
                                                    tFieldName = tFieldName.Replace("<br>", "");
                                                    if (trace) dmp += "<li>Tooltip:" + tFieldName;
                                                    if ((list.Fields.ContainsField(tFieldName)) && (i[tFieldName] != null))
                                                    {
                                                        if (i[tFieldName] is DateTime)
                                                            infoTip += prefix + String.Format("{0:d}", i[tFieldName]) + suffix + " ";
                                                        else
                                                        {
                                                            string fVal = i[tFieldName].ToString();
                                                            if (fVal.Contains(";#"))
                                                                fVal = fVal.Substring(fVal.IndexOf(";#") + 2);
                                                            infoTip += prefix + fVal + suffix + " ";
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception ex6) { lit += "<br>Tooltip Template Error:" + ex6.Message; }
                                        }
                                        try // Info Box
                                        {
                                            // A template box fills every '{Title}' placeholder
                                            // from the visible list fields. 'Attachments' and
                                            // 'Name' become an 'open Document..' link when a
                                            // document URL exists; other URL values 'target,
                                            // caption' become links, the caption taken two
                                            // characters after the comma to skip the space.
                                            if (isInfoBox)
                                            {
                                                string iBox = infoBoxColumn;
                                                foreach (SPField fld in list.Fields)
                                                {
                                                    if (!fld.Hidden)
                                                        try
                                                        {
                                                            if (fulltrace) dmp += "<li><b>" + fld.InternalName + "/" + fld.Title + "/" + fld.FieldValueType + "=</b>";
                                                            if (iBox.Contains("{" + fld.Title + "}"))
                                                            {
                                                                if (trace) dmp += "<br>Infobox:" + fld.Title + "=";
                                                                string result = "";
                                                                if ((fld.Title == "Attachments") || (fld.Title == "Name"))
                                                                {
                                                                    result = reportURL;
                                                                    if (!string.IsNullOrEmpty(result))
                                                                    {
                                                                        result = "<a href=\"" + reportURL + "\" target=_blank>open Document..</a>";
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    if (i[fld.Title] != null) result = i[fld.Title].ToString();
                                                                    if (result.StartsWith("http") && result.Contains(","))
                                                                    {
                                                                        string caption2 = result;
                                                                        int lpos = result.IndexOf(",");
                                                                        if (lpos >= 0) caption2 = result.Substring(lpos + 2);
                                                                        if (lpos >= 0) result = result.Substring(0, lpos);
                                                                        result = "<a href=" + result + ">" + caption2 + "</a>";
                                                                    }
                                                                }
                                                                if (trace) dmp += result;
                                                                iBox = iBox.Replace("{" + fld.Title + "}", result);
                                                            }
                                                        }
                                                        catch (Exception ib) { lit += "InfoBox Field error '" + fld.Title + "': " + ib.Message + "<br>"; }
                                                }
                                                infoText = iBox;
                                            }
                                            else if ((hasInfoColField) && (i[infoBoxColumn] != null))
                                                infoText = i[infoBoxColumn].ToString();
                                            if (trace) dmp += "<li>Infobox=" + infoText;
                                        }
                                        catch (Exception ex5) { lit += "<br>Error processing " + infoBoxColumn + " field:" + ex5.Message; }
                                        // The second coordinate's bubble uses its own template if
                                        // given; otherwise it repeats the first bubble.
                                        if (!string.IsNullOrEmpty(infoBubble2Template)) // info bubble 2
                                        {
                                            try
                                            {
                                                string iBox = infoBubble2Template;
                                                foreach (SPField fld in list.Fields)
                                                {
                                                    if (!fld.Hidden)
                                                        try
                                                        {
                                                            if (iBox.Contains("{" + fld.Title + "}"))
                                                            {
                                                                string result2 = "";
                                                                if (i[fld.Title] != null) result2 = i[fld.Title].ToString();
                                                                if (trace) dmp += "<br>InfoBubble2:" + fld.Title + "=" + result2;
                                                                if (result2.StartsWith("http") && result2.Contains(","))
                                                                {
                                                                    string caption2 = result2;
                                                                    int lpos = result2.IndexOf(",");
                                                                    if (lpos >= 0) caption2 = result2.Substring(lpos + 2);
                                                                    if (lpos >= 0) result2 = result2.Substring(0, lpos);
                                                                    result2 = "<a href=" + result2 + ">" + caption2 + "</a>";
                                                                }
                                                                iBox = iBox.Replace("{" + fld.Title + "}", result2);
                                                            }
                                                        }
                                                        catch (Exception ib) { lit += "InfoBubble2 Field error '" + fld.Title + "': " + ib.Message + "<br>"; }
                                                }
                                                infoBubble2 = iBox;
                                            }
                                            catch (Exception ex6) { lit += "<br>Error processing InfoBubble2 template:" + ex6.Message; }
                                        }
                                        else
                                            infoBubble2 = infoBubble;
                                        if (trace) dmp += "<li>Tip=" + infoBubble;
                                        // The right-click bubble is filled the same way as a
                                        // template info box.
                                        if (!string.IsNullOrEmpty(rightClick)) // right click info bubble
                                        {
                                            try
                                            {
                                                string iBox = rightClick;
                                                foreach (SPField fld in list.Fields)
                                                {
                                                    if (!fld.Hidden)
                                                        try
                                                        {
                                                            if (iBox.Contains("{" + fld.Title + "}"))
                                                            {
                                                                string result2 = "";
                                                                if (i[fld.Title] != null) result2 = i[fld.Title].ToString();
                                                                if (result2.StartsWith("http") && result2.Contains(","))
                                                                {
                                                                    string caption2 = result2;
                                                                    int lpos = result2.IndexOf(",");
                                                                    if (lpos >= 0) caption2 = result2.Substring(lpos + 2);
                                                                    if (lpos >= 0) result2 = result2.Substring(0, lpos);
                                                                    result2 = "<a href=" + result2 + ">" + caption2 + "</a>";
                                                                }
                                                                iBox = iBox.Replace("{" + fld.Title + "}", result2);
                                                            }
                                                        }
                                                        catch (Exception ib) { lit += "InfoBubble Rightclick Field error '" + fld.Title + "': " + ib.Message + "<br>"; }
                                                }
                                                infoBubbleRightclick = iBox;
                                            }
                                            catch (Exception ex6) { lit += "<br>Error processing InfoBubble Rightclick template:" + ex6.Message; }
                                        }
                                        // Only items with both coordinates produce markers; the
                                        // texts built above are dropped otherwise.
                                        if ((hasLat) && (hasLon)) // add marker?
                                        {
                                            if (!string.IsNullOrEmpty(infoBubble))
                                            {
                                                // Quotes are escaped because the bubble is emitted
                                                // inside a double-quoted script string.
                                                infoBubble = infoBubble.Replace("\"", "\\\"");
                                                infoTip = infoTip.Replace("\"", "\\\"");
                                                // With the info box hidden, ShowDetailsView appends
                                                // a details link to the display form; '/popup' opens
                                                // it through SP.UI.ModalDialog instead of
                                                // navigating.
                                                if ((_InfoBoxHeight == 0) && (_ShowDetailsView) && (!linkToNewForm))
                                                {
                                                    try
                                                    {
                                                        string nrefv = "ID";
                                                        if (lType == 600) nrefv = "BdcIdentity"; // needed for External Lists            
                                                        if (popupLink)
                                                            infoBubble += "<a onclick=\\\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + detailsViewLink + i[nrefv] + "', title:'Details'})}tdql1();\\\" href='#'>";
                                                        else
                                                            infoBubble += " <a href='" + detailsViewLink + i[nrefv] + "&Source=" + pageURL + "'>";
                                                        infoBubble += "(Details..)</a>";
                                                    }
                                                    catch (Exception ex4) { lit += "<br>ID column not found: " + ex4.Message; }
                                                }
                                                else if ((infoText != "") || (reportURL != ""))
                                                {
                                                    // With an info box and some text or document, the
                                                    // bubble becomes a link whose showInfo call fills
                                                    // the box with this item's Tex entry, indexed by ic.
                                                    if ((!linkToNewForm) && (_ShowDetailsView))
                                                        infoBubble = "<a href='JavaScript:showInfo??(" + ic + ");'>" + infoBubble + "</a>";
                                                }
                                                // Line breaks become <br> because the texts go into
                                                // single-line script strings.
                                                infoBubble = infoBubble.Replace("\r\n", "<br>");
                                                infoBubble = infoBubble.Replace("\r", "<br>");
                                                infoBubble = infoBubble.Replace("\n", "<br>");
                                                infoTip = infoTip.Replace("\r\n", "<br>");
                                                infoTip = infoTip.Replace("\r", "<br>");
                                                infoTip = infoTip.Replace("\n", "<br>");
                                                infoText = infoText.Replace("\r\n", "<br>");
                                                infoText = infoText.Replace("\r", "<br>");
                                                infoText = infoText.Replace("\n", "<br>");
                                                // A URL value 'target, caption' in the info box
                                                // becomes a link.
                                                if (infoText.StartsWith("http") && (infoText.Contains(",")))
                                                {
                                                    string caption2 = infoText;
                                                    int lpos = infoText.IndexOf(",");
                                                    if (lpos >= 0) caption2 = infoText.Substring(lpos + 2);
                                                    if (lpos >= 0) infoText = infoText.Substring(0, lpos);
                                                    infoText = "<a href=" + infoText + ">" + caption2 + "</a>";
                                                }
                                                // Entries are keyed by ic, the count of processed
                                                // items; apostrophes become &rsquo; so the
                                                // single-quoted string stays intact.
                                                TextArray += "Tex??[" + ic + "] = '" + infoText.Replace("'", "&rsquo;") + "';\n";
                                                FileArray += "Ref??[" + ic + "] = '" + reportURL + "';\n";
                                            }
                                            // An item whose position matches an earlier point
                                            // within 5E-07 degrees in both axes joins that marker:
                                            // its bubble gets an <hr> and this bubble, its tooltip
                                            // this tooltip. Random mode skips the merge so each
                                            // located item counts separately.
                                            bool dupFound = false;
                                            if (!showRandomItem)
                                            {
                                                if (trace) dmp += "<li>check Duplicates";
                                                for (int aa = 0; aa < addedPoints; aa++)
                                                {
                                                    double difLat = lat - (double)LatArray[aa];
                                                    double difLon = lon - (double)LonArray[aa];
                                                    if (trace) dmp += "<li>checking " + aa + ":" + difLat + "|" + difLon;
                                                    if ((Math.Abs(difLat) < 5E-07) && (Math.Abs(difLon) < 5E-07))
                                                    {
                                                        // No <hr> is added to an empty bubble, such as the
                                                        // connected row's empty entry.
                                                        if ((string)TipArray[aa] != "")
                                                            TipArray[aa] += "<hr>";
                                                        TipArray[aa] += infoBubble;
                                                        ToolTipArray[aa] += infoTip;
                                                        dupFound = true;
                                                        if (trace) dmp += " ..duplicate";
                                                        break;
                                                    }
                                                }
                                            }
                                            if (!dupFound)
                                            {
                                                if (trace) dmp += "<li>adding location";
                                                rItem++;
                                                bool lastItem = false;
                                                // Only the randItem-th new location is kept; the
                                                // bounding box collapses to it, and lastItem ends
                                                // the pass over this item collection right after it
                                                // is added.
                                                if (showRandomItem)
                                                {
                                                    if (randItem == rItem)
                                                    {
                                                        if (trace) dmp += "<li>Random chosen " + rItem;
                                                        minLat = lat;
                                                        maxLat = lat;
                                                        maxLon = lon;
                                                        minLon = lon;
                                                        lastItem = true;
                                                    }
                                                    else
                                                    {
                                                        if (trace) dmp += "<li>Random skipped " + rItem;
                                                        continue;
                                                    }
                                                }
                                                // A new marker gets one entry in each parallel
                                                // array.
                                                LatArray.Add(lat);
                                                LonArray.Add(lon);
                                                TipArray.Add(infoBubble);
                                                ToolTipArray.Add(infoTip);
                                                PixArray.Add(iconName);
                                                MrkArray.Add(marker.Replace("'", ""));
                                                if (!string.IsNullOrEmpty(infoBubbleRightclick))
                                                {
                                                    infoBubbleRightclick = infoBubbleRightclick.Replace("\"", "\\\"");
                                                    infoBubbleRightclick = infoBubbleRightclick.Replace("\r\n", "<br>");
                                                    infoBubbleRightclick = infoBubbleRightclick.Replace("\r", "<br>");
                                                    infoBubbleRightclick = infoBubbleRightclick.Replace("\n", "<br>");
                                                }
                                                RtArray.Add(infoBubbleRightclick);
                                                // Route points are stored as 'value|lat|lon|<ID>a'
                                                // ('e' for the second coordinate) and later sorted
                                                // as strings, so '10' sorts before '9'.
                                                if (!string.IsNullOrEmpty(routeFromColumn))
                                                {
                                                    try
                                                    {
                                                        if (i[routeFromColumn] != null)
                                                            routeArray.Add(i[routeFromColumn].ToString() + "|" + lat + "|" + lon + "|" + i.ID + "a");
                                                    }
                                                    catch (Exception ex9) { lit += "<br>Error processing " + routeFromColumn + ":" + ex9.Message; }
                                                }
                                                addedPoints++;
                                                // In random mode the chosen item ends the loop
                                                // before its second coordinate is added.
                                                if (lastItem) break;

                                                //received second coordinate?
                                                if (!string.IsNullOrEmpty(latitude2))
                                                {
                                                    // The second point is added right after the first,
                                                    // so with 'connect' lines join indexes 0-1, 2-3 and
                                                    // so on; the pairs line up only when each item adds
                                                    // both points.
                                                    if (hasLat2)
                                                    {
                                                        if (hasLon2)
                                                        {
                                                            LatArray.Add(lat2);
                                                            LonArray.Add(lon2);
                                                            TipArray.Add(infoBubble2);
                                                            ToolTipArray.Add(infoTip);
                                                            PixArray.Add(pin2);
                                                            MrkArray.Add(marker.Replace("'", ""));
                                                            RtArray.Add(infoBubbleRightclick);
                                                            if (!string.IsNullOrEmpty(routeToColumn))
                                                            {
                                                                try
                                                                {
                                                                    if (i[routeToColumn] != null)
                                                                        routeArray.Add(i[routeToColumn].ToString() + "|" + lat2 + "|" + lon2 + "|" + i.ID + "e");
                                                                }
                                                                catch (Exception ex9) { lit += "<br>Error processing " + routeToColumn + ":" + ex9.Message; }
                                                            }
                                                            addedPoints++;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Counts every processed item that passed the view and
                                        // preset checks and was not skipped in random mode, with
                                        // or without coordinates.
                                        ic++;

                                    }
                                }
                            }
                        }
                        // With second coordinates, empty Tex and Ref entries are defined for
                        // indexes ic to 2*ic-1.
                        if (!string.IsNullOrEmpty(latitude2)) // fill 2nd infobubble &  loc array
                        {
                            if (trace) dmp += "<li>Adding rows:" + ic;
                            for (int n = 0; n < ic; n++)
                            {
                                int n2 = n + ic;
                                TextArray += "Tex??[" + n2 + "] = '';\n";
                                FileArray += "Ref??[" + n2 + "] = '';\n";
                            }
                        }
                        if (!string.IsNullOrEmpty(searchFilter)) // add combo values
                        {
                            if (trace) dmp += "<li>SearchFilter/3";
                            for (int s4 = 0; s4 < sFilter.Length; s4++)
                            {
                                string fName = sFilter[s4];
                                if (fName.StartsWith("@"))
                                {
                                    // Drop-downs are bound on the first load, in edit mode or
                                    // after a view change; other postbacks keep their view-state
                                    // items and selection.
                                    if ((!this.Page.IsPostBack) || (wpEditing) || (viewChanged))
                                    {
                                        if (trace) dmp += "<br>Combo DataBind:" + fName;
                                        try
                                        {
                                            // Sorting after assigning the source still takes
                                            // effect because DataBind reads the list afterwards;
                                            // the empty entry sorts first.
                                            combo[s4].DataSource = (comboValues[s4] as ArrayList);
                                            (comboValues[s4] as ArrayList).Sort();
                                            combo[s4].DataBind();
                                        }
                                        catch (Exception ex5) { lit += "<br>Combo Data Bind Error: " + ex5.Message; return; }
                                    }
                                }
                            }
                        }
                        // Unless a connected row supplied the center, it comes from MapCenter or
                        // the bounding box.
                        if (MapItems != 1)
                        {
                            // MapCenter is ignored when the connection restricts markers to
                            // specific IDs, so the map centers on those points.
                            bool useMapCenter = (!string.IsNullOrEmpty(_MapCenter)) && ((!fldSuppress) || ((fldSuppress) && (string.IsNullOrEmpty(connectedIDs))));
                            if (useMapCenter)
                            {
                                // Example: '47.37;8.54' centers on 47.37, 8.54, parsed in the
                                // current culture; without ';' the center is left as it was.
                                int sp = _MapCenter.IndexOf(";");
                                if (sp > 0)
                                {
                                    // use center lat/lon from web part property
                                    centerLat = Convert.ToDouble(_MapCenter.Substring(0, sp));
                                    centerLon = Convert.ToDouble(_MapCenter.Substring(sp + 1));
                                }
                            }
                            else
                            {
                                // Midpoint of the bounding box; e.g. latitudes 46 and 48 give 47.
                                centerLat = (minLat + maxLat) / 2;
                                centerLon = (maxLon + minLon) / 2;
                            }
                        }
                        // The map is drawn even when no item had coordinates.
                        mapOK = true;
                        // Sorted by the route column value, so route lines follow that order.
                        if (routeArray.Count > 0)
                        {
                            hasRoute = true;
                            routeArray.Sort();
                            for (int i3 = 0; i3 < routeArray.Count; i3++)
                                if (trace) dmp += "<li>Route =" + routeArray[i3];
                        }
                    }
                    catch (Exception ex0)
                    {
                        // Any failure in the list branch replaces lit with the list message; the
                        // exception text only goes to the trace.
                        lit = HttpUtility.HtmlEncode(selListName) + ": Sharepoint List not found!";
                        dmp += "<li>Sharepoint List not found: " + ex0.Message;
                    }
                    finally
                    {
                        if (!string.IsNullOrEmpty(siteName)) site.Dispose(); // opened here, not the context's web
                    }
                }
                catch (Exception ex)
                {
                    // An unknown site name or other site error replaces lit.
                    lit = "<br>Site not found:" + HttpUtility.HtmlEncode(siteName) + " (" + HttpUtility.HtmlEncode(ex.Message) + ")";
                }
            }
            else
                lit = "Please configure the web part.";
            // When no map was built yet, a field-connected part falls back to MapCenter if no
            // center was set.
            if ((!mapOK) && (!string.IsNullOrEmpty(_MapCenter)) && (fieldConsumerConnected) && (centerLat == 0) && (centerLon == 0))
            {
                int sp = _MapCenter.IndexOf(";");
                if (sp > 0)
                {
                    centerLat = Convert.ToDouble(_MapCenter.Substring(0, sp));
                    centerLon = Convert.ToDouble(_MapCenter.Substring(sp + 1));
                    mapOK = true;
                }
            }
            // The map is written when items were read or a connected KML overlay is present.
            if ((mapOK) || (kmlMgd))
            {
                try
                {
                    string pstyle = "opacity: 1.0";
                    if (isMarkerField)
                    {
                        // The part of the label style from ';opacity:' on moves into labelStyle;
                        // e.g. 'color:red;opacity:0.5' leaves 'color:red' for the AEGMlabels
                        // class.
                        if (markerStyle.Contains(";opacity:"))
                        {
                            int ms = markerStyle.IndexOf(";opacity:");
                            pstyle = markerStyle.Substring(ms + 1);
                            markerStyle = markerStyle.Remove(ms);
                        }
                        lit += "<style type='text/css'>.AEGMlabels {" + markerStyle + "}</style>";
                    }

                    // Example: height 75 and width 225 give bubble CSS 'height:75px;width:225px;'
                    // and maxWidth 225.
                    string popupsizex = "", popupsizey = _InfoBubbleWidth.ToString();
                    if (_InfoBubbleHeight > 0) popupsizex = "height:" + _InfoBubbleHeight + "px;";
                    if (_InfoBubbleWidth > 0) popupsizex += "width:" + _InfoBubbleWidth + "px;";
                    else popupsizey = "225";
                    // Every '??' in this script text is replaced by mapID before output, giving
                    // each instance its own function and variable names.
                    string mapScript = "\n";
                    string PixPath = "";
                    // Bubbles open on click, or on mouseover with 'infobubbleonhover=1'.
                    string infobubbleEvent = "click";
                    if (infoBubbleOnHover) infobubbleEvent = "mouseover";
                    string disHide = "";
                    if (infoBubbleDisablePan) disHide = ",disableAutoPan: true";
                    mapScript += "<script type='text/javascript'>\n";
                    mapScript += "var Tex?? = new Array();\n" + TextArray;
                    mapScript += "var Ref?? = new Array();\n" + FileArray;
                    // A center filter with text geocodes that address: the map is centered on the
                    // result, a circle of 'radius' meters is drawn, and the zoom becomes the
                    // 'zoom' option value (default 8).
                    bool filterZoom = (centerFilter >= 0) && (!string.IsNullOrEmpty(tbox[centerFilter].Text));
                    if (filterZoom) // auto-center & zoom
                    {
                        mapScript += "function codeAddress??(address) {\n";
                        mapScript += "  if (geocoder??) {\n";
                        mapScript += "    geocoder??.geocode( { 'address': address},\n";
                        mapScript += "      function(results, status) {\n";
                        mapScript += "        if (status == google.maps.GeocoderStatus.OK) {\n";
                        mapScript += "          gmMap??.setCenter(results[0].geometry.location);\n";
                        mapScript += "          var circleOptions = {strokeColor:'#FF0000',strokeOpacity:0.8,strokeWeight:2,fillColor:'#FF0000',fillOpacity:0.35,map:gmMap??,center:results[0].geometry.location,radius:" + radius + "};\n";
                        mapScript += "          var circle = new google.maps.Circle(circleOptions);\n";
                        mapScript += "        } else {\n";
                        mapScript += "          alert(address + ' not found for the following reason: ' + status);\n";
                        mapScript += "        }\n";
                        mapScript += "      }\n";
                        mapScript += "    )\n";
                        mapScript += "  }\n";
                        mapScript += "}\n";
                    }
                    // Fills the info box with Tex[n] and adds a document link when Ref[n] is set;
                    // the box element is reached through its id used as a global name.
                    mapScript += "function showInfo??(n) {\n";
                    mapScript += "var link = '';\n";
                    mapScript += " if (Ref??[n]!='') link = \"<p align=right style='margin-top:0px'><a href='\" + Ref??[n] + \"' target='_blank'>open Document..</a></p>\";\n";
                    mapScript += " " + boxID + ".innerHTML = Tex??[n] + link;\n";
                    mapScript += "}\n";
                    mapScript += "var gmMap??;\n";
                    if (filterZoom)
                        mapScript += "var geocoder?? = new google.maps.Geocoder();\n";
                    // One shared InfoWindow per map when InfoBubbleClose is on.
                    if (_InfoBubbleClose)
                        mapScript += "var infowindow?? = new google.maps.InfoWindow( { maxWidth:" + popupsizey + disHide + "});\n";
                    // Runs as the startup script registered below and creates the map and all
                    // markers.
                    mapScript += "function GeoMapperInitialize??() {\n\n";
                    // Creates one marker and its listeners; tip, i and rip are parameters so each
                    // marker's handler keeps its own values.
                    mapScript += "  function createMarker??(tip,i,markerOptions,rip) {\n";
                    if (isMarkerField)
                        mapScript += "    var marker?? = new MarkerWithLabel(markerOptions);\n";
                    else
                        mapScript += "    var marker?? = new google.maps.Marker(markerOptions);\n";
                    // Closing on mouseout only applies when bubbles open on hover.
                    if ((infoBubbleClose) && (infoBubbleOnHover))
                        mapScript += "    google.maps.event.addListener(marker??, 'mouseout', function() { infowindow??.close();});\n";
                    // 'centeronclick=1' recenters on the clicked marker and optionally zooms.
                    if (centerOnClick)
                    {
                        mapScript += "    google.maps.event.addListener(marker??, 'click', function() {\n";
                        mapScript += "    gmMap??.setCenter(markerOptions.position);\n";
                        if (!string.IsNullOrEmpty(zoomOnClick))
                            mapScript += "    gmMap??.setZoom(" + zoomOnClick + ");\n";
                        mapScript += "    });\n";
                    }
                    mapScript += "    google.maps.event.addListener(marker??, '" + infobubbleEvent + "', function() {\n";
                    // A custom click handler replaces every built-in click behaviour.
                    if (!string.IsNullOrEmpty(customClickHandler))
                    {
                        mapScript += customClickHandler;
                    }
                    else if (linkToNewForm)
                    {
                        // '/!new' opens tip in a sized window named per marker index; '/!'
                        // navigates the page to tip.
                        if (reportLink)
                            mapScript += "  window.open(tip,'AEGMLink' + i,'toolbar=0,location=0,directories=0,status=0,menubar=0,scrollbars=0,resizable=1,width=" + popupWidth + ",height=" + popupHeight + ",top=90,left=90');\n";
                        else
                            mapScript += "  window.navigate(tip);\n";
                    }
                    else
                    {
                        // A shared window is closed, refilled and reopened; otherwise each click
                        // creates its own window.
                        if (_InfoBubbleClose)
                        {
                            mapScript += "    infowindow??.close();\n";
                            mapScript += "    infowindow??.setContent(\"<div class=AEGMinfobubble style='" + popupsizex + " overflow:auto'>\" + tip + \"</div>\");\n";
                        }
                        else
                            mapScript += "    var infowindow?? = new google.maps.InfoWindow( { content:\"<div class=AEGMinfobubble style='" + popupsizex + " overflow:auto'>\" + tip + \"</div>\",maxWidth:" + popupsizey + disHide + "});\n";
                        mapScript += "    infowindow??.open(gmMap??, marker??);\n";
                    }
                    // Clicking also shows this marker's Tex entry in the info box, keyed by marker
                    // index.
                    if (!string.IsNullOrEmpty(_InfoBoxColumn) && (_InfoBoxHeight > 0))
                        mapScript += "    " + boxID + ".innerHTML = Tex??[i];\n";
                    mapScript += "    });\n";
                    // The right-click bubble always gets its own InfoWindow.
                    if (!string.IsNullOrEmpty(rightClick))
                    {
                        mapScript += "    google.maps.event.addListener(marker??, 'rightclick', function() {\n";
                        mapScript += "    var infowindowRight?? = new google.maps.InfoWindow( { content:\"<div class=AEGMinfobubble style='" + popupsizex + " overflow:auto'>\" + rip + \"</div>\",maxWidth:" + popupsizey + disHide + "});\n";
                        mapScript += "    infowindowRight??.open(gmMap??, marker??);\n";
                        mapScript += "    });\n";
                    }
                    mapScript += "    return marker??;\n";
                    mapScript += "  }\n";
                    string mapType = "";
                    switch (_MapType)
                    {
                        case MapTypes.roadmap: mapType = "ROADMAP"; break;
                        case MapTypes.satellite: mapType = "SATELLITE"; break;
                        case MapTypes.terrain: mapType = "TERRAIN"; break;
                        case MapTypes.hybrid: mapType = "HYBRID"; break;
                    }
                    // A geocoded center filter replaces the initial zoom.
                    if (filterZoom)
                        cZoom = zoomCenterFilter;
                    // Decimal commas from ToString under some cultures are changed to points for
                    // JavaScript, e.g. '47,5' becomes '47.5'.
                    mapScript += "  var latlng = new google.maps.LatLng(" + centerLat.ToString().Replace(",", ".") + "," + centerLon.ToString().Replace(",", ".") + ");\n";
                    string mstyles = "";
                    if (!string.IsNullOrEmpty(mapStyles))
                        mstyles = ", styles:" + mapStyles;
                    // Interactive switches dragging, scroll-wheel zoom and the default controls
                    // together.
                    mapScript += "  var myOptions = { draggable: " + (_Interactive ? "true" : "false") + ", disableDefaultUI: " + (_Interactive ? "false" : "true") + ", scrollwheel: " + (_Interactive ? "true" : "false") + ", zoom: " + cZoom + ", center: latlng, mapTypeId: google.maps.MapTypeId." + mapType + mstyles + "};\n";
                    mapScript += "  gmMap?? = new google.maps.Map(document.getElementById('" + mapID + "'), myOptions);\n";
                    if (autoZoom) mapScript += "  var bounds = new google.maps.LatLngBounds();\n";
                    // The address is encoded for a single-quoted JavaScript string.
                    if (filterZoom)
                        mapScript += "  codeAddress??('" + HttpUtility.JavaScriptStringEncode(tbox[centerFilter].Text) + "');\n";
                    if (string.IsNullOrEmpty(_IconDirectory))
                        PixPath = "https://maps.google.com/mapfiles/ms/micons";
                    else
                        PixPath = _IconDirectory;
                    bool addLine = !string.IsNullOrEmpty(connectFromTo);
                    if ((addLine) || (hasRoute))
                        mapScript += "  var arrow = {path: google.maps.SymbolPath.FORWARD_CLOSED_ARROW};\n";
                    // Emits one marker per collected point; s, t, r and i are reassigned per point
                    // and passed to createMarker.
                    for (int n = 0; n < addedPoints; n++)
                    {
                        if (trace) dmp += "<br>Adding marker " + n;
                        mapScript += "\n  var point = new google.maps.LatLng(" + LatArray[n].ToString().Replace(",", ".") + "," + LonArray[n].ToString().Replace(",", ".") + ");\n";
                        if (autoZoom) mapScript += "  bounds.extend(point);\n";
                        if (trace) dmp += "<br>TipArray=" + TipArray.Count;
                        // TipArray values were escaped for double quotes when collected.
                        mapScript += "  var s = \"" + TipArray[n] + "\";\n";
                        if (trace) dmp += "<br>ToeArray=" + ToolTipArray.Count;
                        mapScript += "  var t = \"" + ToolTipArray[n] + "\";\n";
                        if (!string.IsNullOrEmpty(rightClick))
                            mapScript += "  var r = \"" + RtArray[n] + "\";\n";
                        else
                            mapScript += "  var r = '';\n";
                        mapScript += "  var i = " + n + ";\n";
                        string PixString = "";
                        if (trace) dmp += "<br>PinArray=" + PixArray.Count;
                        // && binds tighter than ||: an icon is set whenever IconColumn is set, or
                        // when IconType is neither empty nor 'red'. Example: IconType 'blue' gives
                        // icon '<PixPath>/blue.png'.
                        if ((!string.IsNullOrEmpty(_IconColumn)) || (String.Compare(_IconType, "red", true) != 0) && (!string.IsNullOrEmpty(_IconType)))
                            PixString = "icon: '" + PixPath + "/" + PixArray[n] + ".png',";
                        // Labelled markers carry labelContent instead of a title.
                        if (isMarkerField)
                        {
                            if (trace) dmp += "<br>MrkArray=" + MrkArray.Count;
                            mapScript += "  var marker?? = createMarker??(s,i,{ map: gmMap??, position: point, " + PixString + " labelContent: '" + MrkArray[n] + "',labelAnchor: new google.maps.Point(22, 0),labelClass: 'AEGMlabels',labelStyle: {" + pstyle + "}},r);\n";
                        }
                        else
                            mapScript += "  var marker?? = createMarker??(s,i,{ map: gmMap??, position: point, " + PixString + " title: t },r);\n";
                        // A single connected row opens its bubble immediately.
                        if ((MapItems == 1) && (n == 0))
                        {
                            if (_InfoBubbleClose)
                                mapScript += "  infowindow??.setContent( \"<div class=AEGMinfobubble style='" + popupsizex + " overflow:auto'>\" + s + \"<br><br><br></div>\");\n";
                            else
                                mapScript += "  var infowindow?? = new google.maps.InfoWindow({content: \"<div class=AEGMinfobubble style='" + popupsizex + " overflow:auto'>\" + s + \"</div>\",maxWidth:" + popupsizey + disHide + "});\n";
                            mapScript += "  infowindow??.open(gmMap??, marker??);\n";
                        }
                        // With 'connect', each even point is joined to the next point by an
                        // arrowed line.
                        if ((addLine) && (n % 2 == 0) && (n + 1 < addedPoints)) // draw line from point to point
                        {
                            mapScript += "    var flightPlanCoordinates = [\n";
                            mapScript += "      new google.maps.LatLng(" + LatArray[n].ToString().Replace(",", ".") + "," + LonArray[n].ToString().Replace(",", ".") + "),\n";
                            mapScript += "      new google.maps.LatLng(" + LatArray[n + 1].ToString().Replace(",", ".") + "," + LonArray[n + 1].ToString().Replace(",", ".") + ")\n";
                            mapScript += "    ];\n";
                            mapScript += "    var flightPath = new google.maps.Polyline({\n";
                            mapScript += "      path: flightPlanCoordinates,\n";
                            mapScript += "      strokeColor: '#000000',\n";
                            mapScript += "      strokeOpacity: 1.0,\n";
                            mapScript += "      strokeWeight: 2,\n";
                            mapScript += "      icons: [{icon: arrow, offset: '100%'}]\n";
                            mapScript += "    });\n";
                            mapScript += "    flightPath.setMap(gmMap??);\n";
                        }
                    }
                    if (hasRoute) // show route
                    {
                        // Consecutive sorted route points are joined by arrowed lines; v[1] and
                        // v[2] are latitude and longitude.
                        for (int i2 = 0; i2 < routeArray.Count - 1; i2++)
                        {
                            string[] v = routeArray[i2].ToString().Split('|');
                            string[] v2 = routeArray[i2 + 1].ToString().Split('|');
                            mapScript += "    var routeCoordinates = [\n";
                            mapScript += "      new google.maps.LatLng(" + v[1].Replace(",", ".") + "," + v[2].Replace(",", ".") + "),\n";
                            mapScript += "      new google.maps.LatLng(" + v2[1].Replace(",", ".") + "," + v2[2].Replace(",", ".") + ")\n";
                            mapScript += "    ];\n";
                            mapScript += "    var routePath = new google.maps.Polyline({\n";
                            mapScript += "      path: routeCoordinates,\n";
                            mapScript += "      strokeColor: '#000000',\n";
                            mapScript += "      strokeOpacity: 1.0,\n";
                            mapScript += "      strokeWeight: 2,\n";
                            mapScript += "      icons: [{icon: arrow, offset: '100%'}]\n";
                            mapScript += "    });\n";
                            mapScript += "    routePath.setMap(gmMap??);\n\n";
                        }
                    }
                    if (autoZoom) mapScript += "  gmMap??.fitBounds (bounds);\n";
                    if (!string.IsNullOrEmpty(kmlOverlay))
                    {
                        // Each URL becomes its own KmlLayer; relative paths are made absolute with
                        // the request host over http.
                        string[] kmls = kmlOverlay.Split(';');
                        for (int i = 0; i < kmls.Length; i++)
                        {
                            if (!kmls[i].StartsWith("http"))
                                kmls[i] = "http://" + HttpContext.Current.Request.ServerVariables["HTTP_HOST"] + "/" + kmls[i];
                            mapScript += "  var kmlLayer" + i + " = new google.maps.KmlLayer('" + kmls[i] + "');\n";
                            mapScript += "  kmlLayer" + i + ".setMap(gmMap??);\n";
                        }
                        // With several layers, once the last layer's status changes, the next zoom
                        // change is followed by restoring the configured zoom and center.
                        if (kmls.Length > 1)
                        {
                            if (trace) dmp += "<li>Multiple KML's: centering to " + centerLat + "|" + centerLon;
                            mapScript += "  google.maps.event.addListener(kmlLayer" + (kmls.Length - 1) + ", 'status_changed', function () {\n";
                            mapScript += "    google.maps.event.addListenerOnce(gmMap??, 'zoom_changed', function () {\n";
                            mapScript += "      gmMap??.setZoom(" + cZoom + ");\n";
                            mapScript += "      gmMap??.setCenter(new google.maps.LatLng(" + centerLat.ToString().Replace(",", ".") + "," + centerLon.ToString().Replace(",", ".") + "));\n";
                            mapScript += "    });\n";
                            mapScript += "  });\n";
                        }
                    }
                    // Uses the control from the FullScreenControl.js resource registered in
                    // CreateChildControls.
                    if (_FullScreen)
                        mapScript += "gmMap??.controls[google.maps.ControlPosition.TOP_RIGHT].push(FullScreenControl(gmMap??));\n";

                    // Javascript ******
                    if (!string.IsNullOrEmpty(javaScript))
                        mapScript += javaScript;
                    // Closes the initializer; the 'javascript' option text written just before
                    // runs at its end.
                    mapScript += "}\n";
                    // 'print=<caption>' adds a function that copies the map element's HTML into a
                    // new window and prints it.
                    if (!string.IsNullOrEmpty(printButton))
                    {
                        mapScript += "function gmapPrint() {\n";
                        mapScript += "    var content = window.document.getElementById('??');\n";
                        mapScript += "    var printWindow = window.open('','PrintWebPart','toolbar,width=800,height=600,scrollbars,resizable,menubar');\n";
                        mapScript += "    printWindow.document.open();\n";
                        mapScript += "    printWindow.document.write(content.innerHTML);\n";
                        mapScript += "    printWindow.document.close();\n";
                        mapScript += "    printWindow.focus();\n";
                        mapScript += "    printWindow.print();\n";
                        mapScript += "}\n";
                    }

                    mapScript += "</script>\n";
                    // '??' also occurs in bubble HTML through the showInfo calls and in TextArray,
                    // so this replacement covers those as well.
                    mapScript = mapScript.Replace("??", mapID);
                    lit += mapScript;
                    // Registered once per map id, so each instance initializes its own map.
                    if (!this.Page.ClientScript.IsStartupScriptRegistered("GeoMapperInit" + mapID))
                        this.Page.ClientScript.RegisterStartupScript(typeof(string), "GeoMapperInit" + mapID, "GeoMapperInitialize" + mapID + "();", true);

                    // With '/right' and a visible box, a one-row table puts map and box side by
                    // side.
                    if ((boxright) && (_InfoBoxHeight > 0))
                        lit += "<table border=0 cellspacing=0 cellpadding=0><tr><td style='width:" + mapWidth + "'>"; // side by side
                    lit += "<div class=AEGMmap id=\"" + mapID + "\" style=\"width:" + mapWidth + "; height:" + _MapHeight + "px\"></div>";
                    // InfoBoxHeight 0 omits the box.
                    if (_InfoBoxHeight > 0) // Info Box below map
                    {
                        if (boxright)
                        {
                            lit += "</td><td style='width:" + _InfoBoxHeight + "px'>";// side by side
                            lit += "<div class=AEGMinfobox id=\"" + boxID + "\" style='padding:3px; height:" + _MapHeight + "px; width:" + _InfoBoxHeight + "px; background-color:#ffffcc;" + divStyle + "'>";
                        }
                        else
                            lit += "<div class=AEGMinfobox id=\"" + boxID + "\" style='padding:3px; height:" + _InfoBoxHeight + "px; width:" + mapWidth + "; background-color:#ffffcc;" + divStyle + "'>";
                        // A connected row's info text is shown at once; list items fill the box on
                        // click.
                        if (MapItems == 1) lit += infoBoxText;
                        lit += "</div>";
                        if (boxright)
                            lit += "</td></tr></table>";
                    }
                    if (!string.IsNullOrEmpty(printButton))
                    {
                        lit += "<a href='#' onclick='gmapPrint();'>" + printButton + "</a>";
                    }
                }
                catch (Exception e4)
                {
                    lit += "<br>Map Error:" + e4.Message;
                    if (trace) dmp += "<li>" + e4.StackTrace;
                }
            }
        }
        /// <summary>
        /// Writes what the earlier stages assembled: the filter controls only when mapOK is set,
        /// then lit, footer, license text, CSS and the trace log. It finally resets
        /// mapInstanceCounter so the next request numbers its maps from 1 again.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (isDisabled) return;
            if (trace) dmp += "<li><b>RenderContents</b>";
            if (mapOK)
            {
                EnsureChildControls();
                this.RenderChildren(writer);
            }

            // Loads the SharePoint dialog script so '/popup' details links can call
            // SP.UI.ModalDialog.
            if (SPVersion >= 15)
            {
                lit += "<script type=\"text/javascript\">\n";
                lit += "SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', null);\n";
                lit += "</script>\n";
            }

            // With 'refresh=<seconds>', a timer reloads the page with AEGM=1 and the drop-down
            // selections.
            if ((pageReload > 0) && (mapOK))
            {
                if (trace) dmp += "Page URL=" + pageURL;
                // Cuts a previous AEGM=1 and everything after it, including the '?' or '&' before
                // it, so parameters do not pile up. Example: '/p.aspx?x=1&AEGM=1&Region=2' becomes
                // '/p.aspx?x=1', then '&AEGM=1' and the current selections are appended.
                int p = pageURL.IndexOf("AEGM=1");
                if (p > 0)
                    pageURL = pageURL.Substring(0, p - 1);
                if (pageURL.Contains("?"))
                    pageURL = pageURL + "&AEGM=1" + comboUrlParams;
                else
                    pageURL = pageURL + "?AEGM=1" + comboUrlParams;
                lit += "<script type=\"text/javascript\">\n";
                lit += "function AEGMpageReload" + mapID + "() {\n";
                lit += "  location.href = '" + pageURL + "';";
                lit += "}\n";
                // The option is in seconds; 60 gives a 60000 ms timeout.
                lit += "setTimeout(\"AEGMpageReload" + mapID + "();\"," + pageReload * 1000 + ");\n";
                lit += "</script>\n";
            }
            // lit is written after the child controls, so the filter bar appears above the map.
            writer.Write(lit);
            if (!string.IsNullOrEmpty(_Footer))
            {
                string fTxt = _Footer.Replace("{now}", DateTime.Now.ToLongTimeString());
                writer.Write(fTxt);
            }
            // Tiles without a license get an evaluation banner; otherwise any license message is
            // shown.
            if (isTile && (Licensed == 0))
            {
                writer.Write("<div style='font-size:12px;line-height:17px;box-sizing:border-box;width:100%;background:#eee;padding:8px'><a href='http://www.mapvendor.example/apps/page.asp?Q=5775'><font color=#c00>Evaluation Version</font></a><br>&copy; 2020 <a href='http://www.mapvendor.example'>MAPVENDOR SOFTWARE</a></div>");
            }
            else if (lic != "") writer.Write("<br>" + lic);
            // The 'css' option text is extended and written as one style block.
            cssStyle += " button {min-width:3em}";
            // Collapses elements with the gmnoprint class to zero height.
            if (suppressCopyright) cssStyle += " .gmnoprint {height:0px}";
            writer.Write("<style>" + cssStyle + "</style>");
            // The trace log collected in dmp is written only when tracing is on.
            if (trace) writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + dmp + "</ul>");
            // Reset here so the next request handled on this thread starts numbering its maps from
            // 1.
            mapInstanceCounter = 0;
        }
        #endregion
    }
}
