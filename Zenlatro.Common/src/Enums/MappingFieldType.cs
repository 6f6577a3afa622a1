/*
 * Field kinds numbered from zero in declared order, with the sentinel MaxItems closing the list.
 */
namespace Zenlatro.Common.Enums
{
    public enum MappingFieldType
    {
        /// <summary>
        /// Invalid takes zero, so an unset value reads as Invalid.
        /// </summary>
        Invalid,
        Integer,
        Text,
        Note,
        DateTime,
        Counter,
        Choice,
        Lookup,
        Boolean,
        Number,
        Currency,
        URL,
        Computed,
        Threading,
        Guid,
        MultiChoice,
        GridChoice,
        Calculated,
        File,
        Attachments,
        User,
        Recurrence,
        CrossProjectLink,
        ModStat,
        Error,
        ContentTypeId,
        PageSeparator,
        ThreadIndex,
        WorkflowStatus,
        AllDayEvent,
        WorkflowEventType,
        Geolocation,
        OutcomeChoice,
        TaxonomyFieldType,
        TaxonomyFieldTypeMulti,
        /// <summary>
        /// Sitting last, MaxItems equals 35, the count of members before it.
        /// </summary>
        MaxItems
    }
}
