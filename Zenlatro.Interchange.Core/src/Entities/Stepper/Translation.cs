/*
 * Holds one translated value for a language, plus static helpers that resolve the current language
 * and read a language's fallback id.
 */
using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Utilities;

namespace Zenlatro.Interchange.Core.Entities.Stepper
{
    public class Translation
    {
        public Language Language { get; set; }
        public string Value { get; set; }

        public static Language CurrentLanguage()
        {
			return ViewHelperUtility.IsMultiLingualActive() ? ViewHelperUtility.GetCurrentLanguage() : null;
        }
        /// <summary>
        /// Returns -1 for a null language, an empty FallBack, or any value Convert.ToInt32 rejects;
        /// callers treat only values above 0 as usable.
        /// </summary>
        public static int FallbackLanguageId(Language lang)
        {
            if (lang == null || Validator.IsNullOrEmpty(lang.FallBack))
                return -1;
            try
            {
                return Convert.ToInt32(lang.FallBack);
			}
			catch
			{
				return -1;
			}
        }
        public static int SafeLanguageId(Language lang)
        {
            // A null language yields 0.
            return lang == null ? 0 : lang.LanguageId;
        }
	}
}
