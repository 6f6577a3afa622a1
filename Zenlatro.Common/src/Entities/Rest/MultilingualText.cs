/*
 * Pairs a language id with a text. Validate checks only that the id is positive, so a null or
 * empty Text passes.
 */
using System;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Rest
{
    /// <summary>
    /// A text in one language (LCID).
    /// </summary>
    [Serializable]
    public class MultilingualText : IValidatable
    {
        public MultilingualText() { }

        public MultilingualText(int languageId, string text)
        {
            LanguageId = languageId;
            Text = text;
        }

        public int LanguageId { get; set; }

        public string Text { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            vr.CheckIsTrue(LanguageId > 0, prefix + nameof(LanguageId), "must be a valid language id");
            return vr;
        }

        /// <summary>
        /// Gives for example "1033: Hello"; a null Text yields "1033: " because string
        /// concatenation treats null as empty.
        /// </summary>
        public override string ToString() => LanguageId + ": " + Text;
    }
}
