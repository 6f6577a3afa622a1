/*
 * Describes a knowledge bucket lookup for one customer in a chosen language, optionally narrowed
 * by bucket ids, name, persona names and asset ids. Validate should run before use: it requires
 * customer and language, lowercases persona names and clamps MaxRows. Unlike AiPromptFilter, it
 * demands no narrowing criterion.
 */
using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System.Linq;

namespace Zenlatro.Common.Entities.Ai
{
    public class KnowledgeBucketFilter : IValidatable
    {
        public KnowledgeBucketFilter() { }

        public KnowledgeBucketFilter(AzureCustomerIdentifier customer, LanguagePreference lang, ISet<string> knowledgeBucketIds = null, ISet<string> personaNames = null, ISet<string> assetIds = null, string bucketName = "")
        {
            Customer = customer;
            KnowledgeBucketIds = knowledgeBucketIds;
            // lang is stored as given, so a null language reaches the required Language check in
            // Validate unchanged.
            Language = lang;
            PersonaNames = personaNames;
            AssetIds = assetIds;
            KnowledgeBucketName = bucketName;
        }

        public int MaxRows { get; set; } = 200;

        public AzureCustomerIdentifier Customer { get; set; }

        public ISet<string> KnowledgeBucketIds { get; set; }
        
        public string KnowledgeBucketName { get; set; }
        public ISet<string> PersonaNames { get; set; }
        public ISet<string> AssetIds { get; set; }
        public LanguagePreference Language { get; set; }

        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse resp = new ValidationResponse();

            resp.CheckRequiredAndValid($"{prefix}Customer", Customer);
            resp.CheckRequiredAndValid($"{prefix}Language", Language);
            if (!Validator.IsNullOrEmpty(PersonaNames))
            {
                HashSet<string> toLower =  PersonaNames.Select(s => s.ToLower()).ToHashSet();
                PersonaNames = toLower;
            }
            // Values below 0 or above 200 become 200; 0 itself is kept.
            if (MaxRows < 0 || MaxRows > 200)
            {
                MaxRows = 200;
            }
            return resp;
        }

        public override string ToString()
        {
            return $"{nameof(KnowledgeBucketFilter)}: KnowledgeBucketIds = {KnowledgeBucketIds}";
        }
    }

}
