using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Notifications
{
	public class NotificationTitleTemplates : IValidatable
	{
		public NotificationTitleTemplates()
		{
		}

		public NotificationTitleTemplates(NotificationType type)
		{
			// A null type is stored under the Unknown label, and the template lines below
			// read from the Unknown type as well.
			type = type ?? NotificationType.Unknown;
			Type = type.Label;
			TypeTranslations = new TextTranslations();
			SingularTemplates = new TextTranslations();
			SingularTemplates.AddTranslation(new MultilingualText() { LanguageId = Constants.EnUS, Text = type.DefaultSingularTemplate });
			PluralTemplates = new TextTranslations();
			PluralTemplates.AddTranslation(new MultilingualText() { LanguageId = Constants.EnUS, Text = type.DefaultPluralTemplate });
		}

		public NotificationTitleTemplates(NotificationType type, List<int> langIds)
		{
			type = type ?? NotificationType.Unknown;
			Type = type.Label;
			// The lower-cased label is the starting text of each type name in every language.
			TypeTranslations = TextTranslations.BuildTranslations(Type.ToLower(), langIds);
			SingularTemplates = TextTranslations.BuildTranslations(type.DefaultSingularTemplate, langIds);
			PluralTemplates = TextTranslations.BuildTranslations(type.DefaultPluralTemplate, langIds);
		}

		public string Type { get; set; }

		public TextTranslations TypeTranslations { get; set; }

		// when {{Type}} is in the template it is replaced during runtime use
		public TextTranslations SingularTemplates { get; set; }   // e.g. TypeTranslations='Event' SingularTemplates='{{Type}} created.'

		public TextTranslations PluralTemplates { get; set; }  // e.g. TypeTranslations='Event' PluralTemplates='{{Type}}s updated.'


		/// <summary>
		/// Validate the required properties and default the optional ones
		/// </summary>
		public ValidationResponse Validate(string prefix)
		{
			ValidationResponse res = new ValidationResponse();

			res.CheckRequired(prefix + "Type", Type);
			res.CheckRequiredAndValid(prefix + "SingularTemplates", SingularTemplates);
			res.CheckRequiredAndValid(prefix + "PluralTemplates", PluralTemplates);

			// these are optional ones
			if (TypeTranslations == null)
			{
				TypeTranslations = new TextTranslations();
			}

			return res;
		}


		public string GetSingularTemplate(int languageId, int fallbackLanguageId)
		{
			// When neither language has a template, the default is read from the type found by its
			// stored label.
			string template = SingularTemplates.GetTranslatedText(languageId, fallbackLanguageId, NotificationType.ValueOf(Type).DefaultSingularTemplate);
			// {{Type}} is filled with the translated type name, or with the raw label if no
			// translation exists, e.g. '{{Type}} created.' becomes 'event created.' for a 1033
			// entry of 'event'.
			return template.Replace("{{Type}}", TypeTranslations.GetTranslatedText(languageId, fallbackLanguageId, Type));
		}

		public string GetPluralTemplate(int languageId, int fallbackLanguageId)
		{
			string template = PluralTemplates.GetTranslatedText(languageId, fallbackLanguageId, NotificationType.ValueOf(Type).DefaultPluralTemplate);
			return template.Replace("{{Type}}", TypeTranslations.GetTranslatedText(languageId, fallbackLanguageId, Type));
		}


		/// <summary>
		/// Ensure there is an entry for all supported languages, using en-US as the fallback.
		/// </summary>
		public bool Level(List<int> langIds)
		{
			// Looks up the type by its label so missing entries can be seeded from that type's
			// default templates.
			NotificationType type = NotificationType.ValueOf(Type);
			bool altered = false;

			// TypeTranslations
			if (TypeTranslations == null)
			{
				TypeTranslations = TextTranslations.BuildTranslations(Type.ToLower(), langIds);
				altered = true;
			}
			else
			{
				// The first check assigns the flag directly; the later checks OR into it, so a
				// change found in any part is kept.
				altered = TypeTranslations.Level(Type.ToLower(), langIds);
			}

			// SingularTemplates
			if (SingularTemplates == null)
			{
				SingularTemplates = TextTranslations.BuildTranslations(type.DefaultSingularTemplate, langIds);
				altered = true;
			}
			else
			{
				// The Level call stays on the left of || so it always runs and is never skipped by
				// a true flag.
				altered = SingularTemplates.Level(type.DefaultSingularTemplate, langIds) || altered;
			}


			// PluralTemplates
			if (PluralTemplates == null)
			{
				PluralTemplates = TextTranslations.BuildTranslations(type.DefaultPluralTemplate, langIds);
				altered = true;
			}
			else
			{
				altered = PluralTemplates.Level(type.DefaultPluralTemplate, langIds) || altered;
			}


			return altered;
		}
	}
}
