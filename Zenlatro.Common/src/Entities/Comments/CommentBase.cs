using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

using Newtonsoft.Json;

using System.Collections.Generic;


namespace Zenlatro.Common.Entities.Comments
{
    /// <summary>
    /// Like <see cref="Comment"/>, this is a separate class that doesn't have virtual methods, which keeps
    /// this streamlined for server-side transfer.  <see cref="Comment"/> has fields that should not
    /// be sent across the wire and instead must be created server side.  This class provides those fields
    /// which are supplied by untrusted client side code.
    /// </summary>
    public class CommentBase : IValidatable
    {
        private string _url;

        /// <summary>
        /// Inherited, immutable identifier of the piece of content this comment relates to
        /// </summary>
        public ItemReferenceBase Item { get; set; }

        public MultilingualText Message { get; set; }

        /// <summary>
        /// Thread identifier.
        /// </summary>
        public string ParentId { get; set; }

        /// <summary>
        /// This property is located in <see cref="CommentBase"/> so it can be populated by a straight JSON
        /// deserialization of a dto from client to the server.
        /// If null at the time of the write, will default to the <see cref="ItemReferenceBase.Url"/> value. 
        /// </summary>
        public string Url
        {
            // Falls back to Item's Url while no own value is set. Item?. keeps a missing Item from
            // throwing. JSON serialization writes this computed value, so a round trip stores the
            // fallback into _url.
            get => Validator.Nvl(_url, Item?.Url);
            set => _url = value;
        }

        /// <summary>
        /// Allow for custom tracking of user context (e.g., server or client details) in place of whole-class inheritance.
        /// Container explorer updated to support indexing of childless items within this object.
        /// </summary>
        public Dictionary<string, string> Extend { get; set; }

        #region IValidatable

        /// <summary>
        /// Validate self and descendants of self if any.
        /// </summary>
        /// <param name="prefix">Field details which will be prepended to field names in error response</param>
        /// <returns>ValidationResponse instance with field and rule error details</returns>
        public ValidationResponse Validate(string prefix = "")
        {
            // Holds only the client-supplied fields. Comment.Validate adds the server-side checks
            // on top of this result.
            ValidationResponse valid = new ValidationResponse();

            // Nested checks run only when Item is present, so a missing Item reports a single
            // required error. Nested field names are prefixed "Item.".
            if (valid.CheckRequired(prefix + nameof(Item), Item))
            {
                valid.CheckValid(prefix + nameof(Item) + ".", Item);
            }

            // Message is checked for presence and validity in one call.
            valid.CheckRequiredAndValid(prefix + nameof(Message), Message);

            return valid;
        }
        #endregion
    }
}
