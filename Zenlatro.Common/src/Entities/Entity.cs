using System;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Base of self-typed entities (same shape as Zenlatro.Interchange.Core.Entity&lt;T&gt;): T
    /// derives from Entity&lt;T&gt; and has a parameterless constructor.
    /// </summary>
    [Serializable]
    public class Entity<T>
        where T : Entity<T>, new()
    {
        public Entity()
        {
        }

        public Entity(bool defaults = false)
        {
        }
    }
}
