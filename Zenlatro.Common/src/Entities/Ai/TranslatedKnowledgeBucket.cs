using Zenlatro.Common.Entities.Accolades;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Ai;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Ai
{
    /// <summary>
    /// Bridge between <see cref="KnowledgeBucket"/> and <see cref="UserKnowledgeBucket"/>. This is a client facing entity used by any
    /// APIs that need to display knowledge buckets to the users.
    /// </summary>
    public class TranslatedKnowledgeBucket
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public TranslatedKnowledgeBucket()
        {

        }

        /// <summary>
        /// Ctor Converting a <see cref="KnowledgeBucket"/> into a <see cref="TranslatedKnowledgeBucket"/>
        /// </summary>
        /// <param name="ks"></param>
        /// <param name="lang"></param>
        public TranslatedKnowledgeBucket(KnowledgeBucket ks, LanguagePreference lang)
        {
            Id = ks.Id;
            // Name is required here, but Description and FriendlyDescription may be null and then
            // become empty strings.
            Name = ks.Name.GetTranslatedText(lang, "Unknown Name");
            Description = ks.Description?.GetTranslatedText(lang, "") ?? "";
            FriendlyDescription = ks.FriendlyDescription?.GetTranslatedText(lang, "") ?? "";
            Image = ks.Image;
            EmbeddingStatus = ks.EmbeddingStatus;
            EmbeddingStatusMessage = ks.EmbeddingStatusMessage;

            //Building the Agent Ids from the List of KnowledgeSources
            if (!Validator.IsNullOrEmpty(ks.Sources))
            {
                // The set is presized to the source count; duplicate agent ids collapse, so for
                // example three sources sharing two agents give two entries.
                AgentIds = new HashSet<String>(ks.Sources.Count);
                foreach (KnowledgeSource ks2 in ks.Sources)
                {
                    AgentIds.Add(ks2.AgentId);
                }
            }
        }

        /// <inheritdoc cref="KnowledgeBucket.Id" />
        public String Id { get; set; }

        /// <inheritdoc cref="KnowledgeBucket.Name" />
        public string Name { get; set; }

        /// <inheritdoc cref="KnowledgeBucket.Description" />
        public string Description { get; set; }

        /// <inheritdoc cref="KnowledgeBucket.FriendlyDescription" />
        public string FriendlyDescription { get; set; }

        /// <inheritdoc cref="KnowledgeBucket.Image" />
        public Icon Image { get; set; }

        /// <inheritdoc cref="KnowledgeBucket.EmbeddingStatus" />
        public EmbeddingStatus EmbeddingStatus { get; set; } = EmbeddingStatus.NotEmbedded;

        /// <inheritdoc cref="KnowledgeBucket.Sources" />
        public ISet<String> AgentIds { get; set; }

        /// <inheritdoc cref="KnowledgeBucket.EmbeddingStatusMessage" />
        public string EmbeddingStatusMessage { get; set; }

    }
}
