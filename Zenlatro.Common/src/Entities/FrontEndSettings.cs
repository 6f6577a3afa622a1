/*
 * Holds front-end storage settings and derives two values from TemplateUrlPrefix. The first URL
 * path segment is the storage container, and the remaining path is the relative prefix. Both
 * derived values are skipped by JSON and XML serialisation. An unparsable or non-absolute prefix
 * gives empty strings.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities
{
    public class FrontEndSettings
    {
        public string FrontEndStorgeConnectionString { get; set; }

        public string TemplateUrlPrefix { get; set; }

        [JsonIgnore]
        [XmlIgnore]
        public string FrontEndStorageContainerName
        {
            get
            {
                // For a prefix whose path is /templates/v1/, Segments are "/", "templates/",
                // "v1/", so the container is "templates".
                if (Uri.TryCreate(TemplateUrlPrefix, UriKind.Absolute, out Uri uri))
                    if (uri.Segments.Count() > 1)
                        return uri.Segments[1].Trim('/');

                return string.Empty;
            }
        }
        [JsonIgnore]
        [XmlIgnore]
        public string TemplateUrlPrefixRelative
        {
            get
            {
                if (Uri.TryCreate(TemplateUrlPrefix, UriKind.Absolute, out Uri uri) && uri.Segments.Length > 1)
                {
                    // Removes the container segment from the path, e.g. /templates/v1/sites/
                    // becomes v1/sites/. A path holding only the container yields an empty string
                    // instead of "/".
                    var path = uri.AbsolutePath.Replace(uri.Segments[1], "").Trim('/');

                    return string.IsNullOrEmpty(path) ? string.Empty : (path + "/");
                }
                return string.Empty;
            }
        }
    }
}
