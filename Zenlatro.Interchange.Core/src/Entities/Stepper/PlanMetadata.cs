using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Interchange.Core.Enums.Stepper;
using Newtonsoft.Json;

namespace Zenlatro.Interchange.Core.Entities.Stepper
{
	/// <summary>
	/// Summary of Plan that includes ids and descriptions and doesn't include the steps
	/// </summary>
	public class PlanMetadata : IdName, IValidatable
	{
		private ushort _groupingLevel;
		public PlanType PlanType { get; set; } = PlanType.UnorderedSteps;

		public ushort Version { get; set; } = 1;

		public Dictionary<int, Translation> NameTranslations { get; set; } = new Dictionary<int, Translation>();

		[JsonConstructor]
		public PlanMetadata() { }
		public PlanMetadata(string id, string name) : base(id, name)
		{ }

		/// <summary>
		/// 0 = just tasks, 1 = groups and tasks, 2 = groups, sub groups and tasks
		/// </summary>
		public ushort GroupingLevel
		{
			get => _groupingLevel;
			// Clamps to 0 to 2; a value of 5 is stored as 2.
			set => _groupingLevel = Math.Max(Math.Min((ushort)2, value), (ushort)0);
		}

		public string SiteId { get; set; }
		public PunchClockEntry LastModified { get; set; }
		public bool IsPublished { get; set; }
		public InstanceExpiration InstanceExpiration { get; set; }
		/// <summary>
		/// The aggregate number of instances created, completed, canceled, and open.
		/// </summary>
		public InstanceStatistics InstanceStatistics { get; set; }
		public int DefaultLanguageId { get; set; }
		public ValidationResponse Validate(string prefix)
		{
			var vr = new ValidationResponse();
			vr.CheckRequired(prefix + "Name", Name);

			// Normalizes a zero Version to 1.
			Version = Math.Max((ushort)1, Version);
            if (InstanceExpiration == null)
                InstanceExpiration = new InstanceExpiration();
            if (InstanceStatistics == null)
            {
                InstanceStatistics = new InstanceStatistics();
            }

            if (!vr.IsError() && DefaultLanguageId > 0)
			{
				// Keeps the default-language entry in step with Name so later translations can
				// fall back to it.
				NameTranslations[DefaultLanguageId] = new Translation { Language = new Language { LanguageId = DefaultLanguageId }, Value = Name };
			}

			return vr;
		}

		public void Translate(Language language)
		{
			if (language == null)
				return;
			var langId = language.LanguageId;
			var defaultFallBackId = Translation.FallbackLanguageId(language);
			if (langId > 0 && langId != DefaultLanguageId && !Validator.IsNullOrEmpty(NameTranslations))
			{
				if (NameTranslations.TryGetValue(langId, out Translation t))
				{
					Name = t.Value;
					// Updating DefaultLanguageId means a second call with the same language does
					// nothing.
					DefaultLanguageId = langId;
				}
				else if (defaultFallBackId > 0 && defaultFallBackId != DefaultLanguageId &&
						 NameTranslations.TryGetValue(defaultFallBackId, out Translation fb))
				{
					Name = fb.Value;
					DefaultLanguageId = defaultFallBackId;
				}
			}
		}

		/// <summary>
		/// Copy all fields from newMd but the Id; 'this' instance receives the new metadata values from the 'newMd' instance
		/// </summary>
		/// <param name="newMd"></param>
		/// <exception cref="ApiException"></exception>
		public void Update(PlanMetadata newMd)
		{
			// Optimistic concurrency check; note the Version itself is not changed here.
			if (newMd.Version != Version) // check versions
				throw new ApiException(ValidationResponse.StaleData("Plan", "You have stale data; refresh and try again"));
			Name = newMd.Name;
			NameTranslations = newMd.NameTranslations;
			PlanType = newMd.PlanType;
			InstanceExpiration = newMd.InstanceExpiration;
			GroupingLevel = newMd.GroupingLevel;
			DefaultLanguageId = newMd.DefaultLanguageId;
		}
	}
}
