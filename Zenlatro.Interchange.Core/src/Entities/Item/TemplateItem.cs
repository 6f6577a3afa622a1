/*
 * Template of an item: the app id, a name and its template fields. Both constructors start Fields
 * as an empty list, and AppId carries an explicit JSON property name.
 */
namespace Zenlatro.Interchange.Core.Entities.Item
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class TemplateItem : Entity<TemplateItem>
    {
        public TemplateItem()
        {
            Fields = new List<TemplateField>();
        }

        public TemplateItem(bool defaults):base(defaults)
        {
            Fields = new List<TemplateField>();
        }
        [JsonProperty("AppId")]
        public string AppId { get; set; }

        public string Name { get; set; }
        public List<TemplateField> Fields { get; set; }
    }
}
