/*
 * Marks a type that carries a settable list of ItemField values.
 */
using System.Collections.Generic;
using Zenlatro.Interchange.Core.Entities.Item;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IItem
    {
        List<ItemField> Fields { get; set; }
    }
}
