/*
 * Holds an AI prompt whose name, description, friendly text and prompt body are stored per
 * language in TextTranslations. Callers copy or merge instances through the copy constructor and
 * Update, then call Validate before saving. Validate fills a missing Id, lowercases persona names
 * and resets embedding state when auto-resolve is off. LevelLanguages spreads text across the
 * requested language ids, PendingEmbeddingProcess flags the prompt for embedding, and
 * BuildIndexText produces the labelled text used for similarity matching.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Ai;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zenlatro.Common.Entities.Ai
{

    public class AiPrompt : IValidatable
    {

        /// <summary>
        /// When true, the prompt is similarity matched and auto resolved (or indexed [similarity matched for future auto resolution])
        /// </summary>
        public bool EnableAutoResolve { get; set; } = false;

        /// <summary>
        /// Status of embedding (calculation on similarity text)
        /// </summary>
        public EmbeddingStatus EmbeddingStatus { get; set; } = EmbeddingStatus.Completed;

        public AiPrompt() { }

        /// <summary>
        /// Copies every property, including Id and embedding state; the sets and the Instructions
        /// dictionary are shared with src rather than cloned, so a change to one instance's
        /// collections shows in the other.
        /// </summary>
        public AiPrompt(AiPrompt src)
        {
            Id = src.Id;
            Name = src.Name;
            Description = src.Description;
            FriendlyPrompt = src.FriendlyPrompt;
            Instructions = src.Instructions;
            Prompt = src.Prompt;
            CategoryId = src.CategoryId;
            KnowledgeBucketIds = src.KnowledgeBucketIds;
            PersonaNames = src.PersonaNames;
            EmbeddingStatus = src.EmbeddingStatus;
            EmbeddingStatusMessage = src.EmbeddingStatusMessage;
            EnableAutoResolve = src.EnableAutoResolve;
            Keywords = src.Keywords;
        }

        public string Id { get; set; }
        public TextTranslations Name { get; set; } 
        public TextTranslations Description { get; set; }
        public TextTranslations FriendlyPrompt { get; set; }
        public TextTranslations Prompt { get; set; }

        /// <summary>
        /// The key here is the agent id (such as ak-zenlatro) and the value is where you want that agent to
        /// be instruction (ask question first [default], search [pass all to AI search]].
        /// 
        /// If null, these will be ignored
        /// When businessId is in MetaData, it will be added to search as long as it not explicitly set
        /// </summary>
        public Dictionary<string, string> Instructions { get; set; }
        public string CategoryId { get; set; }
        public ISet<string> KnowledgeBucketIds { get; set; }
        public ISet<string> PersonaNames { get; set; }


        /// <summary>
        /// System generated based on the prompt (does not include knowledge buckets)
        /// </summary>
        public ISet<string> Keywords { get; set; }


        /// <summary>
        /// Embedding error
        /// </summary>
        public string EmbeddingStatusMessage { get; set; }

        /// <summary>
        /// Merges content only: Id, EmbeddingStatus and EmbeddingStatusMessage keep this instance's
        /// values, and collections are taken from prompt by reference.
        /// </summary>
        public void Update(AiPrompt prompt)
        {
            Name = prompt.Name;
            Description = prompt.Description;
            FriendlyPrompt = prompt.FriendlyPrompt;
            Instructions = prompt.Instructions;
            Prompt = prompt.Prompt;
            CategoryId = prompt.CategoryId;
            KnowledgeBucketIds = prompt.KnowledgeBucketIds;
            PersonaNames = prompt.PersonaNames;
            Keywords = prompt.Keywords;
            EnableAutoResolve = prompt.EnableAutoResolve;
        }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse resp = new ValidationResponse();

            resp.CheckRequiredNotEmptyAndValid($"{prefix}Name", Name);
            resp.CheckRequiredNotEmptyAndValid($"{prefix}Prompt", Prompt);
            resp.CheckRequired($"{prefix}CategoryId", CategoryId);
            // A new Id is generated only when all three required checks passed, so an invalid
            // prompt never gets an Id as a side effect.
            if (!resp.IsError() && Validator.IsNullOrEmpty(Id))
            {
                Id = Guid.NewGuid().ToString();
            }

            // Lowercasing into a new HashSet also merges names that differ only by case, e.g.
            // {"Sales", "sales"} becomes {"sales"}; this runs even when validation failed.
            if ( ! Validator.IsNullOrEmpty(PersonaNames))
            {
                HashSet<string> toLower = PersonaNames.Select(s => s.ToLower()).ToHashSet();
                PersonaNames = toLower;
            }
            // Prompts without auto-resolve are never embedded, so their status is forced to
            // Completed and any old error is cleared; running Validate after
            // PendingEmbeddingProcess on such a prompt undoes the Pending mark.
            if ( ! EnableAutoResolve )
            {
                EmbeddingStatus = EmbeddingStatus.Completed;
                EmbeddingStatusMessage = null;
            }
            return resp;
        }

        /// <summary>
        /// Does nothing when langIds is null or empty. Description and FriendlyPrompt are leveled
        /// only when Name has text, with the Name's first translation passed through Validator.Nvl
        /// as the alternative to their own; Prompt is leveled on its own first translation whatever
        /// Name holds.
        /// </summary>
        public void LevelLanguages(List<int> langIds)
        {
            if ( ! Validator.IsNullOrEmpty(langIds))
            {
                if (Name != null && ! Name.IsEmpty())
                {
                    string theTranslation = Name.GetFirstTranslatedText();
                    Name.Level(theTranslation, langIds);
                    if (Description != null && ! Description.IsEmpty())
                    {
                        Description.Level(Validator.Nvl(Description.GetFirstTranslatedText(),theTranslation), langIds);
                    }
                    if (FriendlyPrompt != null && ! FriendlyPrompt.IsEmpty())
                    {
                        FriendlyPrompt.Level(Validator.Nvl(FriendlyPrompt.GetFirstTranslatedText(),theTranslation), langIds);
                    }
                }
                if (Prompt != null && ! Prompt.IsEmpty())
                {
                    Prompt.Level(Prompt.GetFirstTranslatedText(), langIds);
                }
            }
        }
        public void PendingEmbeddingProcess()
        {
            EmbeddingStatus = EmbeddingStatus.Pending;
            EmbeddingStatusMessage = null;
        }

        /// <summary>
        /// Builds up to three labelled lines in a fixed order, KEYWORDS, DESCRIPTION, PROMPT, each
        /// present only when its source has content; e.g. Keywords {"vpn","reset"} gives "KEYWORDS:
        /// vpn,reset".
        /// </summary>
        public string BuildIndexText(LanguagePreference lang, int maxIndexSize = 0)
        {
            if ( ! EnableAutoResolve)
                return "";
            var sb = new StringBuilder();
            // Include custom keywords if defined
            if ( ! Validator.IsNullOrEmpty(Keywords))
            {
                sb.AppendLine("KEYWORDS: " + string.Join(",", Keywords));
            }

            if (Description != null && ! Description.IsEmpty())
            {
                // With a null lang, both the language and its fallback default to Constants.EnUS,
                // and the first available translation is the last resort.
                sb.AppendLine("DESCRIPTION: " + Description.GetTranslatedText(lang?.Id ?? Constants.EnUS, lang?.FallbackId ?? Constants.EnUS, Description.GetFirstTranslatedText()));
            }
            if (Prompt != null && ! Prompt.IsEmpty())
            {
                sb.AppendLine("PROMPT: " + Prompt.GetTranslatedText(lang?.Id ?? Constants.EnUS, lang?.FallbackId ?? Constants.EnUS, Prompt.GetFirstTranslatedText()));
            }

            // A maxIndexSize of zero or less returns the full text; a positive value shortens it
            // through the Trunc string extension.
            return maxIndexSize > 0 ? sb.ToString().Trunc(maxIndexSize) : sb.ToString();
        }

        public override string ToString()
        {
            return "Prompt: " + CategoryId + "/" + (Id ?? "New");
        }
    }
}
