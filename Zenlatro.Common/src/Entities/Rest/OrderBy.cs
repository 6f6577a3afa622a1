using System;

namespace Zenlatro.Common.Entities.Rest
{
    /// <summary>
    /// Sort property and direction; the string form is "PropertyName|ascending", e.g. "Name|true".
    /// </summary>
    [Serializable]
    public class OrderBy
    {
        public OrderBy() { }

        public OrderBy(string propertyName, bool ascending)
        {
            PropertyName = propertyName;
            Ascending = ascending;
        }

        public OrderBy(OrderBy orderBy)
        {
            if (orderBy != null)
            {
                PropertyName = orderBy.PropertyName;
                Ascending = orderBy.Ascending;
            }
        }

        /// <summary>
        /// Parses "PropertyName|ascending"; without the flag the order is ascending.
        /// </summary>
        public OrderBy(string orderBy)
        {
            if (string.IsNullOrWhiteSpace(orderBy)) return;
            string[] parts = orderBy.Split('|');
            PropertyName = parts[0].Trim();
            Ascending = parts.Length < 2 || !bool.TryParse(parts[1].Trim(), out bool asc) || asc;
        }

        public string PropertyName { get; set; }

        public bool Ascending { get; set; } = true;

        public override string ToString() => PropertyName + "|" + Ascending.ToString().ToLower();
    }
}
