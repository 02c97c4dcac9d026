// Stand-in for SharePoint, the host program of the web part, which cannot run here. It holds only the members
// that src/AEGeoMapper.cs calls. The site collection, its webs, lists, fields, items and views come from one
// XML file whose path is the appSetting "SharePointData" of the hosting site (example/App_Data/sharepoint.xml);
// GetItems evaluates the CAML of a query or a view against the items (see Caml below).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local { get; } = new SPFarm();
        /// <summary>
        /// Fixed here, so every request reports this one build; SharePoint reports the build
        /// installed on the farm.
        /// </summary>
        public Version BuildVersion { get; } = new Version(16, 0, 10337, 12109); // a SharePoint 2019 build
    }
}

namespace Microsoft.SharePoint
{
    public enum SPFieldType { Counter, Text, Note, Number, Boolean, DateTime, Choice, Lookup, User, Calculated }
    public enum SPListTemplateType { GenericList = 100 }
    public enum SPViewScope { Default, Recursive }
    public enum PAGETYPE { PAGE_DISPLAYFORM }

    public class SPContext
    {
        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }

        // One context a request, read from the data file that the site's settings name.
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                SPContext context = http.Items[typeof(SPContext)] as SPContext;
                if (context == null)
                {
                    string path = http.Server.MapPath(WebConfigurationManager.AppSettings["SharePointData"]);
                    SPSite site = new SPSite(XElement.Load(path));
                    context = new SPContext { Site = site, Web = site.OpenWeb("") };
                    http.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }
    }

    public class SPSite
    {
        readonly XElement xml;
        internal SPSite(XElement xml) { this.xml = xml; }

        // A web by its site-relative or server-relative URL; "" or "/" is the root web.
        public SPWeb OpenWeb(string strUrl)
        {
            string url = "/" + strUrl.Trim('/');
            XElement web = xml.Elements("Web").FirstOrDefault(w => string.Equals((string)w.Attribute("Url"), url, StringComparison.OrdinalIgnoreCase));
            if (web == null) throw new FileNotFoundException("There is no Web named \"" + url + "\".");
            return new SPWeb(web);
        }
    }

    public class SPWeb : IDisposable
    {
        readonly XElement xml;
        internal SPWeb(XElement xml) { this.xml = xml; }

        public string ServerRelativeUrl { get { return (string)xml.Attribute("Url"); } }
        public string Url { get { return HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + ServerRelativeUrl.TrimEnd('/'); } }
        public SPListCollection Lists { get { return new SPListCollection(this, xml); } }
        /// <summary>
        /// Does nothing here, while SharePoint's SPWeb.Dispose releases the web's unmanaged
        /// resources.
        /// </summary>
        public void Dispose() { }
    }

    public class SPListCollection
    {
        readonly SPWeb web;
        readonly XElement xml;
        internal SPListCollection(SPWeb web, XElement xml) { this.web = web; this.xml = xml; }

        public SPList this[string strListName]
        {
            get
            {
                XElement list = xml.Elements("List").FirstOrDefault(l => string.Equals((string)l.Attribute("Title"), strListName, StringComparison.OrdinalIgnoreCase));
                if (list == null) throw new ArgumentException("List '" + strListName + "' does not exist at site with URL '" + web.Url + "'.");
                return new SPList(web, list);
            }
        }
    }

    public class SPList
    {
        readonly XElement xml;
        readonly List<SPListItem> items;
        internal SPList(SPWeb web, XElement xml)
        {
            this.xml = xml;
            Title = (string)xml.Attribute("Title");
            Fields = new SPFieldCollection(xml.Elements("Field").Select(f => new SPField(f)).ToList());
            Views = new SPViewCollection(xml.Elements("View").Select(v => new SPView(v)).ToList());
            Forms = new SPFormCollection(this);
            items = xml.Elements("Item").Select(i => new SPListItem(web, this, i)).ToList();
        }

        internal string Title { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public SPViewCollection Views { get; private set; }
        public SPFormCollection Forms { get; private set; }
        public SPListItemCollection Items { get { return new SPListItemCollection(items); } }
        public int ItemCount { get { return items.Count; } }
        public SPListTemplateType BaseTemplate { get { return (SPListTemplateType)((int?)xml.Attribute("Template") ?? (int)SPListTemplateType.GenericList); } }
        public SPView DefaultView { get { return Views.Default; } }

        // The items that the query's Where selects, in the order of its OrderBy; a query inside ViewXml counts the same.
        public SPListItemCollection GetItems(SPQuery query)
        {
            // ViewAttributes is ignored here, and so are the ViewFields and RowLimit of a ViewXml,
            // because only the Query is taken; SharePoint applies them, for example
            // Scope="Recursive" to reach items inside folders.
            string caml = query.Query;
            if (!string.IsNullOrEmpty(query.ViewXml))
                caml = new SPView(XElement.Parse(query.ViewXml)).Query;
            return new SPListItemCollection(Caml.Select(items, caml));
        }
    }

    public class SPField
    {
        internal SPField(XElement xml)
        {
            InternalName = (string)xml.Attribute("Name");
            Title = (string)xml.Attribute("DisplayName") ?? InternalName;
            Type = (SPFieldType)Enum.Parse(typeof(SPFieldType), (string)xml.Attribute("Type"));
            Hidden = (bool?)xml.Attribute("Hidden") ?? false;
        }

        public string Title { get; private set; }
        public string InternalName { get; private set; }
        public SPFieldType Type { get; private set; }
        public bool Hidden { get; private set; }

        public Type FieldValueType
        {
            get
            {
                switch (Type)
                {
                    case SPFieldType.Counter: return typeof(int);
                    case SPFieldType.Number: return typeof(double);
                    case SPFieldType.DateTime: return typeof(DateTime);
                    case SPFieldType.Boolean: return typeof(bool);
                    default: return typeof(string); // Lookup, User and Calculated values stay "id;#value" text
                }
            }
        }

        // A stored text as a value of this field's type; empty is null.
        internal object Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            if (FieldValueType == typeof(bool)) return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            return Convert.ChangeType(text, FieldValueType, CultureInfo.InvariantCulture);
        }
    }

    public class SPFieldCollection : IEnumerable
    {
        readonly List<SPField> fields;
        internal SPFieldCollection(List<SPField> fields) { this.fields = fields; }

        // A field by its display name or its internal name.
        public SPField this[string strDisplayName]
        {
            get
            {
                // Falling back to the internal name goes beyond SharePoint, whose string indexer
                // matches the display name only and throws otherwise; there GetField accepts
                // either name.
                SPField field = Find(strDisplayName);
                if (field == null) throw new ArgumentException("Column '" + strDisplayName + "' does not exist. It may have been deleted by another user.");
                return field;
            }
        }

        public bool ContainsField(string fieldName) { return Find(fieldName) != null; }
        public IEnumerator GetEnumerator() { return fields.GetEnumerator(); }

        SPField Find(string name)
        {
            return fields.FirstOrDefault(f => f.Title == name) ?? fields.FirstOrDefault(f => f.InternalName == name);
        }
    }

    public class SPListItem
    {
        readonly SPWeb web;
        readonly SPList list;
        readonly XElement xml;
        internal SPListItem(SPWeb web, SPList list, XElement xml) { this.web = web; this.list = list; this.xml = xml; }

        public int ID { get { return (int)xml.Attribute("ID"); } }
        public SPFolder Folder { get { return null; } } // the data holds items only, no folders
        public SPFieldCollection Fields { get { return list.Fields; } }
        public SPAttachmentCollection Attachments
        {
            get
            {
                // The prefix is built from the list's title; SharePoint builds it from the list's
                // root folder, whose name can differ from the title.
                string prefix = web.Url + "/Lists/" + list.Title + "/Attachments/" + ID + "/";
                return new SPAttachmentCollection(prefix, xml.Elements("Attachment").Select(a => a.Value).ToList());
            }
        }

        // A value by field display name or internal name, typed by the field's type.
        public object this[string fieldName]
        {
            get
            {
                SPField field = list.Fields[fieldName];
                return field.Parse((string)xml.Attribute(field.InternalName));
            }
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        readonly List<SPListItem> items;
        internal SPListItemCollection(IEnumerable<SPListItem> items) { this.items = items.ToList(); }

        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class SPAttachmentCollection : IEnumerable
    {
        readonly List<string> names;
        internal SPAttachmentCollection(string urlPrefix, List<string> names) { UrlPrefix = urlPrefix; this.names = names; }

        public string UrlPrefix { get; private set; }
        public IEnumerator GetEnumerator() { return names.GetEnumerator(); }
    }

    public class SPFolder { }

    public class SPView
    {
        readonly XElement xml;
        internal SPView(XElement xml) { this.xml = xml; }

        internal string Title { get { return (string)xml.Attribute("DisplayName"); } }
        internal bool IsDefault { get { return (bool?)xml.Attribute("DefaultView") ?? false; } }
        public string Query { get { XElement q = xml.Element("Query"); return q == null ? "" : string.Concat(q.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting))); } }
        public SPViewScope Scope { get { return (SPViewScope)Enum.Parse(typeof(SPViewScope), (string)xml.Attribute("Scope") ?? "Default"); } }
        public string SchemaXml { get { return xml.ToString(SaveOptions.DisableFormatting); } }
    }

    public class SPViewCollection
    {
        readonly List<SPView> views;
        internal SPViewCollection(List<SPView> views) { this.views = views; }

        public SPView this[string strViewName]
        {
            get
            {
                SPView view = views.FirstOrDefault(v => string.Equals(v.Title, strViewName, StringComparison.OrdinalIgnoreCase));
                if (view == null) throw new ArgumentException("View '" + strViewName + "' does not exist.");
                return view;
            }
        }

        internal SPView Default { get { return views.FirstOrDefault(v => v.IsDefault) ?? views.First(); } }
    }

    public class SPForm
    {
        public string Url { get; internal set; }
    }

    public class SPFormCollection
    {
        readonly SPList list;
        internal SPFormCollection(SPList list) { this.list = list; }

        /// <summary>
        /// The page type is ignored and the URL is built from the list's title; SharePoint returns
        /// the form registered for that type under the list's root folder.
        /// </summary>
        public SPForm this[PAGETYPE type] { get { return new SPForm { Url = "Lists/" + list.Title + "/DispForm.aspx" }; } }
    }

    public class SPQuery
    {
        public string Query { get; set; }
        public string ViewXml { get; set; }
        public string ViewAttributes { get; set; }
    }

    // Evaluates a CAML query (Where with And, Or, Eq, Neq, Contains and In; OrderBy) against list items.
    static class Caml
    {
        internal static IEnumerable<SPListItem> Select(IEnumerable<SPListItem> items, string query)
        {
            XElement caml = XElement.Parse("<Query>" + query + "</Query>");
            XElement where = caml.Element("Where");
            if (where != null)
                items = items.Where(i => Matches(i, where.Elements().Single()));
            XElement orderBy = caml.Element("OrderBy");
            if (orderBy == null) return items;
            List<SPListItem> sorted = items.ToList();
            List<XElement> keys = orderBy.Elements("FieldRef").ToList();
            sorted.Sort((a, b) =>
            {
                foreach (XElement key in keys)
                {
                    string name = (string)key.Attribute("Name");
                    int c = Comparer.DefaultInvariant.Compare(Sortable(a[name]), Sortable(b[name]));
                    if (string.Equals((string)key.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase)) c = -c;
                    if (c != 0) return c;
                }
                return 0;
            });
            return sorted;
        }

        static bool Matches(SPListItem item, XElement condition)
        {
            switch (condition.Name.LocalName)
            {
                case "And": return condition.Elements().All(c => Matches(item, c));
                case "Or": return condition.Elements().Any(c => Matches(item, c));
            }
            object value = item[(string)condition.Element("FieldRef").Attribute("Name")];
            switch (condition.Name.LocalName)
            {
                case "Eq": return Compare(value, condition.Element("Value").Value) == 0;
                case "Neq": return Compare(value, condition.Element("Value").Value) != 0;
                case "Contains": return value != null && Text(value).IndexOf(condition.Element("Value").Value, StringComparison.OrdinalIgnoreCase) >= 0;
                case "In": return condition.Element("Values").Elements("Value").Any(v => Compare(value, v.Value) == 0);
                // Lt, Leq, Gt, Geq, IsNull, IsNotNull, BeginsWith and the other CAML comparisons
                // that SharePoint evaluates throw here.
                default: throw new NotSupportedException("CAML element <" + condition.Name.LocalName + "> is not supported.");
            }
        }

        // Compares a typed item value with a CAML value text; text compares without case, as SharePoint does.
        static int Compare(object value, string caml)
        {
            if (value == null) return string.IsNullOrEmpty(caml) ? 0 : -1;
            if (value is bool) return ((bool)value).CompareTo(caml == "1" || caml.Equals("true", StringComparison.OrdinalIgnoreCase));
            if (value is string) return string.Compare(Text(value), caml, StringComparison.OrdinalIgnoreCase);
            return ((IComparable)value).CompareTo(Convert.ChangeType(caml, value.GetType(), CultureInfo.InvariantCulture));
        }

        // The text of a value; "id;#value" (Lookup, User, Calculated) gives its value.
        static string Text(object value)
        {
            string s = Convert.ToString(value, CultureInfo.InvariantCulture);
            int p = s.IndexOf(";#");
            return p >= 0 ? s.Substring(p + 2) : s;
        }

        static object Sortable(object value) { return value is string ? Text(value).ToLowerInvariant() : value; }
    }
}
