// Stand-in for the GreenWorld entities data service (a WCF Data Service over the game's
// database), which is not part of this repository. It answers, read-only, GET <Set>, <Set>()
// and <Set>(<id>) with an Atom feed of the rows of a data file, and 404 to anything else.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace GreenWorldEntitiesService
{
    public class Program
    {
        static readonly XNamespace atom = "http://www.w3.org/2005/Atom";
        static readonly XNamespace d = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        static readonly XNamespace m = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

        static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["ServiceUrl"];
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GreenWorldData.xml");
            Start(url, dataFile);
            Console.WriteLine("GreenWorld entities data service stand-in listening at " + url);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// serves the rows of the data file at the url, on a background thread
        /// </summary>
        public static HttpListener Start(string url, string dataFile)
        {
            XElement data = XElement.Load(dataFile);
            Uri root = new Uri(url.EndsWith("/") ? url : url + "/");
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(root.ToString());
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url);
                    Answer(context, data, root);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Answer(HttpListenerContext context, XElement data, Uri root)
        {
            // Only the path is read, so query options such as $filter or $top are ignored here,
            // whereas the real service applies them.
            string resource = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring(root.AbsolutePath.Length));
            Match match = Regex.Match(resource, @"^(\w+)(\(\)|\((\d+)\))?$");
            XElement set = match.Success && context.Request.HttpMethod == "GET" ? data.Element(match.Groups[1].Value) : null;
            var rows = set == null ? null : set.Elements().Where(row => !match.Groups[3].Success || row.Attribute("Id").Value == match.Groups[3].Value).ToList();

            if (rows == null || (match.Groups[3].Success && rows.Count == 0))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }

            string setUrl = root + set.Name.LocalName;
            string updated = DateTime.UtcNow.ToString("o");
            // A request for one key, <Set>(<id>), still gets a feed holding a single entry,
            // whereas the real service answers it with the entry alone.
            XElement feed = new XElement(atom + "feed",
                new XAttribute(XNamespace.Xmlns + "d", d),
                new XAttribute(XNamespace.Xmlns + "m", m),
                new XElement(atom + "id", setUrl),
                new XElement(atom + "title", set.Name.LocalName),
                new XElement(atom + "updated", updated),
                rows.Select(row => Entry(setUrl + "(" + row.Attribute("Id").Value + ")", row, updated)));

            byte[] body = Encoding.UTF8.GetBytes(feed.ToString());
            context.Response.ContentType = "application/atom+xml";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        static XElement Entry(string id, XElement row, string updated)
        {
            // Every property is written as untyped text with no m:type attribute, whereas the real
            // service marks non-string values with their Edm type.
            return new XElement(atom + "entry",
                new XElement(atom + "id", id),
                new XElement(atom + "title", ""),
                new XElement(atom + "updated", updated),
                new XElement(atom + "author", new XElement(atom + "name", "")),
                new XElement(atom + "link", new XAttribute("rel", "edit"), new XAttribute("title", row.Name.LocalName), new XAttribute("href", id)),
                new XElement(atom + "content", new XAttribute("type", "application/xml"),
                    new XElement(m + "properties", row.Attributes().Select(a => new XElement(d + a.Name.LocalName, a.Value)))));
        }
    }
}
