/*
 * Serializable generic base whose type argument must be a derived entity type with a public
 * parameterless constructor.
 */
using System;

namespace Zenlatro.Interchange.Core
{
    [Serializable]
    public class Entity<T>
        where T : Entity<T>, new()
    {
        public Entity()
        {
        }

        public Entity(bool defaults = false)
        {
            if (defaults)
            {
            }
        }
    }
}
