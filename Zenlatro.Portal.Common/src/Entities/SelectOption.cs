/*
 * Table row for one selectable option in the Options partition, with its display text, sort order,
 * usage and disabled flag.
 */
using Azure;
using Azure.Data.Tables;
namespace Zenlatro.Portal.Common.Entities
{
    public class SelectOption : ITableEntity, IEntity
    {
        public string Key { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public int Order { get; set; }
        public bool Disabled { get; set; }
        /// <summary>
        /// Type "SOR" matches OptionType.SOR.
        /// </summary>
        public string Type { get; set; } = "SOR";
        public string Usage { get; set; } = string.Empty;
        public string PartitionKey { get; set; } = "Options";
        public string RowKey { get; set; } = string.Empty;
        public DateTimeOffset? Timestamp { get; set; }
        public ETag ETag { get; set; }
        public void AssignPartitionKey()
        {
            PartitionKey = "Options";
        }

        public void AssignRowKey()
        {
            // Table keys may not contain '/', so slashes become ':'; Key "a/b" and Value "c" give
            // "a:b-c". A null Key or Value throws.
            RowKey = Key.Replace("/", ":") + "-" + Value.Replace("/", ":");
        }

        /// <summary>
        /// Row types of the options table; SOR is a select option row.
        /// </summary>
        public enum OptionType
        {
            SOR
        }
    }
}
