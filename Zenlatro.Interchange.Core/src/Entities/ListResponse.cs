/*
 * Serializable description of a list: name, id, root folder, type, template, properties,
 * moderation, versioning and attachment flags, server URL and item count.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zenlatro.Interchange.Core.Entities
{
    [Serializable]
    public class ListResponse : ICloneable
    {
        
        public string Name { get; set; }

        public string Id { get; set; }

        public string RootFolderName { get; set; }

        public string BaseType { get; set; }

        public string Template { get; set; }

        public List<SPPropertyInfo> Properties { get; set; }

        public bool EnableModeration { get; set; }

        public bool EnableVersioning { get; set; }

        public bool EnableAttachments { get; set; }

        public bool VariationFieldsExist { get; set; }

        public string ServerUrl { get; set; }

        public int ItemCount { get; set; }

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so the clone and the original share one
        /// Properties list, and changes to it show in both.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
