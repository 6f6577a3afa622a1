/*
 * Base reference to an item by Id, with parent, title, URL, source, content type and a free
 * item-type string; the constants below name the known types. A new instance starts as Unknown,
 * and Validate resets an empty type to Unknown. Equality and hashing use Id only, compared
 * case-sensitively, with null read as "x".
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;
using System;

namespace Zenlatro.Common.Entities
{
    public class ItemReferenceBase : IValidatable
    {
        public const string ItemTypeComment = "Comment";
        public const string ItemTypeUnknown = "Unknown";
        public const string ItemTypeItem = "Item";
        public const string ItemTypePost = "Post";
        public const string ItemTypeAwardCampaign = "AwardCampaign";
        public const string ItemTypeTeamProcessTaskInstance = "ZenlatroFlowTask";
        public const string ItemTypeTeamProcessInstance = "ZenlatroFlowInstance";
        public const string ItemTypeBroadcastCenterMessage = "BroadcastCenterMessage";
        public const string ItemTypeAccolade = "Accolade";
        public const string ItemTypeBroadcastCenterAlert = "BroadcastCenterAlert";

        public static readonly List<string> ItemTypes = new List<string> { ItemTypeAccolade, ItemTypeItem, ItemTypeComment, ItemTypeBroadcastCenterMessage, ItemTypeAwardCampaign, ItemTypePost, ItemTypeUnknown, ItemTypeTeamProcessInstance, ItemTypeTeamProcessTaskInstance};

        public ItemReferenceBase()
        {
        }

        public ItemReferenceBase(ItemReferenceBase src)
        {
            // A null src sets every field to null, including ItemType, which overrides the Unknown
            // default set by the property initializer.
            this.Id = src?.Id;
            this.ParentId = src?.ParentId;
            this.ItemType = src?.ItemType;
            this.Title = src?.Title;
            this.Url = src?.Url;
            this.Source = src?.Source;
            this.ContentType = src?.ContentType;
        }

        public string Id { get; set; }

        public string ParentId { get; set; }

        public string Title { get; set; }

        public string Url { get; set; }

        public string Source { get; set; }

        public string ItemType { get; set; } = ItemTypeUnknown;

        public string ContentType { get; set; }

        /// <summary>
        /// Reports a missing Id under prefix + "Id". As a side effect it rewrites an empty ItemType
        /// to Unknown, so callers see a normalized object after validating.
        /// </summary>
        public ValidationResponse Validate(string prefix)
        {
            var valResponse = new ValidationResponse();

            valResponse.CheckRequired(prefix + "Id", Id);

            if (Validator.IsNullOrEmpty(ItemType))
            {
                ItemType = ItemTypeUnknown;
            }

            return valResponse;
        }

        /// <summary>
        /// Builds a type name from a monitored resource's name: "Docs" gives "Docs Item". A null
        /// argument or an empty name gives Unknown.
        /// </summary>
        public static string MonitoredResourceItemType(IdName mrt)
        {
            if (mrt == null || Validator.IsNullOrEmpty(mrt.Name))
            {
                return ItemTypeUnknown;
            }
            else
            {
                return mrt.Name + " Item";
            }
        }

        public override string ToString()
        {
            return "Id = " + Id + ")";
        }

        public override bool Equals(object obj)
        {
            // Requires the exact runtime type, so a subclass instance never compares equal to a
            // base instance.
            if (obj == null || !GetType().Equals(obj.GetType()))
            {
                return false;
            }
            else
            {
                return Equals((ItemReferenceBase)obj);
            }
        }

        public bool Equals(ItemReferenceBase irb)
        {
            return irb != null && Validator.Nvl(Id, "x").Equals(Validator.Nvl(irb.Id, "x"));
        }

        public override int GetHashCode()
        {
            return Validator.Nvl(Id, "x").GetHashCode();
        }
    }
}
