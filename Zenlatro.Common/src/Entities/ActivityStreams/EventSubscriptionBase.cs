using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Linq;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    /// <summary>
    /// Represents a Event subscription that is part of the Tenant's Event Catalog and can be consumed by machines
    /// </summary>
    public class EventSubscriptionBase : IdName, IValidatable
    {
        private string translatedLabel;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventSubscriptionBase"/> class.
        /// </summary>
        public EventSubscriptionBase()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventSubscriptionBase"/> class.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="name">The name.</param>
        public EventSubscriptionBase(string id, string name)
            : base(id, name)
        {
        }

        /// <summary>
        /// Gets or sets a value indicating whether [required].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [required]; otherwise, <c>false</c>.
        /// </value>
        public bool IsRequired { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [multilingual].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [multilingual]; otherwise, <c>false</c>.
        /// </value>
        public bool IsMultilingual { get; set; }
        
        /// <summary>
        /// Determines if events for the given subscription should be pushed to the user's feed streams only (true) or to data grids (false).
        /// </summary>
        /// <value>
        ///   If true, events pushed for a given subscription will only be sent to the feeds streams of users who subscribe to the given event, and will not be stored in an Event DataGrid.
        /// If false, events pushed for a given subscription will be stored in an EventDataGrid, and also pushed to the user's feeds who subscribe to the given event.
        /// </value>
        /// 
        public bool PushByUser { get; set; }
        
        /// <summary>
        /// Gets or sets the user filter.
        /// </summary>
        /// <value>
        /// The user filter, which dicates which users should have data for this event pushed to their feeds.
        /// </value>
        public UserSubscriptionFilter UserFilter { get; set; }

        /// <summary>
        /// Gets or sets type of the monitored resource.
        /// </summary>
        /// <value>
        /// The type of the monitored resource.
        /// </value>
        public virtual IdName MonitoredResourceType { get; set; }
        
        /// <summary>
        /// Gets or sets the activity type.
        /// </summary>
        /// <value>
        /// The activity type.
        /// </value>
        public virtual string ActivityType { get; set; }

        /// <summary>
        /// Gets or sets the priority.
        /// </summary>
        /// <value>
        /// The priority.
        /// </value>
        public byte Priority { get; set; }

        /// <summary>
        /// Gets the translated label.
        /// </summary>
        /// <value>
        /// The name of the translated.
        /// </value>
        public string TranslatedLabel
        {
            // Reads fall back to Name while no label is set, so the getter returns null only when
            // Name is also null.
            get { return translatedLabel ?? Name; }
            protected set { translatedLabel = value; }
        }

        /// <summary>
        /// Validates the specified event subscription.
        /// <param name="prefix">The prefix. Use this to help identify what caused the failure (ex. &quot;MyObject.EventSubscription&quot; or &quot;EventSubscription[3]&quot;) </param>
        /// </summary>
        public new ValidationResponse Validate(string prefix)
        {
            //NOTE: If any values are null, set defaults
            if (Validator.IsNullOrEmpty(Id, false)) { Id = Guid.NewGuid().ToString(); }

            // Id is filled with a new Guid before the base validation runs, so an empty Id never
            // fails it here.
            var response = base.Validate(prefix);
            // The group and persona checks run only when UserFilter is present and valid; if it
            // fails, the error is already recorded in the response.
            if (response.CheckRequiredAndValid(prefix + nameof(UserFilter), UserFilter))
            {
                // Groups take precedence: when UsesGroups is true the persona rules are never
                // checked, even if UsesPersonas is also true.
                if (UserFilter.UsesGroups)
                {
                    // Exactly one group is accepted; zero or two or more both add the same error,
                    // and First is reached only after the count check passes.
                    var hasOnlyOneGroup = response.CheckIsTrue(UserFilter.Groups.Count == 1, prefix + nameof(UserFilter), "only 1 group can be provided");
                    if (hasOnlyOneGroup)
                    {
                        var group = UserFilter.Groups.First();
                        response.CheckRequiredAndValid(prefix + "UserFilter.Group", group);
                    }
                }
                else if (UserFilter.UsesPersonas)
                {
                    // Same rule for personas: the count must be exactly one before the single
                    // persona is validated.
                    var hasOnlyOnePersona = response.CheckIsTrue(UserFilter.Personas.Count == 1, prefix + "UserFilter", "only 1 persona can be provided");
                    if (hasOnlyOnePersona)
                    {
                        var persona = UserFilter.Personas.First();
                        response.CheckRequiredAndValid(prefix + "UserFilter.Persona", persona);
                    }
                }
            }

            // TranslatedLabel already falls back to Name, so this stores Name into the field,
            // after which the label no longer follows later changes to Name.
            if (Validator.IsNullOrEmpty(TranslatedLabel, false)) { TranslatedLabel = Name; }

            return response;
        }

        /// <summary>
        /// Copies the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns></returns>
        public static EventSubscriptionBase Copy(EventSubscriptionBase source)
        {
            // A null source gives a null copy instead of an exception.
            if (source == null) { return null; }

            // UserFilter and MonitoredResourceType are assigned by reference, so the copy and the
            // source share those objects.
            var result = new EventSubscriptionBase(source.Id, source.Name)
            {
                IsMultilingual = source.IsMultilingual,
                IsRequired = source.IsRequired,
                UserFilter = source.UserFilter,
                Priority = source.Priority,
                MonitoredResourceType = source.MonitoredResourceType,
                ActivityType = source.ActivityType,
                TranslatedLabel = source.TranslatedLabel ?? source.Name, // default to English string value
                PushByUser = source.PushByUser
            };

            return result;
        }

        /// <summary>
        /// Copies the <see cref="EventSubscriptionBase"/> from the given <see cref="EventSubscription"/>
        /// </summary>
        public static EventSubscriptionBase Copy(EventSubscription source, string languageId = "")
        {
            if (source == null) return null;

            var result = new EventSubscriptionBase(source.Id, source.Name)
            {
                IsMultilingual = source.IsMultilingual,
                IsRequired = source.IsRequired,
                UserFilter = source.UserFilter,
                Priority = source.Priority,
                MonitoredResourceType = source.MonitoredResource.ResourceType,
                ActivityType = source.ActivityType,
                TranslatedLabel = source.TranslatedLabel ?? source.Name, // default to English string value
                PushByUser = source.PushByUser
                
            };

            // With no language id, the copy keeps the source's label, or Name when the source has
            // none.
            if (!Validator.IsNullOrEmpty(languageId, false))
            {
                try
                {
                    // A missing, non-numeric or out-of-range language id makes int.Parse throw;
                    // the exception is swallowed so the label set above stays in place. 1033 is
                    // passed as the fallback language and Name as the final default text.
                    result.TranslatedLabel = source.Labels.GetTranslatedText(int.Parse(languageId), Constants.EnUS, source.Name);
                }
                catch (Exception)
                {
                }
            }
            return result;
        }
    }
}
