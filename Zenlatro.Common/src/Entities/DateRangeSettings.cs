/*
 * Flags for date range options; Inclusive is zero, the others are 2, 4 and 8.
 */
using System;

namespace Zenlatro.Common.Entities
{
	[Flags]
    public enum DateRangeSettings
    {
        Inclusive = 0,
        NullableStart = 1 << 1,
        NullableEnd = 1 << 2,
        Exclusive = 1 << 3
    }

}
