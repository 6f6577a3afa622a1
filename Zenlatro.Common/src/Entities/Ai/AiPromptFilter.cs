/*
 * Describes a prompt lookup for one customer, narrowed by category, prompt ids, knowledge bucket,
 * persona names and auto-resolve flag, in a chosen language. Validate should run before the filter
 * is used: it checks customer and language, requires at least one narrowing criterion, lowercases
 * persona names and clamps MaxRows into range.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;
using Zenlatro.Common.Utilities;
using System.Linq;

namespace Zenlatro.Common.Entities.Ai
{
    public class AiPromptFilter : IValidatable
    {
        public AiPromptFilter() { }
        public AiPromptFilter(AzureCustomerIdentifier customer, string categoryId, ISet<string> promptIds = null, string knowledgeBucketId = null, ISet<string> personaNames = null, LanguagePreference lang = null, bool? enableAutoResolve = default)
        {
            Customer = customer;
            CategoryId = categoryId;
            // A missing language becomes a default LanguagePreference, so Language is never null
            // after this constructor.
            Language = lang ?? new LanguagePreference();
            PromptIds = promptIds;
            KnowledgeBucketId = knowledgeBucketId;
            PersonaNames = personaNames;
            EnabledAutoResolve = enableAutoResolve;
        }

        public int MaxRows { get; set; } = 200;
        public AzureCustomerIdentifier Customer { get; set; }
        public string CategoryId { get; set; }
        public ISet<string> PromptIds { get; set; }
        public string KnowledgeBucketId { get; set; }
        public ISet<string> PersonaNames { get; set; }
        public bool? EnabledAutoResolve { get; set; }

        public LanguagePreference Language { get; set; }

        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse resp = new ValidationResponse();

            resp.CheckRequiredAndValid($"{prefix}Customer", Customer);
            // Passes when any of CategoryId, KnowledgeBucketId or PromptIds has a value, or when
            // PersonaNames is non-empty; a filter holding only PersonaNames {"HR"} passes and is
            // then lowercased to {"hr"}.
            resp.CheckIsTrue(!(Validator.IsNullOrEmpty(CategoryId) && Validator.IsNullOrEmpty(KnowledgeBucketId) && Validator.IsNullOrEmpty(PromptIds)) || ! Validator.IsNullOrEmpty(PersonaNames), "CategoryId, KnowledgeBucketId, PromptIds or PersonaNames", "is required");
            resp.CheckRequiredAndValid($"{prefix}Language", Language);
            if (!Validator.IsNullOrEmpty(PersonaNames))
            {
                HashSet<string> toLower = PersonaNames.Select(s => s.ToLower()).ToHashSet();
                PersonaNames = toLower;
            }
            // Out-of-range values fall back to 200: -5 and 500 both become 200, while 0 and 150
            // are kept.
            if (MaxRows < 0 || MaxRows > 200)
            {
                MaxRows = 200;
            }
            return resp;
        }

        public override string ToString()
        {
            return $"{nameof(AiPromptFilter)}: CategoryId = {CategoryId}; PromptIds = {PromptIds}";
        }
    }
}
