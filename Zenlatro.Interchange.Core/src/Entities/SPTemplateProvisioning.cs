/*
 * Data holders for template provisioning: files or folders with their HTML, template names with
 * their groups, and control apps with their permission groups.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities
{

    [DataContract]
    [Serializable]
    public class TemplateListItem
    {
        [DataMember]
        public String Path { get; set; }

        [DataMember]
        public Boolean IsFolder { get; set; }

        [DataMember]
        public String TemplateHTML { get; set; }

        /// <summary>
        /// The initializer makes MIME check validation default to true for a new item.
        /// DataContractSerializer skips constructors and initializers, so a deserialized item that
        /// lacks this member gets false.
        /// </summary>
        [DataMember]
        public Boolean EnableMIMECheckValidation { get; set; } = true;
    }

    [Serializable]
    public class TemplateProvision
    {
        public string TemplateName { get; set; }
        public List<string> Group { get; set; }
    }

    [Serializable]
    public class TemplateProvisionControlApps
    {
        public string Title { get; set; }
        public string Icon { get; set; }
        public List<TemplatePermissionGroup> Groups { get; set; }
    }

    [Serializable]
    public class TemplatePermissionGroup
    {
        public string GroupName { get; set; }
    }
}
