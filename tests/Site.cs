using System;
using System.IO;
using System.Text.RegularExpressions;
using LanroNo.Example;

namespace LanroNo.Tests
{
    // A site folder of the test's own: the example's page holding the part with the test's properties,
    // the example's web.config with the test's appSettings, and the example's content with its dates
    // moved so that the sample's "today" (2026-12-14) is today. Rendered through the example's Host.
    public class Site
    {
        static readonly string example = FindExample();

        // Each application keeps watching its folder through inotify, and the user's 128 instances run out
        // long before the tests' applications do; nothing here changes a file that a running application must see.
        static Site()
        {
            Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", "disabled");
        }
        readonly string folder;
        readonly Host host;

        public Site(string properties, string appSettings = "", string pageLoad = "")
        {
            folder = Path.Combine(Path.GetTempPath(), "LanroNo.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "bin"));
            foreach (string file in new[] { "Host.exe", "LanroNo.dll", "Microsoft.SharePoint.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, "bin", file));
            string page = File.ReadAllText(Path.Combine(example, "Default.aspx"));
            page = Regex.Replace(page, "<LanroNo:ElviMex [^>]*/>", "<LanroNo:ElviMex runat=\"server\" ID=\"Rollup\" " + properties + " />");
            File.WriteAllText(Path.Combine(folder, "Default.aspx"), page.Replace("new QueryStringFilter());", "new QueryStringFilter());" + pageLoad));
            string config = File.ReadAllText(Path.Combine(example, "web.config"));
            File.WriteAllText(Path.Combine(folder, "web.config"), config.Replace("<appSettings>", "<appSettings>" + appSettings));
            ChangeContent(content => content);
            host = Host.Create(folder);
        }

        public static string Render(string properties, string query = "", string appSettings = "")
        {
            return new Site(properties, appSettings).Render(query);
        }

        public string Render(string query = "")
        {
            return host.Render("Default.aspx", query);
        }

        public string Folder { get { return folder; } }

        public void ChangeContent(Func<string, string> change)
        {
            TimeSpan shift = DateTime.Today - new DateTime(2026, 12, 14);
            string content = Regex.Replace(File.ReadAllText(Path.Combine(example, "content.xml")), "Created=\"([^\"]*)\"",
                m => "Created=\"" + DateTime.Parse(m.Groups[1].Value).Add(shift).ToString("yyyy-MM-dd HH:mm:ss") + "\"");
            File.WriteAllText(Path.Combine(folder, "content.xml"), change(content));
        }

        static string FindExample()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "example", "Default.aspx"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, "example");
        }
    }
}
