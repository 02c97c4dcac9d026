// Stand-ins for the parts of ASP.NET's web part framework that Mono's System.Web lacks or cannot run, with only
// the members that src/ calls: WebPartManager, WebPartDisplayMode and ConnectionConsumerAttribute are missing,
// and Mono's WebPart has no CreateEditorParts, throws when it renders and never renders or posts back the child
// controls a part adds. They are declared in the global namespace on purpose: C# binds a type name to a type of
// the global namespace before one imported by a using directive, so src/ binds to these unchanged.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;

public class WebPart : Panel, INamingContainer
{
    string title = "";

    public string Title
    {
        get { return title; }
        set { title = value ?? ""; }
    }

    public WebPartExportMode ExportMode { get; set; }

    public virtual EditorPartCollection CreateEditorParts()
    {
        return EditorPartCollection.Empty;
    }

    // Asks the page's manager to keep this part's changed personalizable properties.
    protected void SetPersonalizationDirty()
    {
        WebPartManager manager = WebPartManager.GetCurrentWebPartManager(Page);
        if (manager != null) manager.SetDirty(this);
    }
}

public class WebPartDisplayMode
{
}

[AttributeUsage(AttributeTargets.Method)]
public class ConnectionConsumerAttribute : Attribute
{
    public ConnectionConsumerAttribute(string displayName, string id) { }
}

// The page's web part manager. It keeps the parts' personalization ([Personalizable] properties that a part
// changed and marked with SetPersonalizationDirty) in App_Data/personalization.xml, keyed by page and part,
// and gives it back to the parts on later requests once the page's controls are initialized.
public class WebPartManager : Control
{
    public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode();
    public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode();

    readonly Dictionary<WebPart, Dictionary<string, string>> loaded = new Dictionary<WebPart, Dictionary<string, string>>();
    readonly HashSet<WebPart> dirty = new HashSet<WebPart>();

    public WebPartManager() { DisplayMode = BrowseDisplayMode; }

    public WebPartDisplayMode DisplayMode { get; set; }

    public static WebPartManager GetCurrentWebPartManager(Page page)
    {
        return page.Items[typeof(WebPartManager)] as WebPartManager;
    }

    internal void SetDirty(WebPart part) { dirty.Add(part); }

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        Page.Items[typeof(WebPartManager)] = this;
        Page.InitComplete += (sender, args) => LoadPersonalization();
        Page.SaveStateComplete += (sender, args) => SavePersonalization();
    }

    string StorePath { get { return Page.Server.MapPath("~/App_Data/personalization.xml"); } }
    XElement Store { get { return System.IO.File.Exists(StorePath) ? XElement.Load(StorePath) : new XElement("Personalization"); } }

    static IEnumerable<PropertyDescriptor> Personalizable(WebPart part)
    {
        return TypeDescriptor.GetProperties(part).Cast<PropertyDescriptor>().Where(p => ((PersonalizableAttribute)p.Attributes[typeof(PersonalizableAttribute)]).IsPersonalizable);
    }

    static IEnumerable<WebPart> Parts(Control control)
    {
        foreach (Control child in control.Controls)
        {
            if (child is WebPart) yield return (WebPart)child;
            foreach (WebPart part in Parts(child)) yield return part;
        }
    }

    XElement Entry(XElement store, WebPart part)
    {
        return store.Elements("Part").FirstOrDefault(p => (string)p.Attribute("Page") == Page.AppRelativeVirtualPath && (string)p.Attribute("ID") == part.ID);
    }

    void LoadPersonalization()
    {
        XElement store = Store;
        foreach (WebPart part in Parts(Page))
        {
            XElement entry = Entry(store, part);
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (PropertyDescriptor property in Personalizable(part))
            {
                XElement stored = entry == null ? null : entry.Elements("Property").FirstOrDefault(p => (string)p.Attribute("Name") == property.Name);
                if (stored != null) property.SetValue(part, property.Converter.ConvertFromInvariantString(stored.Value));
                values[property.Name] = property.Converter.ConvertToInvariantString(property.GetValue(part));
            }
            loaded[part] = values;
        }
    }

    void SavePersonalization()
    {
        if (dirty.Count == 0) return;
        XElement store = Store;
        foreach (WebPart part in dirty.Where(loaded.ContainsKey))
        {
            XElement entry = Entry(store, part);
            if (entry == null)
                store.Add(entry = new XElement("Part", new XAttribute("Page", Page.AppRelativeVirtualPath), new XAttribute("ID", part.ID)));
            foreach (PropertyDescriptor property in Personalizable(part))
            {
                string value = property.Converter.ConvertToInvariantString(property.GetValue(part));
                if (value == loaded[part][property.Name]) continue;
                entry.Elements("Property").Where(p => (string)p.Attribute("Name") == property.Name).Remove();
                entry.Add(new XElement("Property", new XAttribute("Name", property.Name), value));
            }
        }
        store.Save(StorePath);
    }
}
