// Does the web server's part for the example site, since Debian's xsp4 does not start on this Mono:
// hosts ASP.NET over the site folder, processes one request for the page and prints what it renders.
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace SiteHost
{
    public class SiteHost : MarshalByRefObject
    {
        public static void Main(string[] args)
        {
            var siteDir = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            var host = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", siteDir);
            Console.Write(host.Render("Default.cshtml"));
        }

        public string Render(string page)
        {
            var writer = new StringWriter();
            HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, "", writer));
            return writer.ToString();
        }
    }
}
