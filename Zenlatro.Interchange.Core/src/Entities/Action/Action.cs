/*
 * Serializable action entity that pairs a name with a list of item fields. Both constructors start
 * Fields as an empty list, so callers can add fields without a null check.
 */
using Zenlatro.Interchange.Core.Entities.Item;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Action
{
    [System.Serializable]
    public class Action : Entity<Action>
    {
        public Action() : base()
        {
            Fields = new List<ItemField>();
        }

        public Action(bool defaults)
        : base(defaults)
        {
            Fields = new List<ItemField>();
        }

        public string Name { get; set; }
        
        public List<ItemField> Fields { get; set; }
    }
}
