using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
namespace Zenlatro.Common.Entities.Reactions
{
    /// <summary>
    /// The fields a reaction shares with its stored form.
    /// </summary>
    public class ReactionBase : IValidatable
    {
        private string _url;

        /// <summary>
        /// The identity and name of the Reactioned item
        /// </summary>
        public ItemReferenceBase Item { get; set; }        
        /// <summary>
        /// Url to the Reactioned Item
        /// </summary>
        public string Url { get => Validator.Nvl(_url, Item?.Url); set => _url = value; }        
        /// <summary>
        /// Id of the Reaction in the Source system.
        /// </summary>
        public string LegacyId { get; set; }
        /// <summary>
        /// FK to the ReactionType
        /// </summary>
        public string ReactionTypeId { get; set; }

        /// <summary>
        /// Validation of this object
        /// </summary>
        /// <param name="prefix">Prefix for all reported validation errors (used for sub-objects such as Item etc.)</param>
        /// <returns></returns>
        public ValidationResponse Validate(string prefix = "")
        {
            var r = new ValidationResponse();       // Return value
            // The item is checked in depth only when it is present, so a null Item gives one
            // "required" failure and not an exception.
            if (r.CheckRequired(prefix + "Item", Item))
            {
                r.CheckValid(prefix + "Item.", Item);
            }
            r.CheckRequired(prefix + "ReactionTypeId", ReactionTypeId);

            return r;
        }
    }
}
