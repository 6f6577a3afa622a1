namespace Zenlatro.Logging
{
    /// <summary>
    /// This is what clients use in order to log events
    /// </summary>
	public class TraceEvents
    {

        /// <summary>
        /// For generic event logging, levels:
        /// Trace - intended for development-time use only
        /// Info - passive statements about normal app functioning
        /// Warn - positive statements about unusual state, but app can continue processing
        /// Error - positive statements about error that cannot be recovered from
        /// Fatal - catastrophic events that need immediate intervention
        /// </summary>
        public static readonly ILogger Log;

        /// <summary>
        /// Static constructor -- this ends up being instatiated upon first use of TraceEvents
        /// </summary>
        static TraceEvents()
        {
            // Configures the global Serilog logger once for each AppDomain, on the first use of
            // TraceEvents.
            Log = TraceListener.EnableEventListener();
        }

    }
}
