// Stand-in for the SharePoint client object model (Microsoft.SharePoint.Client): the context, its request batch and sign-in settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net;
using System.Security;

namespace Microsoft.SharePoint.Client
{
    /// <summary>An object of an in-memory site. Its requests wait for ExecuteQuery, where an object that doesn't exist fails.</summary>
    public class ClientObject
    {
        internal ClientObject Parent;

        /// <summary>Why the object doesn't exist on the site, if it doesn't.</summary>
        internal Exception Missing;

        public ClientContext Context => Site.CurrentContext;

        internal Web Site => this as Web ?? Parent.Site;

        /// <summary>True once a query has loaded the object (all its properties at once).</summary>
        public bool IsPropertyAvailable(string propertyName)
        {
            // Any property name counts once the object is loaded, unlike the real client model,
            // which tracks each property on its own.
            return Context.Loaded.Contains(this);
        }

        internal void Request(Action action)
        {
            Context.Enqueue(this, action);
        }

        internal void CheckExists()
        {
            for (var o = this; o != null; o = o.Parent)
            {
                if (o.Missing != null)
                {
                    throw o.Missing;
                }
            }
        }
    }

    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T>
    {
        internal readonly List<T> Items = new List<T>();

        public int Count => Items.Count;

        public T this[int index] => Items[index];

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ClientContext : IDisposable
    {
        private readonly List<KeyValuePair<ClientObject, Action>> pending = new List<KeyValuePair<ClientObject, Action>>();
        private readonly Web web;
        internal readonly HashSet<ClientObject> Loaded = new HashSet<ClientObject>();

        public ClientContext(string webFullUrl)
        {
            web = Web.Find(webFullUrl) ?? new Web(webFullUrl, null) { Missing = new WebException("The remote server returned an error: (404) Not Found.") };
        }

        public Web Web
        {
            get
            {
                web.CurrentContext = this;
                return web;
            }
        }

        /// <summary>
        /// Only stored; nothing here reads it, while the real context uses it as the request's
        /// timeout.
        /// </summary>
        public int RequestTimeout { get; set; }
        public ClientAuthenticationMode AuthenticationMode { get; set; }
        public ICredentials Credentials { get; set; }
        public FormsAuthenticationLoginInfo FormsAuthenticationLoginInfo { get; set; }

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            // The retrieval expressions are ignored, and the whole object is marked loaded,
            // whereas the real Load fetches only the properties named.
            Enqueue(clientObject, null);
        }

        public T CastTo<T>(ClientObject obj) where T : ClientObject
        {
            // A plain cast throws here when obj is not already a T, whereas the real CastTo gives
            // a T proxy for the same server object.
            return (T)obj;
        }

        internal void Enqueue(ClientObject target, Action action)
        {
            pending.Add(new KeyValuePair<ClientObject, Action>(target, action));
        }

        /// <summary>Runs the batch in order; the first failure ends it, and the next batch starts empty.</summary>
        public void ExecuteQuery()
        {
            var requests = pending.ToArray();
            pending.Clear();
            foreach (var request in requests)
            {
                request.Key.CheckExists();
                request.Value?.Invoke();
                Loaded.Add(request.Key);
            }
        }

        public void Dispose()
        {
            pending.Clear();
        }
    }

    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }

    public class ServerException : Exception
    {
        internal ServerException(string message, string serverErrorTypeName) : base(message)
        {
            ServerErrorTypeName = serverErrorTypeName;
        }

        public string ServerErrorTypeName { get; }
    }

    public enum ClientAuthenticationMode { Default, FormsAuthentication, Anonymous }

    /// <summary>SharePoint Online sign-in: kept, not checked.</summary>
    public class SharePointOnlineCredentials : ICredentials
    {
        private readonly SecureString password;

        public SharePointOnlineCredentials(string username, SecureString password)
        {
            UserName = username;
            this.password = password;
        }

        public string UserName { get; }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return new NetworkCredential(UserName, password);
        }
    }

    /// <summary>Forms-based sign-in: kept, not checked.</summary>
    public class FormsAuthenticationLoginInfo
    {
        public FormsAuthenticationLoginInfo(string loginName, string password)
        {
            LoginName = loginName;
            Password = password;
        }

        public string LoginName { get; }
        public string Password { get; }
    }
}
