using Zenlatro.Common.Entities.Accolades;
using Zenlatro.Common.Enums.Ai;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Ai
{
    /// <summary>
    /// Base class for <see cref="TranslatedAiPrompt"/> and <see cref="TranslatedAiPromptSummary"/> to share Common Properties
    /// </summary>
    public class TranslatedAiPromptBase
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public TranslatedAiPromptBase()
        {
        }

        /// <summary>
        /// Ctor to build the Translated Base from an Non-Translated Prompt
        /// </summary>
        /// <param name="prompt"></param>
        /// <param name="lang"></param>
        public TranslatedAiPromptBase(AiPrompt prompt, LanguagePreference lang)
        {
            // Id and CategoryId are copied as they are, with no translation, so a translated
            // prompt keeps the same key as its source prompt.
            Id = prompt.Id;
            CategoryId = prompt.CategoryId;

            // Name is dereferenced with no null check, so a prompt without a Name throws here,
            // while Description and FriendlyPrompt below tolerate null.
            Name = prompt.Name.GetTranslatedText(lang, "Unknown Name");
            Description = prompt.Description?.GetTranslatedText(lang, "") ?? "";
            // Prompt is also dereferenced without a null check and must be set on the source; a
            // missing translation for the language yields an empty string.
            Prompt = prompt.Prompt.GetTranslatedText(lang, "");
            // When FriendlyPrompt is null this falls back to the translated Prompt just above, so
            // Prompt has to be assigned first.
            FriendlyPrompt = prompt.FriendlyPrompt?.GetTranslatedText(lang, "") ?? Prompt;
            // These collections are assigned by reference, so changing the set or dictionary on
            // one object also changes it on the source prompt.
            KnowledgeBucketIds = prompt.KnowledgeBucketIds;
            Instructions = prompt.Instructions;
            PersonaNames = prompt.PersonaNames;

            EmbeddingStatus = prompt.EmbeddingStatus;
            EmbeddingStatusMessage = prompt.EmbeddingStatusMessage;
            EnableAutoResolve = prompt.EnableAutoResolve;
        }

        /// <inheritdoc cref="AiPrompt.Id" />
        public string Id { get; set; }

        /// <inheritdoc cref="AiPrompt.Name" />
        public string Name { get; set; }

        /// <inheritdoc cref="AiPrompt.Description" />
        public string Description { get; set; }

        /// <inheritdoc cref="AiPrompt.FriendlyPrompt" />
        public string FriendlyPrompt { get; set; }

        /// <inheritdoc cref="AiPrompt.Prompt" />
        public string Prompt { get; set; }

        /// <inheritdoc cref="AiPrompt.CategoryId" />
        public string CategoryId { get; set; }

        /// <inheritdoc cref="AiPrompt.KnowledgeBucketIds" />
        public ISet<string> KnowledgeBucketIds { get; set; }

        /// <inheritdoc cref="AiPrompt.Instructions" />
        public Dictionary<string, string> Instructions { get; set; }

        /// <inheritdoc cref="AiPrompt.PersonaNames" />
        public ISet<string> PersonaNames { get; set; }

        /// <inheritdoc cref="AiPrompt.EnableAutoResolve" />
        public bool EnableAutoResolve { get; set; } = false;

        /// <inheritdoc cref="AiPrompt.EmbeddingStatus" />
        public EmbeddingStatus EmbeddingStatus { get; set; } = EmbeddingStatus.NotEmbedded;

        /// <inheritdoc cref="AiPrompt.EmbeddingStatusMessage" />
        public string EmbeddingStatusMessage { get; set; }
    }
}
