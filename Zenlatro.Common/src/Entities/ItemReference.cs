/*
 * Extends ItemReferenceBase with a set of authors and a factory that turns a UserStreamActivity
 * into a reference of type Item. Equality and hashing rest on Id alone, with a null Id treated as
 * "x", so two null Ids compare equal.
 */
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;
using System;

namespace Zenlatro.Common.Entities
{
    public class ItemReference : ItemReferenceBase
    {
        public ISet<UserId> Authors { get; set; }

        public static ItemReference ValueOf(UserStreamActivity usa)
        {
            // A missing wrapper or activity yields null. A missing Object only leaves Id and Url
            // null. An empty actor name leaves Authors null rather than an empty set.
            if(usa?.Activity == null)
            {
                return null;
            }

            return new ItemReference
            {
                Id = usa.Activity.Object?.Id,
                ItemType = ItemTypeItem,
                Url = usa.Activity.Object?.Url, 
                Authors = Validator.IsNullOrEmpty(usa.Activity.Actor?.Name) ? null : new HashSet<UserId> {new UserId(null, usa.Activity.Actor.Name, null)}
            };
        }

        public override string ToString()
        {
            return "Id = " + Id + " (" + ItemType + ")";
        }

        public override bool Equals(object obj)
        {
            // The exact runtime type must match, so an ItemReference never equals a plain
            // ItemReferenceBase with the same Id.
            if (obj == null || !GetType().Equals(obj.GetType()))
            {
                return false;
            }
            else
            {
                return Equals((ItemReference)obj);
            }
        }

        public bool Equals(ItemReference ir)
        {
            return ir != null && Validator.Nvl(Id, "x").Equals(Validator.Nvl(ir.Id, "x"));
        }

        public override int GetHashCode()
        {
            return Validator.Nvl(Id, "x").GetHashCode();
        }
    }
}
