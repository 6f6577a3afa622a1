/*
 * Holds a knowledge bucket: translated name and descriptions, an icon, per-agent instructions,
 * access rules, agent-backed sources, persona names, asset ids and embedding state. Callers copy
 * or merge instances and call Validate before saving. Validate defaults access to everyone,
 * assigns an Id, checks each source and lowercases persona names. PendingEmbeddingProcess is
 * called when the bucket needs a new embedding run.
 */
using Zenlatro.Common.Entities.Accolades;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Ai;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.Ai
{

    public class KnowledgeBucket : IValidatable
    {
        /// <summary>
        /// Status of embedding (calculation on similarity text)
        /// </summary>
        public EmbeddingStatus EmbeddingStatus { get; set; } = EmbeddingStatus.Completed;


        public KnowledgeBucket() { }

        /// <summary>
        /// Copies all properties, including Id and embedding state; sets, lists and the
        /// Instructions dictionary are shared with src, not cloned.
        /// </summary>
        public KnowledgeBucket(KnowledgeBucket src)
        {
            Id = src.Id;
            Name = src.Name;
            Description = src.Description;
            FriendlyDescription = src.FriendlyDescription;
            Image = src.Image;
            Instructions = src.Instructions;
            AccessControl = src.AccessControl;
            Sources = src.Sources;
            PersonaNames = src.PersonaNames;
            AssetIds = src.AssetIds;
            EmbeddingStatus = src.EmbeddingStatus;
            EmbeddingStatusMessage = src.EmbeddingStatusMessage;
        }

        public string Id { get; set; }
        public TextTranslations Name { get; set; }
        public TextTranslations Description { get; set; }
        public TextTranslations FriendlyDescription { get; set; }
        public Icon Image { get; set; }

        public Dictionary<string, string> Instructions { get; set; }
        
        public ISet<UserSet> AccessControl { get; set; }
        public List<KnowledgeSource> Sources { get; set; }
        public ISet<string> PersonaNames { get; set; }

        public ISet<string> AssetIds { get; set; }

        public string EmbeddingStatusMessage { get; set; }

        /// <summary>
        /// Merges content only: Id, EmbeddingStatus and EmbeddingStatusMessage keep this instance's
        /// values.
        /// </summary>
        public void Update(KnowledgeBucket src)
        {
            Name = src.Name;
            Description = src.Description;
            FriendlyDescription = src.FriendlyDescription;
            Instructions = src.Instructions;
            AccessControl = src.AccessControl;
            Image = src.Image;
            Sources = src.Sources;
            PersonaNames = src.PersonaNames;
            AssetIds = src.AssetIds;
        }

        /// <summary>
        /// Skipped when langIds is null or empty. Description and FriendlyDescription are leveled
        /// only when Name has text, with the Name's first translation passed to Validator.Nvl as
        /// their alternative.
        /// </summary>
        public void LevelLanguages(List<int> langIds)
        {
            if (!Validator.IsNullOrEmpty(langIds))
            {
                if (Name != null && ! Name.IsEmpty())
                {
                    string theTranslation = Name.GetFirstTranslatedText();
                    Name.Level(theTranslation, langIds);
                    if (Description != null && ! Description.IsEmpty())
                    {
                        Description.Level(Validator.Nvl(Description.GetFirstTranslatedText(),theTranslation), langIds);
                    }
                    if (FriendlyDescription != null && ! FriendlyDescription.IsEmpty())
                    {
                        FriendlyDescription.Level(Validator.Nvl(FriendlyDescription.GetFirstTranslatedText(),theTranslation), langIds);
                    }
                }
            }
        }


        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse resp = new ValidationResponse();

            resp.CheckRequiredNotEmptyAndValid($"{prefix}Name", Name);
            // A missing or empty access list is replaced by a set holding only
            // UserSet.EveryoneUserSet, so after Validate the bucket has at least one access rule.
            if (Validator.IsNullOrEmpty(AccessControl))
            {
                AccessControl = new HashSet<UserSet>() { UserSet.EveryoneUserSet };
            }
            else
            {
                // Each access rule is checked through its validatable interface.
                resp.CheckValid("AccessControl", AccessControl);
            }
            if ( ! resp.IsError() && Validator.IsNullOrEmpty(Id))
            {
                Id = System.Guid.NewGuid().ToString();
            }
            // Sources are checked only when everything above passed. Each entry must be non-null
            // and valid, and its AgentId may appear only once. With two sources both using agent
            // "a", the second is caught by Validator.AssertIsFalse rather than by a check on resp.
            if ( ! resp.IsError() && ! Validator.IsNullOrEmpty(Sources))
            {
                HashSet<string> checkUnique = new HashSet<string>();

                foreach (var source in Sources)
                {
                    // A null source yields the path "KnowledgeSource." because of the
                    // null-conditional access.
                    var path = $"KnowledgeSource.{source?.AgentId}";
                    if (resp.CheckRequired(path, source))
                    {
                        resp.CheckValid(path, source);
                        Validator.AssertIsFalse(checkUnique.Contains(source.AgentId), path, "a Agent can only be used once per knowledge bucket");
                        checkUnique.Add(source.AgentId);
                    }
                }
            }
            // Lowercasing into a new HashSet merges persona names that differ only by case.
            if (!Validator.IsNullOrEmpty(PersonaNames))
            {
                HashSet<string> toLower = PersonaNames.Select(s => s.ToLower()).ToHashSet();
                PersonaNames = toLower;
            }
            return resp;
        }

        /// <summary>
        /// Flags the bucket for a new embedding run and clears the last error; unlike in AiPrompt,
        /// Validate here never resets this status.
        /// </summary>
        public void PendingEmbeddingProcess()
        {
            EmbeddingStatus = EmbeddingStatus.Pending;
            EmbeddingStatusMessage = null;
        }
    }
}
