/*
 * Query criteria: a list of property filters joined by one conditional operator, plus paging, the
 * fields to return and the sort orders. CriteriaFilter holds one property-operator-value test, and
 * OrderByFilter holds one sort key that round-trips through a "name|ascending" string. Criteria
 * gathers all of these, and AddFilter appends a filter to its list.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Interchange.Core.Enums;
using MappingFieldType = Zenlatro.Common.Enums.MappingFieldType;
using System;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities
{
	//
	//	Entity
	//
    [System.Serializable]
    public class CriteriaFilter
    {
        public CriteriaFilter(
           string propertyName
           , RelationalOperator relationalOpereator
           , object propertyValue
            )
        {
            this.PropertyName = propertyName;
            this.Operator = relationalOpereator;
            this.PropertyValue = propertyValue;
        }

        public String PropertyName { get; set; }
        public RelationalOperator Operator { get; set; }
        public Object PropertyValue { get; set; }
        /// <summary>
        /// The constructor does not set this, so it keeps the enum's default value until assigned.
        /// </summary>
        public MappingFieldType  PropertyType { get; set; }
    }

    [System.Serializable]
    public class OrderByFilter
    {
        public OrderByFilter()
        { 
        }

        /// <summary>
        /// Parses "Title|false" into PropertyName Title and Ascending false. For "Title" or
        /// "Title|xyz", Ascending stays at its default of false, because TryParse assigns b only on
        /// success. A null queryParam throws on Split.
        /// </summary>
        public OrderByFilter(string queryParam)
        {
            // Split the query parameter into property name and ascending value
            var splitValue = queryParam.Split('|');

            // Check we have at least a property name
            if( splitValue.Length > 0 )
            {
                PropertyName = splitValue[0];

                // Check if ascending provided, otherwise skip and use default
                if(splitValue.Length > 1 )
                {
                    bool b;
                    if(bool.TryParse(splitValue[1], out b))
                    {
                        Ascending = b;
                    }
                }
            }
        }

        public OrderByFilter(string propertyName, Boolean ascending)
        {
            this.PropertyName = propertyName;
            this.Ascending = ascending;
        }
        
        /// <summary>
        /// Produces the same "name|bool" shape that the string constructor parses, e.g.
        /// "Title|True". bool.TryParse accepts that casing, so the round trip holds.
        /// </summary>
        public override string ToString()
        {
            return $"{PropertyName}|{Ascending}";
        }

        public String PropertyName { get; set; }
        public Boolean Ascending { get; set; }
    }

    [System.Serializable]
    public sealed class Criteria
    {
        /// <summary>
        /// Every list starts non-null and empty, Paging starts as a fresh instance, and filters are
        /// combined with And unless Condition is changed.
        /// </summary>
        public Criteria()
        {
            Filters = new List<CriteriaFilter>();
            // Default operator
            Condition = ConditionalOperator.And;
            Paging = new Paging();

            ReturnFields = new List<string>();

            OrderBy = new List<OrderByFilter>();
        }

        /// <summary>
        /// If constructing or adding the filter throws, the error is logged and null is returned,
        /// so callers must check the result before using it.
        /// </summary>
        public CriteriaFilter AddFilter(
            string fieldId
            ,RelationalOperator filterOperator
            ,object value
            )
        {
            CriteriaFilter filter = null;

            try
            {
                filter = new CriteriaFilter(fieldId, filterOperator, value);

                Filters.Add(filter);
            }
            catch (Exception ex)
            {
                Logging.TraceEvents.Log.Error("Criteria.AddFilter:", ex);
            }

            return filter;
        }

        public Paging Paging { get; set; }
        public ConditionalOperator Condition { get; set; }
        public List<CriteriaFilter> Filters { get; set; }
        public List<string> ReturnFields { get; set; }
        public List<OrderByFilter> OrderBy { get; set; }

    }
}
