// Stand-in for SharePoint CSOM / PnP written for this project: the client runtime (contexts, objects, results) over an in-memory SharePoint.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Keeps a per-thread active context and a queue of server failures that stand in for a CSOM
    /// request batch. Calls act on the in-memory store at once, where CSOM queues them until
    /// ExecuteQuery. Fail adds to the active context's queue. ExecuteQuery saves the store through
    /// Store.Save and throws the first queued failure, and an ExceptionHandlingScope try block
    /// drops what was queued inside it. Load fetches nothing: it only applies a Where filter to a
    /// collection and makes a missing file fail unless Exists is asked for.
    /// </summary>
    public class ClientRuntimeContext : IDisposable
    {
        [ThreadStatic] internal static ClientRuntimeContext Active;
        List<Exception> pending;
        WeakReference<ClientRuntimeContext> outer;
        ICredentials credentials;

        public ClientRuntimeContext(string url) : this(url, true) { }
        internal ClientRuntimeContext(string url, bool activate) { Url = url; if (activate) { outer = new WeakReference<ClientRuntimeContext>(Active); Active = this; } }

        public string Url { get; }
        public int RequestTimeout { get; set; } = 180000;
        public ICredentials Credentials { get => credentials; set { credentials = value; Active = this; } }
        public bool HasPendingRequest => pending != null && pending.Count > 0;
        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        /// <summary>The login the calls of this context run as: the user of its credentials, else the system account.</summary>
        internal string LoginName
        {
            get
            {
                if (credentials is SharePointOnlineCredentials spo) return "i:0#.f|membership|" + spo.UserName;
                var nc = credentials as NetworkCredential;
                if (nc != null && !string.IsNullOrEmpty(nc.UserName)) return string.IsNullOrEmpty(nc.Domain) ? nc.UserName : nc.Domain + "\\" + nc.UserName;
                return TokenUser() ?? Store.SystemLogin;
            }
        }

        Delegate tokenHandlers; string tokenUser;

        /// <summary>The user a bearer token added by the ExecutingWebRequest handlers names (upn, unique_name, preferred_username or nameid); an app-only token names none.</summary>
        string TokenUser()
        {
            if (ExecutingWebRequest == null || ExecutingWebRequest == tokenHandlers) return tokenUser;
            tokenHandlers = ExecutingWebRequest;
            tokenUser = null;
            var auth = RaiseExecutingWebRequest().Headers["Authorization"];
            var parts = auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Split('.') : new string[0];
            if (parts.Length != 3) return null;
            try
            {
                var b64 = parts[1].Replace('-', '+').Replace('_', '/');
                var claims = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='))));
                var user = (string)(claims["upn"] ?? claims["unique_name"] ?? claims["preferred_username"] ?? claims["nameid"]);
                tokenUser = string.IsNullOrEmpty(user) ? null : "i:0#.f|membership|" + user;
            }
            catch (FormatException) { }
            catch (Newtonsoft.Json.JsonException) { }
            return tokenUser;
        }

        /// <summary>Raises ExecutingWebRequest on a request that is never sent, as a real round trip would, so handlers can add their headers.</summary>
        internal WebRequest RaiseExecutingWebRequest()
        {
            var request = WebRequest.Create(Url);
            ExecutingWebRequest?.Invoke(this, new WebRequestEventArgs(new WebRequestExecutor(request)));
            return request;
        }

        /// <summary>A failure the server would report when the batch of the thread's context runs (a missing list, file, ...).</summary>
        internal static void Fail(string message, string typeName = "System.ArgumentException", int code = -2147024809)
        {
            if (Active != null) (Active.pending ??= new List<Exception>()).Add(new ServerException(message, typeName, code));
        }

        internal static int PendingCount => Active?.pending?.Count ?? 0;
        internal static void DropPending(int keep) => Active?.pending?.RemoveRange(keep, Active.pending.Count - keep);

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            Active = this;
            // A missing file fails to load, unless the load asks whether it exists.
            if (clientObject is File file && !retrievals.Any(r => (r.Body is UnaryExpression u ? u.Operand : r.Body) is MemberExpression e && e.Member.Name == "Exists")) file.Ok();
            if (clientObject is ClientObjectCollection coll)
                foreach (var r in retrievals)
                    if (r.Body is MethodCallExpression m && m.Method.Name == "Where" && m.Arguments.Count == 2)
                        coll.SetFilter(Expression.Lambda(m.Arguments[1] is UnaryExpression u ? u.Operand : m.Arguments[1]).Compile().DynamicInvoke());
        }

        /// <summary>
        /// Gives the items at once, where CSOM fills the result only when ExecuteQuery runs.
        /// </summary>
        public IEnumerable<T> LoadQuery<T>(IEnumerable<T> clientObjects) where T : ClientObject
        {
            Active = this;
            return clientObjects.ToList();
        }

        public T CastTo<T>(ClientObject obj) where T : ClientObject
        {
            if (obj is T t) return t;
            if (obj is Field f && typeof(Field).IsAssignableFrom(typeof(T))) return (T)(object)Field.Wrap(f, typeof(T));
            throw new InvalidCastException($"{obj?.GetType().Name} is not {typeof(T).Name}");
        }

        public virtual void ExecuteQuery()
        {
            Active = this;
            var errors = pending;
            pending = null;
            Store.Save(this as ClientContext);
            if (errors != null && errors.Count > 0) throw errors[0];
        }

        /// <summary>
        /// Runs synchronously and returns a finished task, faulted with the first queued failure,
        /// rather than sending the request asynchronously as CSOM does.
        /// </summary>
        public Task ExecuteQueryAsync()
        {
            try { ExecuteQuery(); return Task.FromResult(0); }
            catch (Exception ex) { var t = new TaskCompletionSource<int>(); t.SetException(ex); return t.Task; }
        }

        /// <summary>Drops the failures still waiting; the thread goes back to the context it was working through before this one.</summary>
        public void Dispose() { pending = null; if (Active == this) Active = outer != null && outer.TryGetTarget(out var o) ? o : null; }
    }

    public class ClientContext : ClientRuntimeContext
    {
        readonly Site site;
        readonly Web web;

        public ClientContext(string webFullUrl) : base(webFullUrl) { site = Store.Open(webFullUrl, out web); }
        public ClientContext(Uri webFullUrl) : this(webFullUrl.AbsoluteUri) { }
        internal ClientContext(Site site) : base(site.Url, false) { this.site = site; web = site.RootWeb; }

        public Site Site { get { Active = this; return site; } }
        public Web Web { get { Active = this; return web; } }
    }

    public class ClientObject
    {
        /// <summary>The context this thread is working through on the object's site, else one of the site's own.</summary>
        [JsonIgnore] public ClientRuntimeContext Context => ClientRuntimeContext.Active is ClientContext c && c.Site == SiteRef ? c : SiteRef?.Home;
        [JsonIgnore] internal virtual Site SiteRef => null;
        public bool? ServerObjectIsNull { get; internal set; } = false;
        /// <summary>
        /// Always true here, since every property is live, whereas CSOM answers false for a
        /// property that has not been loaded.
        /// </summary>
        public bool IsPropertyAvailable(string propertyName) => true;
        public bool IsObjectPropertyInstantiated(string propertyName) => true;
    }

    public abstract class ClientObjectCollection : ClientObject, IEnumerable
    {
        internal abstract void SetFilter(object predicate);
        public abstract int Count { get; }
        IEnumerator IEnumerable.GetEnumerator() => GetItems().GetEnumerator();
        internal abstract IEnumerable GetItems();
    }

    public class ClientObjectCollection<T> : ClientObjectCollection, IEnumerable<T>
    {
        internal Func<IEnumerable<T>> Source;
        internal Site SiteColl;
        Func<T, bool> filter;
        internal ClientObjectCollection() { }
        internal ClientObjectCollection(Site owner, Func<IEnumerable<T>> source) { SiteColl = owner; Source = source; }
        internal override Site SiteRef => SiteColl;
        internal override void SetFilter(object predicate) => filter = (Func<T, bool>)predicate;
        IEnumerable<T> Items => filter == null ? Source() : Source().Where(filter);
        public override int Count => Items.Count();
        public T this[int index] => Items.ElementAt(index);
        public IEnumerator<T> GetEnumerator() => Items.ToList().GetEnumerator();
        internal override IEnumerable GetItems() => Items;
    }

    public class ClientObjectList<T> : ClientObjectCollection<T>
    {
        internal ClientObjectList(Site owner, IEnumerable<T> items) : base(owner, () => items) { }
    }

    public class ClientResult<T>
    {
        internal ClientResult(T value) { Value = value; }
        public T Value { get; internal set; }
    }

    public static class ClientObjectQueryableExtension
    {
        /// <summary>
        /// Returns the objects as given: the retrievals choose nothing to load, because every
        /// property is already present.
        /// </summary>
        public static IEnumerable<T> Include<T>(this IEnumerable<T> clientObjects, params Expression<Func<T, object>>[] retrievals) where T : ClientObject => clientObjects;
    }

    public class ServerException : Exception
    {
        internal ServerException(string message, string typeName, int code) : base(message) { ServerErrorTypeName = typeName; ServerErrorCode = code; }
        public string ServerErrorTypeName { get; }
        public int ServerErrorCode { get; }
    }

    public class ServerUnauthorizedAccessException : ServerException
    {
        internal ServerUnauthorizedAccessException(string message) : base(message, "System.UnauthorizedAccessException", -2147024891) { }
    }

    public class SharePointOnlineCredentials : ICredentials
    {
        public SharePointOnlineCredentials(string username, System.Security.SecureString password) { UserName = username; Password = password; }
        public string UserName { get; }
        internal System.Security.SecureString Password { get; }
        public NetworkCredential GetCredential(Uri uri, string authType) => new NetworkCredential(UserName, Password);
    }

    public class WebRequestEventArgs : EventArgs
    {
        internal WebRequestEventArgs(WebRequestExecutor executor) { WebRequestExecutor = executor; }
        public WebRequestExecutor WebRequestExecutor { get; }
    }

    public class WebRequestExecutor
    {
        internal WebRequestExecutor(WebRequest request) { WebRequest = (HttpWebRequest)request; }
        public HttpWebRequest WebRequest { get; }
    }

    /// <summary>Runs its try block at once; a server error raised there is taken by the scope instead of the batch. The catch block's work is done as well (here it only adds what may be missing).</summary>
    public class ExceptionHandlingScope
    {
        public ExceptionHandlingScope(ClientRuntimeContext context) { }
        public IDisposable StartScope() => new Block(null);
        public IDisposable StartTry() => new Block(this);
        public IDisposable StartCatch() => new Block(null);
        public IDisposable StartFinally() => new Block(null);
        sealed class Block : IDisposable
        {
            readonly ExceptionHandlingScope scope; readonly int before;
            public Block(ExceptionHandlingScope s) { scope = s; before = ClientRuntimeContext.PendingCount; }
            public void Dispose() { if (scope != null && ClientRuntimeContext.PendingCount > before) { ClientRuntimeContext.DropPending(before); } }
        }
    }
}
