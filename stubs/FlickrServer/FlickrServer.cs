/*
 * Stand-in for the Flickr service, which can't be had here. A small HTTP server on 127.0.0.1 that
 * answers the REST calls the FlickrNet stand-in sends (services/rest/) from an account data file,
 * and grants a frob when its authorization page (services/auth/?frob=...) is visited, as a person
 * does in the browser. Frobs and tokens live in memory.
 * Start: FlickrServer <account.xml> [port], port 8731 when none is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace FlickrServer
{
    public class FlickrServer : IDisposable
    {
        private readonly XElement m_account;
        private readonly HttpListener m_listener = new HttpListener();
        private readonly Dictionary<string, bool> m_frobs = new Dictionary<string, bool>();
        private readonly HashSet<string> m_tokens = new HashSet<string>();

        public FlickrServer(string accountFile, int port)
        {
            m_account = XDocument.Load(accountFile).Root;
            Url = "http://127.0.0.1:" + port + "/";
            m_listener.Prefixes.Add(Url);
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        public static void Main(string[] args)
        {
            using (var server = new FlickrServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 8731))
            {
                Console.WriteLine("Flickr stand-in listening on " + server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        private void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string answer;
                string type = "text/xml";
                if (context.Request.Url.AbsolutePath.StartsWith("/services/auth"))
                {
                    answer = Grant(context.Request.QueryString["frob"]);
                    type = "text/html";
                }
                else
                    answer = Answer(context.Request.QueryString).ToString();
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = type + "; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Granting needs no sign-in or approval: any visit with a known frob marks it granted,
        /// unlike Flickr's page, where the person logs in and approves access.
        /// </summary>
        private string Grant(string frob)
        {
            if (frob == null || !m_frobs.ContainsKey(frob))
                return "<html><body>Unknown frob.</body></html>";
            m_frobs[frob] = true;
            return "<html><body>Access granted. You can close this page.</body></html>";
        }

        private XElement Answer(System.Collections.Specialized.NameValueCollection query)
        {
            // The api_key argument is never checked, whereas Flickr answers an invalid key with
            // error 100.
            switch (query["method"])
            {
                case "flickr.auth.getFrob":
                    string frob = Guid.NewGuid().ToString("N");
                    m_frobs[frob] = false;
                    return Ok(new XElement("frob", frob));
                case "flickr.auth.getToken":
                    if (!m_frobs.TryGetValue(query["frob"] ?? "", out bool granted) || !granted)
                        return Fail(108, "Invalid frob");
                    m_frobs.Remove(query["frob"]);
                    string token = Guid.NewGuid().ToString("N");
                    m_tokens.Add(token);
                    return Ok(Auth(token));
                case "flickr.auth.checkToken":
                    return m_tokens.Contains(query["auth_token"] ?? "") ? Ok(Auth(query["auth_token"])) : Fail(98, "Invalid auth token");
                case "flickr.people.getPublicPhotos":
                    return PublicPhotos(query);
                case "flickr.people.getPublicGroups":
                    return Ok(new XElement("groups", m_account.Elements("group")
                        .Select(g => new XElement("group", new XAttribute("nsid", (string)g.Attribute("id")), g.Attribute("name")))));
                case "flickr.photos.getInfo":
                    XElement photo = FindPhoto(query["photo_id"]);
                    return photo == null ? Fail(1, "Photo not found") : Ok(new XElement("photo",
                        photo.Attributes().Where(a => a.Name != "title" && a.Name != "groups"), new XElement("title", (string)photo.Attribute("title"))));
                case "flickr.photos.getAllContexts":
                    photo = FindPhoto(query["photo_id"]);
                    if (photo == null) return Fail(1, "Photo not found");
                    var groups = ((string)photo.Attribute("groups") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    return Ok(m_account.Elements("group").Where(g => groups.Contains((string)g.Attribute("id")))
                        .Select(g => new XElement("pool", g.Attribute("id"), new XAttribute("title", (string)g.Attribute("name")))).ToArray());
                default:
                    return Fail(112, "Method \"" + query["method"] + "\" not found");
            }
        }

        private XElement PublicPhotos(System.Collections.Specialized.NameValueCollection query)
        {
            if (query["user_id"] != (string)m_account.Attribute("nsid"))
                return Fail(1, "User not found");
            int page = Math.Max(1, int.Parse(query["page"] ?? "1"));
            int perPage = int.Parse(query["per_page"] ?? "100");
            string[] extras = (query["extras"] ?? "").Split(',');
            var all = m_account.Elements("photo").ToList();
            return Ok(new XElement("photos",
                new XAttribute("page", page), new XAttribute("pages", (all.Count + perPage - 1) / perPage),
                new XAttribute("perpage", perPage), new XAttribute("total", all.Count),
                all.Skip((page - 1) * perPage).Take(perPage).Select(p => new XElement("photo",
                    p.Attribute("id"), new XAttribute("owner", (string)m_account.Attribute("nsid")), p.Attribute("secret"),
                    p.Attribute("server"), p.Attribute("farm"), p.Attribute("title"),
                    extras.Contains("views") ? p.Attribute("views") : null,
                    extras.Contains("url_sq") ? new XAttribute("url_sq", string.Format("https://farm{0}.staticflickr.com/{1}/{2}_{3}_s.jpg",
                        (string)p.Attribute("farm"), (string)p.Attribute("server"), (string)p.Attribute("id"), (string)p.Attribute("secret"))) : null))));
        }

        private XElement FindPhoto(string id)
        {
            return m_account.Elements("photo").FirstOrDefault(p => (string)p.Attribute("id") == id);
        }

        private XElement Auth(string token)
        {
            // Every token reports read permission for the single account in the file, unlike
            // Flickr, which reports the permission that was actually granted.
            return new XElement("auth", new XElement("token", token), new XElement("perms", "read"),
                new XElement("user", m_account.Attribute("nsid"), m_account.Attribute("username")));
        }

        private static XElement Ok(params object[] content)
        {
            return new XElement("rsp", new XAttribute("stat", "ok"), content);
        }

        private static XElement Fail(int code, string message)
        {
            return new XElement("rsp", new XAttribute("stat", "fail"),
                new XElement("err", new XAttribute("code", code), new XAttribute("msg", message)));
        }
    }
}
