/*
 * Exception for a throttled request, always carrying a fixed wait-and-retry message and optionally
 * wrapping the original error.
 */
using System;

namespace Zenlatro.Common.Exceptions
{
    public class ThrottleException : Exception
    {
        /// <summary>
        /// Test429 is one process-wide static switch; the static constructor sets it to false
        /// before the type is first used.
        /// </summary>
        static ThrottleException()
        {
            Test429 = false;
        }

        public static bool Test429
        {
            get;
            set;
        }

        public ThrottleException() : base("The service has throttled the request; wait a few minutes and try again") { }

        public ThrottleException(Exception innerException) : base("The service has throttled the request; wait a few minutes and try again", innerException) { }
    }
}
