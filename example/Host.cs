// The host's part of the start: creates the ASP.NET application for a site folder, runs one request
// for a page and prints the HTML. The page, the web part and the SharePoint stand-in do the rest.
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace LanroNo.Example
{
    public class Host : MarshalByRefObject
    {
        public static Host Create(string siteFolder)
        {
            return (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", Path.GetFullPath(siteFolder));
        }

        public string Render(string page, string query)
        {
            StringWriter writer = new StringWriter();
            HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, query, writer));
            return writer.ToString();
        }

        static void Main(string[] args)
        {
            Console.Write(Create(args[0]).Render(args[1], args.Length > 2 ? args[2] : ""));
        }
    }
}
