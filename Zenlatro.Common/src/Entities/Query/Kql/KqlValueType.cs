/*
 * Serializable value kinds for query values, numbered from zero in declared order.
 */
using System;

namespace Zenlatro.Common.Entities.Query.Kql
{
    [Serializable]
    public enum KqlValueType
    {
        StringLiteral,
        Numeral,
        PrecisionNumeral,
        DateAndTime,
        DateAsInteger,
        Boolean
    }
}
