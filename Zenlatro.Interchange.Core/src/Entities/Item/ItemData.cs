/*
 * A batch of items and a flag marking that a limit was exceeded.
 */
using System;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Item
{
    /// <summary>
    /// Item interchange data
    /// </summary>
    [Serializable]
    public class ItemData
    {
        public System.Boolean LimitExceeded { get; set; }

        public List<Item> Items { get; set; }
    }
}
