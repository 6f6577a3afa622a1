/*
 * Describes a recognition or award, with translated name and description, an icon, an active flag
 * and an optional URL template. Validate caps the lengths of the translated texts, checks the
 * required parts and the type code, and assigns a Guid Id only when there are no errors. BuildUrl
 * fills the URL template for one language preference. The static helpers turn TextTranslations,
 * either one or a keyed dictionary of them, into plain strings for a language.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;


namespace Zenlatro.Common.Entities.Accolades
{
    public class Accolade : IValidatable
    {
        /// <summary>
        /// Type codes accepted by IsValidAccoladeType. The comparison is ordinal and
        /// case-sensitive, so "a" is rejected.
        /// </summary>
        public static readonly string TypeRecognition = "R";
        public static readonly string TypeAward = "A";

        public static readonly uint MaxNameLength = 128;
        public static readonly uint MaxDescriptionLength = 512;

        /// <summary>
        /// Placeholders that BuildUrl replaces inside Url.
        /// </summary>
        public static readonly string UrlLanguageCodeToken = "{language-code}";
        public static readonly string UrlNameToken = "{name}";

        public Accolade() { }

        /// <summary>
        /// Shallow copy: Name, Image and Description end up shared with src rather than cloned.
        /// </summary>
        public Accolade(Accolade src)
        {
            Id = src.Id;
            Type = src.Type;
            Name = src.Name;
            Image = src.Image;
            Description = src.Description;
            LastGivenDate = src.LastGivenDate;
            IsActive = src.IsActive;
            Url = src.Url;
        }

        public string Id { get; set; }

        public virtual string Type { get; set; }

        public TextTranslations Name { get; set; }

        public Icon Image { get; set; }

        public TextTranslations Description { get; set; }

        public DateTime? LastGivenDate { get; set; }

        public bool IsActive { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Url is returned unchanged when lang or Name is null or Url is empty. Otherwise each
        /// token is replaced. For example, "/{language-code}/awards/{name}" with lang.Code "fr"
        /// becomes "/fr/awards/" followed by the text Name gives for lang.Id and lang.FallbackId.
        /// </summary>
        public string BuildUrl(LanguagePreference lang)
        {
            if (lang == null || string.IsNullOrEmpty(Url) || Name == null)
                return Url;

            return Url.Replace(UrlLanguageCodeToken, lang.Code).Replace(UrlNameToken, Name.GetTranslatedText(lang.Id, lang.FallbackId));
        }

        /// <summary>
        /// Name and Description get their MaxTextLength set before they are checked, so their own
        /// validation enforces 128 and 512 characters. These objects are changed in place. Name and
        /// Image are required. Description is checked only when it is present.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();

            if (Name != null)
            {
                Name.MaxTextLength = Accolade.MaxNameLength;
            }
            response.CheckRequiredAndValid(prefix + nameof(Name), Name);

            if (Description != null)
            {
                Description.MaxTextLength = Accolade.MaxDescriptionLength;
                response.CheckValid(prefix + nameof(Description), Description);
            }

            response.CheckRequiredAndValid(prefix + nameof(Image), Image);

            response.CheckIsTrue(IsValidAccoladeType(Type), prefix + "Type", "'" + Type + "' is not supported");

            // An Id is created only for an otherwise valid accolade, so a rejected request never
            // gets an Id.
            if (Validator.IsNullOrEmpty(Id, false) && !response.IsError())
            {
                Id = Guid.NewGuid().ToString();
            }

            return response;
        }

        /// <summary>
        /// Copies only the editable content. Id, Type, Url, IsActive and LastGivenDate keep their
        /// current values.
        /// </summary>
        public void Update(Accolade update)
        {
            // IsActive is controlled by Type and LastGivenDate and access to those fields is controlled by the concrete class
            Name = update.Name;
            Image = update.Image;
            Description = update.Description;
        }

        /// <summary>
        /// The language set comes from Name when Name exists, even if Description has other keys.
        /// Description is used only when Name is null, and Constants.EnUS is used when both are
        /// null.
        /// </summary>
        public List<int> GetLanguageIds()
        {
            if (Name != null)
                return new List<int>(Name.Translations.Keys);
            if (Description != null)
                return new List<int>(Description.Translations.Keys);

            return new List<int>() { Constants.EnUS };
        }


        [Obsolete("Method should no longer be used")]
        public void LevelTextLanguages(List<int> langIds)
        {

        }

        public static string GetTranslatedText(TextTranslations text, LanguagePreference lang, string defaultText = "")
        {
            return text == null ? defaultText : text.GetTranslation(lang, true).Text;
        }

        /// <summary>
        /// Returns null for null input. Entries whose value is null are left out of the result.
        /// </summary>
        public static Dictionary<string, string> GetTranslatedText(Dictionary<string, TextTranslations> relatedText, LanguagePreference lang)
        {
            if (relatedText == null)
                return null;
            Dictionary<string, string> translatedTexts = new Dictionary<string, string>();
            foreach (var kv in relatedText)
            {
                if (kv.Key != null)
                    if (kv.Value != null)
                        translatedTexts.Add(kv.Key, kv.Value.GetTranslation(lang, true).Text);
            }
            return translatedTexts;
        }

        public static bool IsValidAccoladeType(string accoladeType)
        {
            return accoladeType != null && (TypeAward == accoladeType || TypeRecognition == accoladeType);
        }
    }
}
