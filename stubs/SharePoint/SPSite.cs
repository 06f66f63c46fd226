// Stand-in for SharePoint's server object model (Microsoft.SharePoint), not SharePoint itself:
// the members the web part calls, plus the plain constructors and adders a host fills it with.
// Site collections, webs and groups are held in memory; an unknown site, web or group throws,
// as SharePoint does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        public SPContext(SPSite site, SPWeb web)
        {
            Site = site;
            Web = web;
        }

        // The current request's site and web, set by the host.
        public static SPContext Current { get; set; }
        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
    }

    public class SPSite : IDisposable
    {
        static readonly Dictionary<string, SPWeb> sites = new Dictionary<string, SPWeb>(StringComparer.OrdinalIgnoreCase);
        readonly SPWeb rootWeb;
        readonly string url;

        // Holds a site collection under the URL of its root web.
        public SPSite(SPWeb rootWeb)
        {
            this.rootWeb = rootWeb;
            url = rootWeb.Url;
            sites[url] = rootWeb;
        }

        // Opens the site collection that holds the URL.
        public SPSite(string requestUrl)
        {
            url = requestUrl.TrimEnd('/');
            foreach (var site in sites)
            {
                if (IsWithin(url, site.Key))
                {
                    rootWeb = site.Value;
                }
            }
            if (rootWeb == null)
            {
                throw new FileNotFoundException("The site " + requestUrl + " could not be found.");
            }
        }

        // The web of the URL the site was opened with.
        public SPWeb OpenWeb()
        {
            return Deepest(url);
        }

        // A sub web by its URL relative to the site collection.
        public SPWeb OpenWeb(string strUrl)
        {
            string webUrl = (rootWeb.Url + "/" + strUrl.Trim('/')).TrimEnd('/');
            SPWeb web = Deepest(webUrl);
            if (!string.Equals(web.Url, webUrl, StringComparison.OrdinalIgnoreCase))
            {
                throw new FileNotFoundException("The web " + strUrl + " could not be found.");
            }
            return web;
        }

        public void Dispose()
        {
        }

        SPWeb Deepest(string webUrl)
        {
            SPWeb web = null;
            for (SPWeb next = rootWeb; next != null; next = next.Webs.Find(w => IsWithin(webUrl, w.Url)))
            {
                web = next;
            }
            return web;
        }

        static bool IsWithin(string url, string webUrl)
        {
            return (url + "/").StartsWith(webUrl + "/", StringComparison.OrdinalIgnoreCase);
        }
    }

    public class SPWeb : IDisposable
    {
        public SPWeb(string url)
        {
            Url = url.TrimEnd('/');
            Webs = new SPWebCollection();
            Lists = new SPListCollection(this);
            Groups = new SPGroupCollection();
        }

        public string Url { get; private set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string SiteLogoUrl { get; set; }
        public SPWebCollection Webs { get; private set; }
        public SPListCollection Lists { get; private set; }
        public SPGroupCollection Groups { get; private set; }

        public void Dispose()
        {
        }
    }

    public class SPWebCollection : List<SPWeb>
    {
    }

    public class SPGroupCollection : SPNamedCollection<SPGroup>
    {
        public SPGroup Add(string name, params string[] loginNames)
        {
            return Add(name, new SPGroup(loginNames));
        }
    }

    public class SPGroup
    {
        readonly string[] loginNames;

        internal SPGroup(string[] loginNames)
        {
            this.loginNames = loginNames;
        }

        // Whether the request's signed-in user is a member.
        public bool ContainsCurrentUser
        {
            get
            {
                var user = HttpContext.Current.User;
                return user != null && Array.Exists(loginNames, n => string.Equals(n, user.Identity.Name, StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    // Items found by name; an unknown name throws, as SharePoint does.
    public class SPNamedCollection<T>
    {
        readonly Dictionary<string, T> byName = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        public T this[string name]
        {
            get
            {
                if (!Contains(name))
                {
                    throw new ArgumentException(typeof(T).Name + " not found: " + name);
                }
                return byName[name];
            }
        }

        protected bool Contains(string name)
        {
            return name != null && byName.ContainsKey(name);
        }

        protected T Add(string name, T value)
        {
            byName[name] = value;
            return value;
        }
    }
}
