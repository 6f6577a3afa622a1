/*
 * Holds per-language email subject and body templates for notifications and turns them into
 * finished email text. The templates carry placeholder tokens. Validate requires the body to keep
 * the notification token, and Level fills language gaps from the built-in defaults. The Build
 * methods pick the text for a language, with a fallback language, and then replace each token.
 * BuildReadReceiptHtmlTemplate makes the image markup that goes in place of the read-receipt
 * token, and it leaves the recipient token for a later substitution.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Notifications
{
    public class NotificationEmailTemplate : IValidatable
    {
        // placeholder to put notification content body text
        public static readonly string NotificationReplacementToken = "{{Notification}}";
        // placeholder to put the email read receipt HTML
        public static readonly string ReadReceiptReplacementToken = "{{ReadReceipt}}";
        // place holder to include the recipient user id the in READ RECEIPT
        // AppManager will replace this token with the user id
        public static readonly string RecipientIdReplacementToken = "{{Recipient.Id}}";
        // placeholder to put notification title text, stripped of HTML
        public static readonly string TitleReplacementToken = "{{Title}}";

        // default email body HTML content
        public static readonly string DefaultBody = @"<!DOCTYPE html>
<html lang='en'>
<head>
  <meta charset='UTF-8'>
  <meta name='viewport' content='width=device-width, initial-scale=1.0'>
  <title>{{Title}}</title>
  <link href='https://fonts.googleapis.com/css2?family=Roboto:wght@400;500&display=swap' rel='stylesheet'>
</head>
<body>
  <table width='600' align='center'>
    <thead>
      <tr>
        <td valign='middle'>
          <table width='100%'>
            <tbody>
              <tr>
                <td valign='middle' width='60'>
                  <img src='https://media-exp1.licdn.com/dms/image/C560BAQE5sMtZ6zLqkg/company-logo_200_200/0?e=2159024400&v=beta&t=aHq7ND2nxxpEyrT5TM-eiYmNTV5hCfPJ-5F1ofrOS9Q' alt='Zenlatro Logo' width='60'>
                </td>
              </tr>
            </tbody>
          </table>
        </td>
      </tr>
      <tr>
        <td style='border-bottom: 1px solid #ccc;' height='5'>
        </td>
      </tr>
      <tr>
        <td height='5'>
        </td>
      </tr>
    </thead>
    <tbody>
      <tr>
        <td>
            <p style='margin: 0;font-size: 14px;'>{{Notification}}</p>
        </td>
      </tr>
      <tr>
        <td height='20' style='border-bottom:1px solid #ccc'></td>
      </tr>
    </tbody>
  </table>
</body>
</html>";
        /// <summary>
        /// This default is only the title token, so a subject leveled to it becomes the stripped
        /// title once BuildEmailSubject runs.
        /// </summary>
        public static readonly string DefaultSubject = TitleReplacementToken;

        public TextTranslations Subject { get; set; } = new TextTranslations();
        public TextTranslations Body { get; set; } = new TextTranslations();

        #region Public Methods

        public NotificationEmailTemplate()
            : base()
        {
        }

        /// <summary>
        /// Assigns the source's Subject and Body as they are; a null source throws.
        /// </summary>
        public NotificationEmailTemplate(NotificationEmailTemplate src)
        {
            Subject = src.Subject;
            Body = src.Body;
        }

        /// <summary>
        /// Validates the template properties.
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns></returns>
        public ValidationResponse Validate(string prefix)
        {
            var vr = new ValidationResponse();

            vr.CheckRequiredAndValid(prefix + "Subject",Subject );

            // The token check runs only when the body passes its required-and-valid check.
            if (vr.CheckRequiredAndValid(prefix + "Body", Body))
            {
                vr.CheckIsTrue(Body.ContainsText(NotificationReplacementToken), prefix + "Body", "must include "+ NotificationReplacementToken + " token");

            }

            return vr;
        }

        public bool Level(List<int> langIds)
        {
            // Both Level calls run before their results are combined, so the subject is leveled
            // even when the body changed; folding them into one || expression would skip the
            // subject call.
            var bodyChanged = Body.Level(DefaultBody, langIds, true);
            var subjectChanged = Subject.Level(DefaultSubject, langIds, true);

            return bodyChanged || subjectChanged;
        }

        //notification title is the best fit fallback for email subject and body
        public string BuildEmailSubject(string titleHtmlStripped,int langId, int fallbackLangId = Constants.EnUS)
        {
            // The stripped title is handed to GetTranslatedText as its default text, and any title
            // token in the chosen text is then replaced by it.
            var text= Subject.GetTranslatedText(langId, fallbackLangId, titleHtmlStripped);
            return text.Replace(TitleReplacementToken, titleHtmlStripped);
        }
        
        public string BuildEmailBody(string titleHtmlStripped,string title, string readReceiptHtml, int langId, int fallbackLangId = Constants.EnUS)
        {
            var text = Body.GetTranslatedText(langId, fallbackLangId, DefaultBody);
            // Replacements run in the order title, notification, read receipt, and each one scans
            // text produced by the one before, so a title containing {{ReadReceipt}} would also be
            // expanded. DefaultBody has no read-receipt token, so readReceiptHtml is dropped when
            // the default body is used.
            return text.Replace(TitleReplacementToken, titleHtmlStripped)
                .Replace(NotificationReplacementToken, title)
                .Replace(ReadReceiptReplacementToken, readReceiptHtml);
        }

        public static string BuildReadReceiptHtmlTemplate(string appMgrBaseUrl, string siteId, string notificationId)
        {
            // Returns empty text when the base URL or site id is missing; notificationId is not
            // checked. Example: base B, site s1 and notification n9 give an image source of
            // B/api/notifications/err/s1_n9_{{Recipient.Id}}, with the recipient token left
            // literal.
            return (Validator.IsNullOrEmpty(appMgrBaseUrl, false) || Validator.IsNullOrEmpty(siteId, false)) ?
                "" :        // bad baseURL or missing site
                $"<img src=\"{appMgrBaseUrl}/api/notifications/err/{siteId}_{notificationId}_{RecipientIdReplacementToken}\" alt=\"read receipt\" width=\"1\" height=\"1\">";
        }
        #endregion
    }
}
