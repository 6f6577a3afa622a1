using System.Collections.Generic;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Kql
{
    /// <summary>
    /// Turns a refinement specification into the refiners sent with a query request.
    /// </summary>
    public static class RefinementQueryHelper
    {
        /// <summary>
        /// A date specification gives one range refiner per threshold; every chosen refiner value
        /// gives one refiner on the property.
        /// </summary>
        public static IEnumerable<KqlQueryRefinement> MapRefinementInfoToKqlQueryRefinement(RefinementSpecification<PropertyExpression> refinementInfo)
        {
            var name = refinementInfo.Property.Name;

            if (refinementInfo is DateRefinementSpecification dateInfo)
            {
                foreach (var threshold in dateInfo.Thresholds)
                {
                    yield return new KqlQueryRefinement
                    {
                        FacetName = name,
                        IsRange = true,
                        ValType = KqlValueType.DateAndTime,
                        LowerInterval = string.Format("{0:yyyy-MM-dd}T00:00:00Z", threshold.LowerBound),
                        UpperInterval = string.Format("{0:yyyy-MM-dd}T00:00:00Z", threshold.UpperBound)
                    };
                }
            }

            foreach (var refinement in refinementInfo.Refinements)
            {
                yield return new KqlQueryRefinement
                {
                    RefinementId = refinement.Data,
                    FacetName = name
                };
            }
        }
    }
}
