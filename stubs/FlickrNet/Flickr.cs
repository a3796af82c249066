/*
 * Stand-in for the FlickrNet library, which NuGet does not serve. It holds only the members that
 * TELDAFEN.FlickrManager calls. Each call is an HTTP GET in Flickr's REST format to the address in
 * the environment variable FLICKR_API_URL (default http://127.0.0.1:8731/), whose answer is parsed;
 * an answer <rsp stat="fail"> throws FlickrApiException with the error's code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace FlickrNet
{
    public enum AuthLevel { Read }

    public enum SafetyLevel { Restricted = 3 }

    [Flags]
    public enum PhotoSearchExtras { Views = 1, SquareUrl = 2 }

    public class Flickr
    {
        private readonly string m_apiKey;
        private readonly string m_baseUrl;

        /// <summary>
        /// The shared secret is dropped and no api_sig is ever added, whereas FlickrNet signs
        /// authenticated calls and authorization URLs with it.
        /// </summary>
        public Flickr(string apiKey, string sharedSecret)
        {
            m_apiKey = apiKey;
            m_baseUrl = Environment.GetEnvironmentVariable("FLICKR_API_URL") ?? "http://127.0.0.1:8731/";
            if (!m_baseUrl.EndsWith("/")) m_baseUrl += "/";
        }

        /// <summary>
        /// Setting this changes nothing here, since this stub keeps no cache; in FlickrNet it turns
        /// off the library's cached responses.
        /// </summary>
        public static bool CacheDisabled { get; set; }

        public string AuthToken { get; set; }

        public string AuthGetFrob()
        {
            return (string)Call("flickr.auth.getFrob").Element("frob");
        }

        public string AuthCalcUrl(string frob, AuthLevel authLevel)
        {
            return m_baseUrl + "services/auth/" + Query("api_key", m_apiKey, "perms", authLevel.ToString().ToLowerInvariant(), "frob", frob);
        }

        public Auth AuthGetToken(string frob)
        {
            return new Auth(Call("flickr.auth.getToken", "frob", frob).Element("auth"));
        }

        public Auth AuthCheckToken(string token)
        {
            if (string.IsNullOrEmpty(token)) throw new ArgumentNullException("token");
            return new Auth(Call("flickr.auth.checkToken", "auth_token", token).Element("auth"));
        }

        public PublicGroupInfoCollection PeopleGetPublicGroups(string userId)
        {
            var groups = new PublicGroupInfoCollection();
            groups.AddRange(Call("flickr.people.getPublicGroups", "user_id", userId).Element("groups").Elements("group")
                .Select(g => new ContextGroup((string)g.Attribute("nsid"), (string)g.Attribute("name"))));
            return groups;
        }

        public PhotoCollection PeopleGetPublicPhotos(string userId, int page, int perPage, SafetyLevel safetyLevel, PhotoSearchExtras extras)
        {
            var names = new List<string>();
            if ((extras & PhotoSearchExtras.Views) != 0) names.Add("views");
            if ((extras & PhotoSearchExtras.SquareUrl) != 0) names.Add("url_sq");
            XElement photos = Call("flickr.people.getPublicPhotos", "user_id", userId, "safe_search", ((int)safetyLevel).ToString(),
                "extras", string.Join(",", names), "page", page.ToString(), "per_page", perPage.ToString()).Element("photos");
            var collection = new PhotoCollection { Pages = (int)photos.Attribute("pages"), Total = (int)photos.Attribute("total") };
            collection.AddRange(photos.Elements("photo").Select(p => new Photo
            {
                PhotoId = (string)p.Attribute("id"),
                OwnerId = (string)p.Attribute("owner"),
                Secret = (string)p.Attribute("secret"),
                Server = (string)p.Attribute("server"),
                Farm = (string)p.Attribute("farm"),
                Title = (string)p.Attribute("title"),
                Views = (int?)p.Attribute("views"),
                SquareThumbnailUrl = (string)p.Attribute("url_sq")
            }));
            return collection;
        }

        public PhotoInfo PhotosGetInfo(string photoId)
        {
            XElement photo = Call("flickr.photos.getInfo", "photo_id", photoId).Element("photo");
            return new PhotoInfo { PhotoId = (string)photo.Attribute("id"), Title = (string)photo.Element("title") };
        }

        public AllContexts PhotosGetAllContexts(string photoId)
        {
            XElement rsp = Call("flickr.photos.getAllContexts", "photo_id", photoId);
            var all = new AllContexts();
            all.Groups.AddRange(rsp.Elements("pool").Select(p => new ContextGroup((string)p.Attribute("id"), (string)p.Attribute("title"))));
            return all;
        }

        // Sends one REST call and returns the <rsp> element of its answer.
        private XElement Call(string method, params string[] arguments)
        {
            var all = new List<string> { "method", method, "api_key", m_apiKey };
            if (!string.IsNullOrEmpty(AuthToken) && !arguments.Contains("auth_token")) all.AddRange(new[] { "auth_token", AuthToken });
            all.AddRange(arguments);
            string answer;
            using (var client = new WebClient())
            {
                answer = client.DownloadString(m_baseUrl + "services/rest/" + Query(all.ToArray()));
            }
            XElement rsp = XDocument.Parse(answer).Root;
            if ((string)rsp.Attribute("stat") != "ok")
            {
                XElement err = rsp.Element("err");
                throw new FlickrApiException((int)err.Attribute("code"), (string)err.Attribute("msg"));
            }
            return rsp;
        }

        private static string Query(params string[] pairs)
        {
            var parts = new List<string>();
            for (int i = 0; i < pairs.Length; i += 2)
                parts.Add(pairs[i] + "=" + Uri.EscapeDataString(pairs[i + 1] ?? ""));
            return "?" + string.Join("&", parts);
        }
    }

    public class FlickrApiException : Exception
    {
        public FlickrApiException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; private set; }
    }

    public class Auth
    {
        internal Auth(XElement auth)
        {
            Token = (string)auth.Element("token");
            XElement user = auth.Element("user");
            User = new AuthUser { UserId = (string)user.Attribute("nsid"), UserName = (string)user.Attribute("username") };
        }

        public string Token { get; private set; }
        public AuthUser User { get; private set; }
    }

    public class AuthUser
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
    }

    public class Photo
    {
        public string PhotoId { get; set; }
        public string OwnerId { get; set; }
        public string Secret { get; set; }
        public string Server { get; set; }
        public string Farm { get; set; }
        public string Title { get; set; }
        public int? Views { get; set; }
        public string SquareThumbnailUrl { get; set; }

        public string SmallUrl
        {
            get { return string.Format("https://farm{0}.staticflickr.com/{1}/{2}_{3}_m.jpg", Farm, Server, PhotoId, Secret); }
        }

        public string WebUrl
        {
            get { return string.Format("https://www.flickr.com/photos/{0}/{1}/", OwnerId, PhotoId); }
        }
    }

    public class PhotoCollection : List<Photo>
    {
        public int Pages { get; set; }
        public int Total { get; set; }
    }

    public class PhotoInfo
    {
        public string PhotoId { get; set; }
        public string Title { get; set; }
    }

    public class ContextGroup
    {
        public ContextGroup(string groupId, string title)
        {
            GroupId = groupId;
            Title = title;
        }

        public string GroupId { get; private set; }
        public string Title { get; private set; }
    }

    public class PublicGroupInfoCollection : List<ContextGroup>
    {
    }

    public class AllContexts
    {
        public AllContexts()
        {
            Groups = new List<ContextGroup>();
        }

        public List<ContextGroup> Groups { get; private set; }
    }
}
