using Zenlatro.Common.Entities.Accolades;

namespace Zenlatro.Common.Entities.Ai
{
    /// <summary>
    /// Under Organizing AI Prompts into <see cref="AiPromptCategory"/> Categories in the UI Experience
    /// </summary>
    public class TranslatedAiPromptCategory
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public TranslatedAiPromptCategory()
        {
        }

        /// <summary>
        /// Ctor Converting a <see cref="AiPromptCategory"/> into a <see cref="TranslatedAiPromptCategory"/>
        /// </summary>
        /// <param name="apc"></param>
        /// <param name="lang"></param>
        public TranslatedAiPromptCategory(AiPromptCategory apc, LanguagePreference lang)
        {
            Id = apc.Id;
            Image = apc.Image;
            // Name and Description are both dereferenced with no null check, so a category needs
            // both set or this constructor throws.
            Name = apc.Name.GetTranslatedText(lang, "Unknown Name");
            Description = apc.Description.GetTranslatedText(lang, "");
            // PromptCount is copied as stored and is not recounted here.
            PromptCount = apc.PromptCount;
        }

        /// <inheritdoc cref="AiPromptCategory.Id" />
        public string Id { get; set; }

        /// <inheritdoc cref="AiPromptCategory.Name" />
        public string Name { get; set; }

        /// <inheritdoc cref="AiPromptCategory.Description" />
        public string Description { get; set; }

        /// <inheritdoc cref="AiPromptCategory.Image" />
        public Icon Image { get; set; }


        /// <inheritdoc cref="AiPromptCategory.PromptCount" />
        public uint PromptCount { get; set; } = 0;
    }
}
