using Zenlatro.Common.Entities.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Ai
{

    /// <summary>
    /// Flat view of a prompt in one language, with its category and buckets already resolved to
    /// names.
    /// </summary>
    public class TranslatedAiPrompt
    {
        public TranslatedAiPrompt() { }

        /// <summary>
        /// Instructions and PersonaNames are shared with prompt, not copied.
        /// </summary>
        public TranslatedAiPrompt(TranslatedAiPromptBase prompt, IdName category, List<IdName> buckets)
        {
            Id = prompt.Id;
            Name = prompt.Name;
            Description = prompt.Description;
            Prompt = prompt.Prompt;
            FriendlyPrompt = prompt.FriendlyPrompt;
            Category = category;
            KnowledgeBuckets = buckets;
            Instructions = prompt.Instructions;
            PersonaNames = prompt.PersonaNames;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string FriendlyPrompt { get; set; }
        public string Prompt { get; set; }
        public IdName Category { get; set; }
        public List<IdName> KnowledgeBuckets { get; set; }

        /// <summary>
        /// The key here is the agent id (such as ak-zenlatro) and the value is where you want that agent to
        /// be instruction (ask question first [default], search [pass all to AI search]].
        /// 
        /// If null, these will be ignored
        /// </summary>
        public Dictionary<string, string> Instructions { get; set; }

        public ISet<string> PersonaNames { get; set; }
    }

}
