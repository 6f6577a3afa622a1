/*
 * Holds a prompt category with a translated name and description and an icon. Callers copy or
 * merge it, call Validate before saving to require a name and assign an Id, and may call
 * LevelLanguages to spread text across languages.
 */
using Zenlatro.Common.Entities.Accolades;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Utilities;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Ai
{
    public class AiPromptCategory : IValidatable
    {
        // R/O fields at time of list request, not populated on updates
        public uint PromptCount { get; set; } = 0;


        public AiPromptCategory() { }

        public AiPromptCategory(AiPromptCategory src)
        {
            Id = src.Id;
            Name = src.Name;
            Description = src.Description;
            Image = src.Image;
            PromptCount = src.PromptCount;
        }

        public string Id { get; set; }
        public TextTranslations Name { get; set; }
        public TextTranslations Description { get; set; }
        public Icon Image { get; set; }


        /// <summary>
        /// Merges only Name, Description and Image; Id and the list-time PromptCount are left
        /// untouched.
        /// </summary>
        public void Update(AiPromptCategory category)
        {
            Name = category.Name;
            Description = category.Description;
            Image = category.Image;
        }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse resp = new ValidationResponse();

            resp.CheckRequiredNotEmptyAndValid($"{prefix}Name", Name);

            // An Id is assigned only after Name passed, so a rejected category stays without one.
            if (!resp.IsError() && Validator.IsNullOrEmpty(Id))
            {
                Id = Guid.NewGuid().ToString();
            }
            return resp;
        }

        public void LevelLanguages(List<int> langIds)
        {
            if ( ! Validator.IsNullOrEmpty(langIds))
            {
                // Description is leveled only when Name has text, with the Name's first
                // translation as the alternative passed to Validator.Nvl.
                if (Name != null && ! Name.IsEmpty())
                {
                    string theTranslation = Name.GetFirstTranslatedText();
                    Name.Level(theTranslation, langIds);
                    if (Description != null && ! Description.IsEmpty())
                    {
                        Description.Level(Validator.Nvl(Description.GetFirstTranslatedText(),theTranslation), langIds);
                    }
                }
            }
        }

        public override string ToString()
        {
            return "PromptCategory: " + Id;
        }
    }

}
