/*
 * Holds the input for creating a site alert: a required name and an optional id of an alert to
 * copy. It turns the name into per-language title translations and supplies a fixed default
 * message text in the same languages.
 */
using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.SiteAlert
{
	public class NewSiteAlert : IValidatable
	{
		public String Name { get; set; }
		public string CopyAlertId { get; set; }

		public ValidationResponse Validate(String prefix = "")
		{
			var r = new ValidationResponse();
			r.CheckRequired(prefix + "Name", Name);
			return r;
		}

		public override string ToString()
		{
			return "Name: " + Name;
		}

		public TextTranslations BuildTitle(List<int> langIds)
		{
			// An empty or null language list falls back to English (US) alone, so translations are
			// still requested for one language.
			if (Validator.IsNullOrEmpty(langIds)) {
				langIds = new List<int> { Constants.EnUS };
			}
			return TextTranslations.BuildTranslations(Name, langIds);
		}

		public TextTranslations BuildText(List<int> langIds)
		{
			if (Validator.IsNullOrEmpty(langIds)) {
				langIds = new List<int> { Constants.EnUS };
			}
			return TextTranslations.BuildTranslations("Enter alert message", langIds);
		}
	}
}
