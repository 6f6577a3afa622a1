/*
 * Holds a corporate-message email template stored as TextTranslations, where each translation's
 * text wraps the message through the "{{message}}" token. Validate runs the base checks, fills in
 * a default Id, requires Name, and then fixes or checks each translation's text. BuildEmailText
 * places a message into a template string.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Linq;

namespace Zenlatro.Common.Entities.CorporateMessaging
{
    /// <summary>
    /// Template for Corporate Messages that will have translations, allowing messages to be translated.
    /// </summary>
    public class MessageEmailTemplate : TextTranslations, IValidatable
    {
        /// <summary>
        /// Template string where message should be.
        /// </summary>
        public const string DefaultTemplate = MessageReplacementToken;
        /// <summary>
        /// Token that will be replaced with message template.
        /// </summary>
        public const string MessageReplacementToken = "{{message}}";
        /// <summary>
        /// Validate restores DefaultId "1" when Id is emptied.
        /// </summary>
        public const string DefaultId = "1";
        public const string DefaultName = "DEFAULT";

        #region Properties
        public string Id { get; set; } = DefaultId; 

        public string Name { get; set; } = DefaultName;

        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

        public DateTime LastModifiedDate { get; set; } = DateTime.UtcNow;

        public IdName CreatedBy { get; set; }

        public IdName LastModifiedBy { get; set; }

        #endregion

        #region Methods
        public MessageEmailTemplate() : base() { }

        public MessageEmailTemplate(MessageEmailTemplate src) : base(src)
        {
            Id = src.Id;
            Name = src.Name;

            // Rebuilds the dictionary with a new MultilingualText per entry, so editing the copy's
            // texts leaves the source's untouched; null entries stay null, and a null dictionary
            // stays null.
            Translations = src.Translations?.ToDictionary(t => t.Key, t => t.Value == null ? null : new MultilingualText(t.Value.LanguageId, t.Value.Text));

            LastModifiedBy = src.LastModifiedBy;
            LastModifiedDate = src.LastModifiedDate;

            CreatedBy = src.CreatedBy ?? src.LastModifiedBy;
            CreatedDate = src.CreatedDate;
        }

        /// <summary>
        /// Hides the base method with new, so a call through a TextTranslations reference runs only
        /// the base checks.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = base.Validate(prefix);

            if (Validator.IsNullOrEmpty(Id, false)) {
                Id = DefaultId;
            }

            response.CheckRequired(prefix + "Name", Name, false);

            // Texts are fixed or checked only when the base and Name checks passed.
            if (!response.IsError())
            {
                

                // Changing Text on each value is allowed during the loop because the dictionary
                // itself is not modified.
                foreach(var i in Translations)
                {
                    // An empty text becomes the bare token, so the message alone fills the email.
                    if (Validator.IsNullOrEmpty(i.Value.Text, false))
                    {
                        i.Value.Text = DefaultTemplate;
                    }
                    else
                    {
                        // The error text quotes the offending template itself.
                        response.CheckIsTrue(i.Value.Text.Contains(MessageReplacementToken), "Template",
                        i.Value.Text + " does not include " + MessageReplacementToken);
                    }
                }
            }

            return response;
        }

        #endregion

        #region Utility
        /// <summary>
        /// An empty message gives "", an empty template gives the message unchanged, and otherwise
        /// each token is replaced; "&lt;p&gt;{{message}}&lt;/p&gt;" with "Hi" gives
        /// "&lt;p&gt;Hi&lt;/p&gt;".
        /// </summary>
        public static string BuildEmailText(string message, string template)
        {
            return Validator.IsNullOrEmpty(message, false) ? "" : Validator.IsNullOrEmpty(template, false) ? message : template.Replace(MessageReplacementToken, message);
        }
        #endregion
    }
}
