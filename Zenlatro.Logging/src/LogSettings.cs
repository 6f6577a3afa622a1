/*
 * Loads logging configuration once, in the static constructor, from app settings, environment
 * variables and built-in defaults, then lets a JSON blob in Azure storage override five of those
 * values. The storage connection string may itself be resolved through a Utility secret lookup
 * before that blob is read, so the constructor's steps must run in the order written. The class
 * also lists and reads the log files in the log folder. It keeps a per-request dictionary of log
 * dimensions in HttpContext.Current.Items, which every scope method reaches through GetLogScope or
 * the same Items entry, with failures silently ignored.
 */
using Zenlatro.AzureKeyVault;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;

namespace Zenlatro.Logging
{
    public static class LogSettings
    {
        public static readonly bool SystemDiagnosticsTrace;
        public static readonly string LogPrefix;
        public static readonly string LogListener;
        public static readonly string LogInterval;
        /// <summary>
        /// Megabytes; TraceListener multiplies this by 1024 * 1024, so the default 25 gives a
        /// 26,214,400-byte cap per log file.
        /// </summary>
        public static readonly long LogFileSize;
        /// <summary>
        /// Cast directly to Serilog's LogEventLevel, where 0 is Verbose and 5 is Fatal; the default
        /// 4 is Error, so Info, Warning and Debug calls are dropped.
        /// </summary>
        public static readonly int LogLevel;
        public static readonly string RemoteFileConnection;
        internal static readonly string RemoteStorageConnection;
        internal static readonly bool UseManagedServiceIdentity;
        internal static readonly string KeyVaultClientId;
        internal static readonly string KeyVaultClientSecret;
        internal static readonly string SettingsBlobContainerName;
        internal static readonly string AppSettingsPath;
        /// <summary>
        /// Names of the public static fields that UpdateLogSettings may overwrite from the settings
        /// blob; each must match a field name exactly, because UpdateSettings looks it up by
        /// reflection.
        /// </summary>
        private static readonly string[] FieldsToMap;
        public const string LogScopeName = "LogScope";
        public const string UserIdDimension = "UserId";
        public const string CustomerDimension = "Customer";
        public const string EventSubscriptionIdDimension = "EventSubscriptionId";
        public const string ActivitySubscriptionIdDimension = "ActivitySubscriptionId";
        public const string StreamActivityIdDimension = "StreamActivityId";
        public const string UserStreamActivityIdDimension = "UserStreamActivitId";
        public const string UrlDimension = "Url";
        public const string RequestIdDimension = "RequestId";

        static LogSettings()
        {

            // Convert.ToBoolean accepts only "true" or "false" in any case; any other configured
            // text throws here, which surfaces as a TypeInitializationException on first use of
            // the class.
            SystemDiagnosticsTrace = Convert.ToBoolean(Get("zenlatro:EnableSystemDiagnosticsTrace", "false"));
            LogPrefix = Get("zenlatro:LogPrefix", "akappmgr");
            LogListener = Get("zenlatro:LogListener", "FlatFile");
            LogInterval = Get("zenlatro:LogInterval", "5");
            LogFileSize = Convert.ToInt64(Get("zenlatro:LogFileSize", "25"));
            LogLevel = Convert.ToInt32(Get("zenlatro:LogLevel", "4"));
            RemoteFileConnection = Get("zenlatro:LogRemoteFileConnection", "logs") ?? "";
            RemoteStorageConnection = Get("zenlatro:RemoteStorageConnection", "");
            KeyVaultClientId = Get("zenlatro:KeyVaultClientId", "");
            KeyVaultClientSecret = Get("zenlatro:KeyVaultClientSecret", "");
            SettingsBlobContainerName = Get("zenlatro:SettingsBlobContainerName", "aksettings");
            AppSettingsPath = "config/appsettings.json";
            FieldsToMap = new string[] { "LogPrefix", "LogListener", "LogInterval", "LogFileSize", "LogLevel" };
            // The default "logs" is resolved under the application base directory, e.g. C:\app\
            // becomes C:\app\logs; any other configured path is used as given.
            if (RemoteFileConnection == "logs")
            {
                RemoteFileConnection = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            }
            // Exactly one trailing directory separator is kept, because file names are appended to
            // this path by plain string concatenation.
            RemoteFileConnection = RemoteFileConnection.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; 
            // Managed identity is chosen only when neither client id nor secret is configured;
            // setting just one of them turns it off.
            if (string.IsNullOrEmpty(KeyVaultClientId) && string.IsNullOrEmpty(KeyVaultClientSecret))
            {
                UseManagedServiceIdentity = true;
            }
            if (string.IsNullOrEmpty(RemoteStorageConnection))
            {
                // This fallback key is read from app settings only, not from environment
                // variables.
                RemoteStorageConnection = ConfigurationManager.AppSettings["zenlatro:LogRemoteStorageConnection"] ?? "";
            }
            // An https value is treated as a secret reference: the secret text is parsed as JSON
            // and its RemoteStorageConnection property replaces the value. This has to happen
            // before UpdateLogSettings, which parses the value as a storage connection string.
            if (!string.IsNullOrEmpty(RemoteStorageConnection) && RemoteStorageConnection.StartsWith("https://"))
            {
                Utility utility = new Utility(KeyVaultClientId, KeyVaultClientSecret);
                var secret = JToken.Parse(utility.GetSecret(RemoteStorageConnection, UseManagedServiceIdentity));
                RemoteStorageConnection = (string)secret["RemoteStorageConnection"];
            }
            UpdateLogSettings();
        }

        //Reomote Files
        public static List<string> GetLogFiles()
        {
            // The wildcard matches the rolled files too, because the file sink inserts date and
            // sequence suffixes after LogPrefix.
            var paths = Directory.GetFiles(RemoteFileConnection, LogPrefix + "*.log");
            // Strips the folder prefix so callers get bare file names, which GetLogFile accepts
            // back.
            return paths.Select(s => s.Replace(RemoteFileConnection, "")).ToList();
        }
        public static byte[] GetLogFile(string file)
        {
            var baseFolder = Path.GetFullPath(RemoteFileConnection);
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFolder += Path.DirectorySeparatorChar;
            }
            // Both paths are normalised by GetFullPath before the prefix test. A name such as
            // "..\other.txt" therefore resolves outside the log folder and is rejected. The
            // separator added to baseFolder makes a sibling folder such as "logs2" fail the test
            // as well.
            var fullPath = Path.GetFullPath(RemoteFileConnection + Path.DirectorySeparatorChar + file);
            if (!fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Access to the path '" + file + "' is denied.");
            }
            return File.ReadAllBytes(fullPath);
        }
        private static string Get(string key, string defaultValue)
        {
            // Lookup order is app settings, then environment variable, then the default; an empty
            // value at either source counts as missing.
            var result = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrEmpty(result))
                result = Environment.GetEnvironmentVariable(key);
            return string.IsNullOrEmpty(result) ? defaultValue : result;
        }

        public static void UpdateLogSettings()
        {
            // Without a storage connection there is no blob to read, so the values from the static
            // constructor stay in place.
            if (string.IsNullOrEmpty(RemoteStorageConnection))
                return;
            var appSettingsJson = ReadAllText(AppSettingsPath);
            // A missing or empty blob is treated as an empty object, leaving every setting
            // unchanged.
            var json = JObject.Parse(string.IsNullOrEmpty(appSettingsJson) ? "{}" : appSettingsJson);

            foreach (var item in FieldsToMap)
            {
                if (json.ContainsKey(item))
                {
                    // Empty values are skipped. Other values go through UpdateSettings:
                    // {"LogLevel": 2} yields "2" here and sets LogLevel to 2, while a non-numeric
                    // value throws FormatException out of this method.
                    if (!string.IsNullOrEmpty(json[item].ToString()))
                        UpdateSettings(item, json[item].ToString(), typeof(LogSettings));
                }
            }
        }

        public static Dictionary<string, object> GetLogScope()
        {
            try
            {
                // Yields null when there is no current HTTP context or the entry is of another
                // type, since those exceptions are caught; a missing entry also comes back as
                // null.
                return (Dictionary<string, object>)HttpContext.Current.Items[LogScopeName];
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void AddToLogScope(Dictionary<string, object> dimensions)
        {
            if ((dimensions == null || dimensions.Count == 0))
                return;
            // Errors, such as a call made outside an HTTP request, are swallowed so that scope
            // handling never breaks the caller.
            try
            {
                Dictionary<string, object> oldDimensions = GetLogScope();
                if (oldDimensions == null)
                {
                    // The first call stores a copy, so later changes to the caller's dictionary do
                    // not reach the scope.
                    Dictionary<string, object> dim = new Dictionary<string, object>(dimensions);
                    HttpContext.Current.Items.Add(LogScopeName, dim);
                }
                else
                {
                    foreach (var dim in dimensions)
                    {
                        // Merging skips empty keys and null values and overwrites existing keys,
                        // so the latest value for a dimension wins.
                        if (!string.IsNullOrEmpty(dim.Key) && dim.Value != null)
                        {
                            oldDimensions[dim.Key] = dim.Value;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        public static void AddToLogScope(string key, object value)
        {
            if (string.IsNullOrEmpty(key) || value == null)
                return;
            AddToLogScope(new Dictionary<string, object>() { { key, value } });
        }

        public static void RemoveFromLogScope(params string[] keys)
        {
            if ((keys == null || keys.Length == 0))
                return;
            Dictionary<string, object> oldDimensions = GetLogScope();
            // Nothing to remove when no scope has been created for this request.
            if (oldDimensions == null)
            {
                return;
            }
            foreach (string key in keys)
            {
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }
                try
                {
                    // Removing an absent key leaves the dictionary unchanged.
                    oldDimensions.Remove(key);
                }
                catch (Exception)
                {

                }
            }
        }
        public static void DeleteLogScope()
        {
            try
            {
                // Drops the whole scope for the current request; without an HTTP context the
                // exception is ignored.
                HttpContext.Current.Items.Remove(LogScopeName);
            }
            catch (Exception)
            {

            }
        }

        private static void UpdateSettings(string fieldName, dynamic value, Type settingsType)
        {
            // GetField without binding flags finds public fields only, which covers every name in
            // FieldsToMap.
            FieldInfo fieldInfo = settingsType.GetField(fieldName);
            if (fieldInfo != null)
            {
                Type type = Nullable.GetUnderlyingType(fieldInfo.FieldType) ?? fieldInfo.FieldType;
                // Convert.ChangeType turns the JSON text into the field's type, e.g. "25" into a
                // long for LogFileSize; nullable fields receive a value of their underlying type.
                var safeValue = (value == null) ? null : Convert.ChangeType(value, type);
                // The target argument is ignored for static fields.
                fieldInfo.SetValue(settingsType, safeValue, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null, CultureInfo.InvariantCulture);
            }
        }

        private static string ReadAllText(string path)
        {
            string text = "";
            // A malformed connection string makes Parse throw, and the exception propagates out of
            // UpdateLogSettings.
            var account = CloudStorageAccount.Parse(RemoteStorageConnection);
            CloudBlobClient blobClient = account.CreateCloudBlobClient();
            CloudBlobContainer cloudBlobContainer = blobClient.GetContainerReference(SettingsBlobContainerName);
            // The settings container is created when absent, so the first read against a new
            // account also writes to storage.
            cloudBlobContainer.CreateIfNotExists();
            CloudBlockBlob blob = cloudBlobContainer.GetBlockBlobReference(path);
            // A missing blob returns an empty string, which UpdateLogSettings treats as no
            // overrides.
            if (blob.Exists())
            {
                text = blob.DownloadText();
            }
            return text;
        }
    }
}
