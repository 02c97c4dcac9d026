using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace AEGeoMapper.Tests;

// A copy of the example site served by ./start (fastcgi-mono-server4 behind nginx) on ports of its own for the
// whole run; tests add pages to it that are the example page with other settings of the part.
public sealed class Site : IDisposable
{
    static readonly string Root = FindRoot();
    readonly Process server;
    readonly HttpClient http = new HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(60) };
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "aegm-site-" + Guid.NewGuid().ToString("N"));
    readonly string port;

    public Site()
    {
        http.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0"); // as a browser sends
        CopyFolder(Path.Combine(Root, "example"), Folder);
        File.Delete(StorePath);
        port = FreePortPair().ToString();
        server = Process.Start(new ProcessStartInfo("bash", new[] { Path.Combine(Root, "start"), Folder, port }) { RedirectStandardOutput = true });
        server.OutputDataReceived += (s, e) => { };
        server.BeginOutputReadLine();
        DateTime until = DateTime.Now.AddMinutes(4);
        try
        {
            while (true)
            {
                Assert.False(server.HasExited, "./start stopped");
                Assert.True(DateTime.Now < until, "the example site did not answer");
                try { if (http.GetAsync(Url("/")).Result.StatusCode == HttpStatusCode.OK) break; }
                catch (AggregateException) { }
                Thread.Sleep(500);
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public string StorePath => Path.Combine(Folder, "App_Data", "personalization.xml");

    public string Url(string path) => "http://127.0.0.1:" + port + path;

    // The example page with the part's attributes replaced; returns the page's path.
    public string Page(string name, string attributes)
    {
        string page = File.ReadAllText(Path.Combine(Root, "example", "Default.aspx"));
        page = Regex.Replace(page, "<AE:AEGeoMapper [^>]*/>", "<AE:AEGeoMapper ID=\"Map\" runat=\"server\" " + attributes.Replace("$", "$$") + " />");
        File.WriteAllText(Path.Combine(Folder, name + ".aspx"), page);
        return "/" + name + ".aspx";
    }

    public string Get(string path) => Read(http.GetAsync(Url(path)).Result);

    // Posts the page's form back with its hidden fields and the given values.
    public string PostBack(string path, string page, params (string Name, string Value)[] values)
    {
        var form = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\"[^>]*value=\"([^\"]*)\"")
            .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value))
            .Concat(values.Select(v => new KeyValuePair<string, string>(v.Name, v.Value)));
        return Read(http.PostAsync(Url(path), new FormUrlEncodedContent(form)).Result);
    }

    static string Read(HttpResponseMessage response)
    {
        string body = response.Content.ReadAsStringAsync().Result;
        Assert.True(response.IsSuccessStatusCode, body);
        return body;
    }

    public void Dispose()
    {
        server.Kill(true);
        server.WaitForExit();
        Directory.Delete(Folder, true);
    }

    static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "AEGeoMapper.csproj"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string dir in Directory.GetDirectories(from).Where(d => Path.GetFileName(d) != "bin"))
            CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    // A port whose next port (the FastCGI server's) is free too.
    static int FreePortPair()
    {
        while (true)
        {
            var first = new TcpListener(IPAddress.Loopback, 0);
            first.Start();
            int p = ((IPEndPoint)first.LocalEndpoint).Port;
            try
            {
                var second = new TcpListener(IPAddress.Loopback, p + 1);
                second.Start();
                second.Stop();
                return p;
            }
            catch (SocketException) { }
            finally { first.Stop(); }
        }
    }
}

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<Site> { }

// What the part wrote into a page.
public static class Map
{
    // The marker positions ("lat,lon"), in order.
    public static List<string> Markers(string page) =>
        Regex.Matches(page, @"var point = new google\.maps\.LatLng\(([^)]*)\);").Select(m => m.Groups[1].Value).ToList();

    // The info bubbles of the markers, in order.
    public static List<string> Bubbles(string page) =>
        Regex.Matches(page, "  var s = \"(.*)\";\n").Select(m => m.Groups[1].Value).ToList();

    // The options of the drop-downs, the selected one marked with "*".
    public static List<string> Options(string page) =>
        Regex.Matches(page, "<option (selected=\"selected\" )?value=\"([^\"]*)\"").Select(m => (m.Groups[1].Success ? "*" : "") + m.Groups[2].Value).ToList();

    public static string TextBoxName(string page) =>
        Regex.Match(page, "<input type=\"text\"[^>]* name=\"([^\"]+)\"").Groups[1].Value;
}
