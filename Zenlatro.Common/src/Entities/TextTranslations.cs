using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// One text in several languages, keyed by LCID, with an optional maximum text length.
    /// </summary>
    [Serializable]
    public class TextTranslations : IValidatable
    {
        public TextTranslations() { }

        public TextTranslations(uint maxTextLength)
        {
            MaxTextLength = maxTextLength;
        }

        public TextTranslations(TextTranslations src)
        {
            if (src == null) return;
            MaxTextLength = src.MaxTextLength;
            if (src.Translations != null) Translations = new Dictionary<int, MultilingualText>(src.Translations);
        }

        public Dictionary<int, MultilingualText> Translations { get; set; } = new Dictionary<int, MultilingualText>();

        /// <summary>
        /// Longest text allowed in any language; 0 means no limit.
        /// </summary>
        public uint MaxTextLength { get; set; }

        public static TextTranslations BuildTranslations(string text, List<int> langIds)
        {
            var tt = new TextTranslations();
            tt.Level(text, langIds);
            return tt;
        }

        /// <summary>
        /// Adds or replaces the text of the translation's language.
        /// </summary>
        public TextTranslations AddTranslation(MultilingualText text)
        {
            if (Translations == null) Translations = new Dictionary<int, MultilingualText>();
            if (text != null) Translations[text.LanguageId] = text;
            return this;
        }

        /// <summary>
        /// The translation in the language, else in the fallback language, else null.
        /// </summary>
        public MultilingualText GetTranslation(int langId, int fallbackLangId)
        {
            if (Translations == null) return null;
            if (Translations.TryGetValue(langId, out MultilingualText mt) && !string.IsNullOrEmpty(mt?.Text)) return mt;
            if (Translations.TryGetValue(fallbackLangId, out mt) && !string.IsNullOrEmpty(mt?.Text)) return mt;
            return null;
        }

        /// <summary>
        /// The translation in the preferred or fallback language; when neither is there and
        /// anyIfMissing is set, the first one held. Never null: an empty text stands in.
        /// </summary>
        public MultilingualText GetTranslation(LanguagePreference lang, bool anyIfMissing)
        {
            lang = lang ?? new LanguagePreference();
            MultilingualText mt = GetTranslation(lang.Id, lang.FallbackId);
            if (mt == null && anyIfMissing) mt = Translations?.Values.FirstOrDefault(t => !string.IsNullOrEmpty(t?.Text));
            return mt ?? new MultilingualText(lang.Id, null);
        }

        /// <summary>
        /// The text in sourceLanguageId, else in targetLanguageId (the fallback), else defaultValue.
        /// </summary>
        public string GetTranslatedText(int sourceLanguageId, int targetLanguageId, string defaultValue = null)
        {
            return GetTranslation(sourceLanguageId, targetLanguageId)?.Text ?? defaultValue;
        }

        public string GetTranslatedText(LanguagePreference lang, string defaultValue)
        {
            lang = lang ?? new LanguagePreference();
            return GetTranslatedText(lang.Id, lang.FallbackId, defaultValue);
        }

        public string GetFirstTranslatedText()
        {
            return Translations?.Values.FirstOrDefault(t => !string.IsNullOrEmpty(t?.Text))?.Text;
        }

        public bool IsEmpty()
        {
            return Translations == null || Translations.Values.All(t => string.IsNullOrWhiteSpace(t?.Text));
        }

        /// <summary>
        /// True when every translation holds the text.
        /// </summary>
        public bool ContainsText(string text)
        {
            return Translations != null && Translations.Count > 0 && Translations.Values.All(t => t?.Text != null && t.Text.Contains(text));
        }

        /// <summary>
        /// Gives every listed language a translation, using text where one is missing or blank;
        /// with removeOthers, drops the languages not listed. True when anything changed.
        /// </summary>
        public bool Level(string text, List<int> langIds, bool removeOthers = false)
        {
            if (langIds == null) return false;
            if (Translations == null) Translations = new Dictionary<int, MultilingualText>();
            bool altered = false;
            foreach (int langId in langIds)
            {
                if (!Translations.TryGetValue(langId, out MultilingualText mt) || string.IsNullOrWhiteSpace(mt?.Text))
                {
                    Translations[langId] = new MultilingualText(langId, text);
                    altered = true;
                }
            }
            if (removeOthers)
            {
                foreach (int langId in Translations.Keys.Where(k => !langIds.Contains(k)).ToList())
                {
                    Translations.Remove(langId);
                    altered = true;
                }
            }
            return altered;
        }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            if (Translations == null) return vr;
            foreach (var kvp in Translations)
            {
                string name = prefix + nameof(Translations) + "[" + kvp.Key + "]";
                if (vr.CheckRequired(name, kvp.Value) && vr.CheckValid(name, kvp.Value))
                {
                    vr.CheckIsTrue(kvp.Value.LanguageId == kvp.Key, name, "language id does not match its key");
                    vr.CheckIsTrue(MaxTextLength == 0 || (kvp.Value.Text?.Length ?? 0) <= MaxTextLength, name, "must be at most " + MaxTextLength + " characters");
                }
            }
            return vr;
        }

        public override string ToString() => GetFirstTranslatedText();
    }
}
