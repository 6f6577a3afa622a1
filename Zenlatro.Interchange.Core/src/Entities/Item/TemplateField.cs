/*
 * Describes a field of a template item: its id, name, .NET type, validation, schema XML, limits
 * and display settings. GetDefaultValue turns the stored DefaultValue into the starting value for
 * a new item, choosing a branch by field type. Date defaults become text in the current user's
 * time zone, lookups and taxonomy terms become JSON, numbers are read from the schema, and any
 * other type is returned as stored.
 */
namespace Zenlatro.Interchange.Core.Entities.Item
{
    using Zenlatro.Interchange.Core.Entities.Types;
    using DateTime = System.DateTime;
    using Zenlatro.Interchange.Core.Factory;
    using Zenlatro.Interchange.Core.Interfaces;
    using Zenlatro.Interchange.Core.Utilities;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class TemplateField:Entity<TemplateField>
    {
        public TemplateField()
        {
        }

        public TemplateField(bool defaults):base(defaults)
        {
        }

        /// <summary>
        /// Builds a field without validation that is not required.
        /// </summary>
        public TemplateField(string id, string name, Type type)
            : this(id, name, type, null)
        { }

        public TemplateField(string id, string name, Type type, string validation)
            : this(id, name, type, validation, false)
        { }

        /// <summary>
        /// Fields built through this chain of constructors start visible.
        /// </summary>
        public TemplateField(string id, string name, Type type, string validation, bool isRequired)
        {
            Id = id;
            Name = name;
            Type = type;
            Validation = validation;
            IsRequired = isRequired;
            IsHidden = false;
        }

        public string RichTextMode { get; set; }
        public string MaxLength { get; set; }
        public string Minimum { get; set; }
        public string Maximum { get; set; }
        public string Percentage { get; set; }
        public string Decimals { get; set; }
        public string LCID { get; set; }

        public string Id { get; set; }
        public string Name { get; set; }
        public Type Type { get; set; }
        public string Validation { get; set; }
        public LookupValue Choices { get; set; }
        public bool IsRequired { get; set; }
        public string SchemaXml { get; set; }
        public string DefaultValue { get; set; }
        public bool AllowMulti { get; set; }
        public bool AllowFillIn { get; set; }
        public string Description { get; set; }
        public string Hint { get; set; }
        public bool IsMetaDataField { get; set; }
        public bool IsHidden { get; set; }
        public bool IsAutoTranslate { get; set; }
        public bool CanAutoTranslate { get; set; }
        public int DisplayOrder { get; set; }
        public List<string> CalculatedFormula { get; set; }

        public object GetDefaultValue()
        {
            // The checks run in the order date, lookup, taxonomy, number, so a type that passes an
            // earlier test never reaches a later one.
            if (CoreUtility.IsDateField(Type))
            {
                // The user service is resolved through ObjectFactory on every call for a date
                // field.
                var userService = ObjectFactory.Resolve<IUserService>();
                var userTimeZone = userService.GetCurrentUserTimeZone();

                // Falls back to the server's local time zone when the user has none.
                var currentTimeZone = (userTimeZone != null) ? userTimeZone : TimeZoneInfo.Local;

                DateTime currentDateTime, todayDateEnd;
                // Both variables start at the current time in that zone, and each branch below
                // then replaces todayDateEnd.
                currentDateTime = todayDateEnd = TimeZoneInfo.ConvertTime(DateTime.Now, currentTimeZone); //current time
                // Matched without regard to case, "[today]" means midnight at the start of the
                // current day in the user's zone; a current time of 15:40 becomes 00:00.
                if (DefaultValue != null && DefaultValue.Equals("[today]", StringComparison.InvariantCultureIgnoreCase))
                {
                    todayDateEnd = currentDateTime;
                    todayDateEnd = new DateTime(todayDateEnd.Year, todayDateEnd.Month, todayDateEnd.Day, 0, 0, 0);
                }
                else if (DefaultValue != null && DefaultValue.Equals("=NOW()", StringComparison.InvariantCultureIgnoreCase))
                {
                    // "=NOW()" keeps the current time; seconds are dropped further down.
                    todayDateEnd = currentDateTime;
                }
                else if (!DateTime.TryParse(DefaultValue,
                            out todayDateEnd)) // get the date value from the source if it can't then return null
                {
                    // Any other text that DateTime.TryParse cannot read, a null DefaultValue
                    // included, yields null.
                    return null;
                }
                else // convert the value to the current user's time zone
                {
                    // Unless the text carries an offset, the parsed value has Unspecified kind,
                    // which ConvertTimeToUtc treats as server local time before the value is moved
                    // into the user's zone.
                    var utcDateTime = TimeZoneInfo.ConvertTimeToUtc(Convert.ToDateTime(todayDateEnd));
                    DateTimeOffset serverTime = TimeZoneInfo.ConvertTime(utcDateTime, currentTimeZone); // destination timezone (current user's timezone)
                    todayDateEnd = serverTime.DateTime;
                    if (currentTimeZone.IsDaylightSavingTime(serverTime))
                    {
                        todayDateEnd.AddHours(1);
                    }
                }
                // A Format="DateOnly attribute in the schema XML marks a date-only field. The
                // value is cut to midnight and the zone's UTC offset for that day is subtracted.
                // With an offset of +02:00, midnight becomes 22:00 of the day before; with -05:00,
                // it becomes 05:00 of the same day.
                if (SchemaXml.Contains("Format=\"DateOnly")) //to handle create the time 
                {
                    todayDateEnd = new DateTime(todayDateEnd.Year, todayDateEnd.Month, todayDateEnd.Day, 0, 0, 0); //defaults to midnight
                    todayDateEnd = todayDateEnd.Subtract(currentTimeZone.GetUtcOffset(todayDateEnd));// set back to utc
                }
                else
                {
                    // Other date fields keep the wall-clock hour and minute and drop the seconds.
                    // The value is only labelled Utc; the time is not shifted.
                    todayDateEnd = new DateTime(todayDateEnd.Year, todayDateEnd.Month, todayDateEnd.Day,
                        todayDateEnd.Hour, todayDateEnd.Minute, 0, DateTimeKind.Utc);
                }

                // DateTime.MinValue counts as no default.
                if(todayDateEnd.Equals(DateTime.MinValue)) return null;

                // Gives 12-hour text with AM/PM, so 14:05 appears as 02:05 PM after the date. The
                // "/" separators and the AM/PM designator come from the current culture.
                return todayDateEnd.ToString("MM/dd/yyyy hh:mm tt");
            }
            if (CoreUtility.IsLookup(Type))
            {
                // The placeholder is filled with Replace rather than string.Format, because Format
                // would treat the JSON braces as format items and throw.
                const string defaultLookupStringJson = "{\"AllowMultipleValues\":{0}, \"LookupValues\":[]}";
                string value = "false";
                // Checks the schema for Mult="TRUE" without regard to case, giving
                // {"AllowMultipleValues":true, "LookupValues":[]} or the same text with false.
                if (SchemaXml.ToUpper().Contains("MULT=\"TRUE\""))
                    value = "true";
                return defaultLookupStringJson.Replace("{0}", value);
            }
            if (CoreUtility.IsTaxonomyType(Type))
            {
                if (DefaultValue != null && DefaultValue.Trim().Length > 0)
                {
                    var selectedNodes = new SelectedTaxonomyNodes();
                    // Splits on ';', '#' and '|', dropping empty pieces, then reads the pieces in
                    // triples of WSS id, label and term GUID. For "1;#Sales|g1;#2;#Ops|g2" the
                    // pieces are 1, Sales, g1, 2, Ops, g2, which give the nodes (1, Sales, g1) and
                    // (2, Ops, g2).
                    string[] dtChoices = DefaultValue.Split(new[] {';', '#', '|'}, StringSplitOptions.RemoveEmptyEntries);
                    int wssId= 0;
                    var label = "";
                    var termGuid = "";

                    for (var i = 0; i < dtChoices.Length; i++)
                    {
                        // Reaching the start of a new triple stores the triple just completed. The
                        // loop itself never stores the last one.
                        if (i > 0 && i % 3 == 0)
                        {
                           var tempNode = new SelectedTaxonomyNode()
                            {
                                Label = label,
                                TermGuid = termGuid,
                                WssId = wssId
                            };
                            selectedNodes.SelectedNodes.Add(tempNode); 
                        }
                        switch (i % 3)
                        {
                            case 0:
                                // Convert.ToInt32 throws FormatException when the first piece of a
                                // triple is not a whole number.
                                wssId = Convert.ToInt32(dtChoices[i]);
                                break;
                            case 1:
                                label = dtChoices[i];
                                break;
                            case 2:
                                termGuid = dtChoices[i];
                                break;
                            default:
                                break;

                        }
                        
                    }

                    var node = new SelectedTaxonomyNode()
                    {
                        Label = label,
                        TermGuid = termGuid,
                        WssId = wssId
                    };

                    // Adds the final triple, which the loop leaves pending.
                    selectedNodes.SelectedNodes.Add(node);
                    return JsonConvert.SerializeObject(selectedNodes);
                }
                else
                {
                    // A null or blank default serializes to {"SelectedNodes":[]}, since the
                    // constructor starts the list empty.
                    var selectedNodes = new SelectedTaxonomyNodes();
                    return JsonConvert.SerializeObject(selectedNodes);
                }
            }

            if (Type == typeof(Number))
            {
                // Number defaults come from the schema XML through CoreUtility, not from
                // DefaultValue.
                return CoreUtility.GetDefaultSchemaValue(SchemaXml);
            }
            
            // Any other type returns the stored text unchanged, which may be null.
            return DefaultValue;
        }
    }
}
