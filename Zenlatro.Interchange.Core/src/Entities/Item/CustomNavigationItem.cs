/*
 * Title and URL of one navigation link.
 */
using System;

namespace Zenlatro.Interchange.Core.Entities.Item
{
    [Serializable]
    public class CustomNavigationItem
    {
        public string Title { get; set; }
        public string Url { get; set; }
    }
}
