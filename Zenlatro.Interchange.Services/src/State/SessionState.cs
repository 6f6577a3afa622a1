/*
 * Wraps the ASP.NET session so that every key is stored under AppSettings.PrefixKey. With no
 * current context or session, reads return defaults and writes do nothing.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Zenlatro.Common;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Interchange.Services.State
{
    public class SessionState : ISessionState
    {
        public T Get<T>(string key)
        {
            T obj = default(T);

            if (HttpContext.Current != null && HttpContext.Current.Session != null)
            {
                key = PrefixedKey(key);
                if (HttpContext.Current.Session[key] != null)
                {
                    // A value stored as another type makes this cast throw; a missing key gives
                    // default(T), which is 0 for an int.
                    obj = (T)HttpContext.Current.Session[key];
                }
            }

            return obj;

        }

        public void Put<T>(string key, T t)
        {
            Zenlatro.Logging.TraceEvents.Log.Error($"SESSIONSTATE UPDATE - PUT - REQ#{System.Web.HttpContext.Current?.Request?.RawUrl}");
            if (HttpContext.Current != null && HttpContext.Current.Session != null)
            {
                HttpContext.Current.Session[PrefixedKey(key)] = t;

            }
        }


        public void Remove(string key)
        {
            Zenlatro.Logging.TraceEvents.Log.Error($"SESSIONSTATE UPDATE - REMOVE - REQ#{System.Web.HttpContext.Current?.Request?.RawUrl}");
            if (HttpContext.Current != null && HttpContext.Current.Session != null)
            {
                HttpContext.Current.Session.Remove(PrefixedKey(key));
            }
        }

        public void RemoveAll(string[] keys = null)
        {
            Zenlatro.Logging.TraceEvents.Log.Error($"SESSIONSTATE UPDATE - REMOVEALL - REQ#{System.Web.HttpContext.Current?.Request?.RawUrl}");
            if (HttpContext.Current == null || HttpContext.Current.Session == null) return;

            if (keys == null)
            {
                // With no keys the whole session is cleared, unprefixed entries included.
                HttpContext.Current.Session.RemoveAll();
            }
            else
            {
                foreach (var key in keys)
                {
                    // PrefixedKey leaves an already prefixed key alone, so Remove does not prefix
                    // it twice.
                    Remove(PrefixedKey(key));
                }
            }
        }

        public Dictionary<string, object> GetAll()
        {
            var obj = new Dictionary<string, object>();

            if (HttpContext.Current == null || HttpContext.Current.Session == null) return obj;

            // remove the prefix when presenting the dictionary
            var prefix = AppSettings.PrefixKey;
            foreach (var key in HttpContext.Current.Session.Keys)
                if (key.ToString().StartsWith(prefix)) obj.Add(key.ToString().Replace(prefix, ""), HttpContext.Current.Session[key.ToString()]);
            return obj;
        }

        public string GetId()
        {
            string sessionId = string.Empty;
            if (HttpContext.Current != null && HttpContext.Current.Session != null)
            {
                sessionId = HttpContext.Current.Session.SessionID;
            }
            return sessionId;
        }

        #region Private

        private string PrefixedKey(string key)
        {
            string prefix = AppSettings.PrefixKey;
            // Adds the prefix only when it is missing, so passing an already prefixed key is
            // harmless.
            return key.StartsWith(prefix) ? key : prefix + key;
        }

        #endregion
    }
}
