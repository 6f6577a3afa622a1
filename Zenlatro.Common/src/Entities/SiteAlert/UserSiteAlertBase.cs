/*
 * Records a user's copy of an alert, identified by the alert's Id, with its dates and the item it
 * refers to.
 */
using Zenlatro.Common.Entities.Rest;
using System;

namespace Zenlatro.Common.Entities.SiteAlert
{
    public class UserSiteAlertBase
    {
        /// <summary>
        /// SiteAlert Id (Used as User's SiteAlert 'Id'
        /// </summary>
        public string Id { get; set; }

        public DateTime CreatedDate { get; set; }
        public DateTime ExpirationDate { get; set; }


        public ItemReferenceBase Item { get; set; }

        /// <summary>
        /// Requires Item to be set; a null Item throws NullReferenceException.
        /// </summary>
        public bool IsFromSiteAlert()
        {
            return ("BroadcastCenterAlert" == Item.ItemType);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is UserSiteAlertBase))
            {
                return false;
            }

            return Equals((UserSiteAlertBase)obj);
        }

        /// <summary>
        /// Equality uses Id only. A null Id is read as "x" on one side and "y" on the other, so
        /// objects with null Ids never equal each other, yet they all share the hash code of "x".
        /// </summary>
        public bool Equals(UserSiteAlertBase usa)
        {
            return usa != null && Validator.Nvl(Id, "x").Equals(Validator.Nvl(usa.Id, "y"));
        }

        public override int GetHashCode()
        {
            return Validator.Nvl(Id, "x").GetHashCode();
        }
    }
}
