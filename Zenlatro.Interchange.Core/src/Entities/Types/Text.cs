/*
 * Empty serializable classes, one for each field kind, ranging from Text and Number to Recurrence
 * and TimeZoneInformation; none of them has members. Inside this namespace, Date, DateTime and
 * Boolean are resolved to these classes rather than to the System types brought in by the using
 * directive. Code here must therefore write System.DateTime or System.Boolean to reach the
 * framework types.
 */
using System;
using System.Linq;

namespace Zenlatro.Interchange.Core.Entities.Types
{
   [Serializable]
   public class Text
    {

    }

    [Serializable]
    public class Calculated
    {

    }

    [Serializable]
    public class MultiLine
    {

    }

    [Serializable]
    public class RichText
    {

    }

    [Serializable]
    public class Date
    {

    }

    /// <summary>
    /// Types declared in this namespace take precedence over imported ones, so an unqualified
    /// "DateTime" here means this empty class and not System.DateTime.
    /// </summary>
    [Serializable]
    public class DateTime
    {

    }

    /// <summary>
    /// Likewise hides System.Boolean for unqualified use inside this namespace. The bool keyword
    /// still means System.Boolean.
    /// </summary>
    [Serializable]
    public class Boolean
    {

    }

    [Serializable]
    public class Lookup
    {

    }

    [Serializable]
    public class Choice
    {
    }

    [Serializable]
    public class Radio
    {

    }


    [Serializable]
    public class MultiChoice
    {

    }


    [Serializable]
    public class File
    {

    }

    [Serializable]
    public class Image
    {

    }

    [Serializable]
   
    public class Number
    {

    }

    [Serializable]
    public class Currency
    {

    }

    [Serializable]
    public class PublishingImage
    {

    }

    [Serializable]
    public class TaskOutcome
    {

    }

    [Serializable]
    public class UrlSelector
    {

    }

    [Serializable]
    public class TaxonomyFieldType
    {

    }

    [Serializable]
    public class TaxonomyFieldTypeMulti
    {

    }

    [Serializable]
    public class PublishingUrlSelector
    {

    }

    [Serializable]
    public class UserSelector
    {

    }

    [Serializable]
    public class Richmedia
    {

    }

    [Serializable]
    public class SummaryLinks
    {

    }

    [Serializable]
    public class ExternalContent
    {
    }

    [Serializable]
    public class AllDayEvent
    {
    }

    [Serializable]
    public class Recurrence
    {
    }

    [Serializable]
    public class Resources
    {
    }

    [Serializable]
    public class FreeBusy
    {
    }

    [Serializable]
    public class CheckDoubleBooking
    {
    }

    [Serializable]
    public class TimeZoneInformation
    {
    }
}
