<%@ Page Language="C#" %>
<%@ Register TagPrefix="AE" Namespace="AEGeoMapperWebpart" Assembly="AEGeoMapper" %>
<%@ Register TagPrefix="WP" Namespace="" Assembly="Stubs" %>
<%@ Import Namespace="System.Collections.Specialized" %>
<%@ Import Namespace="System.ComponentModel" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<script runat="server">
    // This page does SharePoint's part for the map web part: the web part manager, edit mode with a tool pane
    // that shows the part's editor parts, and two connection providers fed by the request.

    // ?field=ID=1,3 (items to map) or ?field=<KML address>
    class FieldProvider : IWebPartField
    {
        readonly string value;
        public FieldProvider(string value) { this.value = value; }
        public PropertyDescriptor Schema { get { return null; } }
        public void GetFieldValue(FieldCallback callback) { callback(value); }
    }

    // ?Latitude=..&Longitude=.. (and Title, ZoomLevel): one row to map
    class RowProvider : IWebPartRow
    {
        readonly DataView view;
        public RowProvider(NameValueCollection query)
        {
            DataTable table = new DataTable();
            foreach (string column in new[] { "Title", "Latitude", "Longitude", "ZoomLevel" })
                table.Columns.Add(column);
            table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => string.IsNullOrEmpty(query[c.ColumnName]) ? DBNull.Value : (object)query[c.ColumnName]).ToArray());
            view = table.DefaultView;
        }
        public PropertyDescriptorCollection Schema { get { return ((ITypedList)view).GetItemProperties(null); } }
        public void GetRowData(RowCallback callback) { callback(view[0]); }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.QueryString["edit"] == "1")
            Manager.DisplayMode = WebPartManager.EditDisplayMode;
        if (Request.QueryString["field"] != null)
            Map.SetConnectionInterface(new FieldProvider(Request.QueryString["field"]));
        if (Request.QueryString["Latitude"] != null)
            Map.SetConnectionInterface(new RowProvider(Request.QueryString));
        // Mono's EditorPart cannot sit in the control tree outside an editor zone: the tool pane renders them.
        ToolPane.SetRenderMethodDelegate((writer, container) =>
        {
            if (Manager.DisplayMode == WebPartManager.EditDisplayMode)
                foreach (EditorPart part in Map.CreateEditorParts())
                    part.RenderControl(writer);
        });
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><title>Map web part example</title></head>
<body>
<form runat="server">
  <WP:WebPartManager ID="Manager" runat="server" />
  <AE:AEGeoMapper ID="Map" runat="server" Title="Places" ListName="Places" MapWidth="600" MapHeight="400" Zoom="-1"
      InfoBubbleTemplate="{Title},{Description},{Opened}" ToolTipTemplate="{Title}" SearchFilter="Title;@Category" MarkerColumn="Category" FullScreen="true" />
  <asp:PlaceHolder ID="ToolPane" runat="server" />
</form>
</body>
</html>
