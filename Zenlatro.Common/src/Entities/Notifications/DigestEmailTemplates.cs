/*
 * Holds a site's digest email subject and body templates as a Cosmos DB entity, and turns them
 * into what an email needs using a user's digest preferences and a list of notifications.
 * BuildEmailSubject picks the subject in the recipient's language and fills in its date and name
 * tokens directly. BuildEmailBodyTemplate returns the body text with its tokens left in place.
 * BuildEmailBodyTemplateData supplies the matching values: it sorts notifications into today,
 * yesterday and earlier lists and stores each value under its token name with the braces removed.
 * Both text lookups pass en-US as the fallback language and the built-in default text as the last
 * resort.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Notifications;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Utilities;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Notifications
{
	public class DigestEmailTemplates : IAzureResource, ICosmosEntity, IValidatable
	{
		/// <summary>
		/// Returned as EntityType and used by BuildPartitionKey as the partition-key prefix.
		/// </summary>
		public static readonly string Entity_Type = "DET-";

		/// <summary>
		/// Tokens are written with double braces, as they appear in template text.
		/// BuildEmailBodyTemplateData strips the braces to form its data keys, so
		/// "{{PreferencesUrl}}" becomes the key "PreferencesUrl".
		/// </summary>
		public static readonly string LastSentDateReplacementToken = "{{LastSentDate}}";
		public static readonly string UnsubscribeUrlReplacementToken = "{{UnsubscribeUrl}}";
		public static readonly string RecipientNameReplacementToken = "{{Recipient.Name}}";
		public static readonly string TodaysNotificationsReplacementToken = "{{TodaysNotifications}}";
		public static readonly string YesterdaysNotificationsReplacementToken = "{{YesterdaysNotifications}}";
		public static readonly string EarlierNotificationsReplacementToken = "{{EarlierNotifications}}";
		public static readonly string NotificationsReplacementToken = "{{Notifications}}";
		public static readonly string PreferencesReplacementToken = "{{PreferencesUrl}}";
		public static readonly string SubjectReplacementToken = "{{Subject}}";

		/// <summary>
		/// Holds six of the tokens above; the recipient-name, notifications and subject tokens are
		/// not in this list.
		/// </summary>
		public static readonly List<string> ReplacementTokens = new List<string>() { UnsubscribeUrlReplacementToken, TodaysNotificationsReplacementToken, YesterdaysNotificationsReplacementToken, EarlierNotificationsReplacementToken, PreferencesReplacementToken, LastSentDateReplacementToken };


		/// <summary>
		/// Every template document returns this same id, so a site's partition holds at most one
		/// template document.
		/// </summary>
		public static readonly string Id = "1";

		/// <summary>
		/// Built from the static methods below. Their text is passed to GetTranslatedText as the
		/// final fallback when no stored translation is chosen.
		/// </summary>
		public static readonly MultilingualText DefaultBody = new MultilingualText() { LanguageId = Constants.EnUS, Text = GetDefaultBody() };
		public static readonly MultilingualText DefaultSubject = new MultilingualText() { LanguageId = Constants.EnUS, Text = GetDefaultSubject() };

		#region General

		public string TenantId { get; set; }

		public string SiteId { get; set; }

		public string PartitionKey => BuildPartitionKey(SiteId);

		public string EntityType => Entity_Type;

		public string id => Id;

		/// <summary>
		/// In Cosmos DB, -1 means the document never expires.
		/// </summary>
		public long ttl => -1;


		public TextTranslations Subject { get; set; } = new TextTranslations();

		public TextTranslations Body { get; set; } = new TextTranslations();

		#endregion

		/// <summary>
		/// Each check adds its failure to the same response, so all problems are reported together.
		/// The prefix goes in front of each field name, so "det." gives "det.SiteId".
		/// </summary>
		public ValidationResponse Validate(string prefix)
		{
			ValidationResponse res = new ValidationResponse();

			res.CheckRequired(prefix + "TenantId", TenantId);
			res.CheckRequired(prefix + "SiteId", SiteId);
			res.CheckRequiredAndValid(prefix + "Subject", Subject);
			res.CheckRequiredAndValid(prefix + "Body", Body);

			return res;
		}

		#region Build outgoing email contents

		public string BuildEmailSubject(UserDigestPreferences udp)
		{
			// The language comes from the recipient, with en-US passed as the default argument.
			int languageId = udp.User.LanguageIdAsInt(Constants.EnUS);
			string subject = Subject.GetTranslatedText(languageId, Constants.EnUS, DefaultSubject.Text);
			// Only the last-sent-date and recipient-name tokens are replaced here. SentDate is
			// formatted with DateTime.ToString, so the date text follows the current culture.
			return subject.Replace(LastSentDateReplacementToken, udp.SentDate.ToString()).Replace(RecipientNameReplacementToken, udp.User.Name);
		}


		public string BuildEmailBodyTemplate(UserDigestPreferences udPrefs)
		{
			int languageId = udPrefs.User.LanguageIdAsInt(Constants.EnUS);

			// The tokens are not replaced here; BuildEmailBodyTemplateData supplies the values
			// that match them.
			return Body.GetTranslatedText(languageId, Constants.EnUS, DefaultBody.Text);
		}


		/// <summary>
		/// Changes each notification passed in by calling BuildTitleAndUrl on it, then returns the
		/// dictionary of values for the body template.
		/// </summary>
		public Dictionary<string, object> BuildEmailBodyTemplateData(List<Notification> notifications, NotificationPreferences nPrefs, UserDigestPreferences udPrefs)
		{
			int languageId = udPrefs.User.LanguageIdAsInt(Constants.EnUS);
			List<Notification> todayNotifications = new List<Notification>();
			List<Notification> yesterDayNotifications = new List<Notification>();
			List<Notification> earlierNotifications = new List<Notification>();

			// With null or empty input, the three bucket lists stay empty. The default body's #if
			// blocks treat an empty list as false, so those day sections are left out.
			if (!Validator.IsNullOrEmpty(notifications)) {
				// Both boundaries are read once before the loop, so every notification is compared
				// to the same local midnight. An item created at 08:00 today goes to Today, one at
				// 23:59 the day before goes to Yesterday, and anything older goes to Earlier.
				DateTime today = DateTime.Today;
				DateTime yesterday = today.AddDays(-1);

				foreach (Notification notification in notifications) {
					// Sets the title and url in the user's language before bucketing. The default
					// body prints Title in triple braces, so it is output without HTML escaping.
					notification.BuildTitleAndUrl(nPrefs, languageId, Constants.EnUS);

					// The checks run from newest to oldest, so each notification lands in exactly
					// one list.
					if (notification.CreatedDate >= today)
						todayNotifications.Add(notification);
					else if (notification.CreatedDate >= yesterday)
						yesterDayNotifications.Add(notification);
					else
						earlierNotifications.Add(notification);
				}
			}

			var userData = new Dictionary<string, object>();
			// The subject is stored already filled in, so the body's {{Subject}} shows the same
			// text as the email subject line.
			userData[SubjectReplacementToken.Replace("{{", "").Replace("}}", "")] = BuildEmailSubject(udPrefs);
			userData[RecipientNameReplacementToken.Replace("{{", "").Replace("}}", "")] = udPrefs.User.Name;
			userData[UnsubscribeUrlReplacementToken.Replace("{{", "").Replace("}}", "")] = udPrefs.UnsubscribeUrl;
			userData[PreferencesReplacementToken.Replace("{{", "").Replace("}}", "")] = udPrefs.PreferencesUrl;
			userData[LastSentDateReplacementToken.Replace("{{", "").Replace("}}", "")] = udPrefs.SentDate.ToString();
			// The full list is stored exactly as passed, including null. The three bucket lists
			// hold the same notification objects.
			userData[NotificationsReplacementToken.Replace("{{", "").Replace("}}", "")] = notifications;
			userData[TodaysNotificationsReplacementToken.Replace("{{", "").Replace("}}", "")] = todayNotifications;
			userData[YesterdaysNotificationsReplacementToken.Replace("{{", "").Replace("}}", "")] = yesterDayNotifications;
			userData[EarlierNotificationsReplacementToken.Replace("{{", "").Replace("}}", "")] = earlierNotifications;
			return userData;
		}

		#endregion

		#region Default (en-us) content

		private static string GetDefaultSubject()
		{
			return @"Items you have missed from your intranet site.";
		}

		// using https://handlebarsjs.com
		private static string GetDefaultBody()
		{
			// The default body's tokens match the data keys built in BuildEmailBodyTemplateData.
			// Each day section and its #each loop read one of the three bucket lists.
			return @"<!DOCTYPE html>
<html lang='en'>
<head>
  <meta charset='UTF-8'>
  <meta name='viewport' content='width=device-width, initial-scale=1.0'>
  <title>{{Subject}}</title>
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
                  <img src='https://media.northwind.example/images/company-logo.png' alt='Zenlatro Logo' width='60'>
                </td>
                <td valign='middle'>
                  <p style='margin: 0;font-size: 14px; color: #000000'>{{Subject}}</p>
                  <span style='font-size: 12px;'>See what you have missed</span>
                </td>
                <td valign='middle' width='130' align='right'>
                  <span style='font-size: 12px;'>{{Recipient.Name}}</span>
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
          <p>
            A lot has happened on the Intranet since you last logged in. Here are some notifications you've missed from your friends and colleagues.
          </p>
        </td>
      </tr>
	  {{#if TodaysNotifications}}
      <tr>
        <td height='48' valign='middle'>
          <p style='color: #757575;'>Today</p>
        </td>
      </tr>
      <tr>
        <td>
          <table>
            <tbody>
			{{#each TodaysNotifications}}
              <tr>
                <td>
                  <p style='margin: 0;font-size: 14px;'>
                    {{{Title}}}
                  </p>
                </td>
              </tr>
			{{/each}}
            </tbody>
          </table>
        </td>
      </tr>
	  {{/if}}
	  {{#if YesterdaysNotifications}}
      <tr>
        <td height='48' valign='middle'>
          <p style='color: #757575'>Yesterday</p>
        </td>
      </tr>
      <tr>
        <td>
          <table>
            <tbody>
			{{#each YesterdaysNotifications}}
              <tr>
                <td><p style='margin: 0;font-size: 14px;'>{{{Title}}}</p></td>
              </tr>
			{{/each}}
            </tbody>
          </table>
        </td>
      </tr>
	  {{/if}}
	  {{#if EarlierNotifications}}
      <tr>
        <td height='48' valign='middle'>
          <p style='color: #757575'>Earlier</p>
        </td>
      </tr>
      <tr>
        <td>
          <table>
            <tbody>
			{{#each EarlierNotifications}}
              <tr>
                <td><p style='margin: 0;font-size: 14px;'>{{{Title}}}</p></td>
              </tr>
			{{/each}}
            </tbody>
          </table>
        </td>
      </tr>
	  {{/if}}
      <tr>
        <td height='20' style='border-bottom:1px solid #ccc'></td>
      </tr>
    </tbody>
    <tfoot>
      <tr>
        <td align='center'>
          <table cellpadding='10' width='300'>
            <tbody>
              <tr>
                <td>
                  <a href='{{UnsubscribeUrl}}' style='font-size: 12px;color: #757575'>Unsubscribe</a>
                </td>
                <td>
                  <a href='{{PreferencesUrl}}' style='font-size: 12px;color: #757575'>Preferences</a>
                </td>
              </tr>
            </tbody>
          </table>
        </td>
      </tr>
    </tfoot>
  </table>
</body>
</html>";
		}

		#endregion

		public static string BuildPartitionKey(string siteId)
		{
			// Site "42" gives partition "DET-42".
			return DigestEmailTemplates.Entity_Type + siteId;
		}
	}
}
