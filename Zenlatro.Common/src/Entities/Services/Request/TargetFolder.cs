using Zenlatro.Common.Entities.Services.Authoring;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.Services.Request
{
    /// <summary>
    /// Folder details in which the item is to be copied
    /// </summary>
    public class TargetFolder
    {
        /// <summary>
        /// List name of the item to be copied
        /// </summary>
        public string ListName { get; set; }

        /// <summary>
        /// Target folder server relative url
        /// </summary>
        public string TargetRelativeUrl { get; set; }

        /// <summary>
        /// Item details to be copied
        /// </summary>
        public ListItem ItemProperty { get; set; }

        /// <summary>
        /// Default value true
        /// </summary>
        public string OverWrite { get; set; } = "true";
    }
}
