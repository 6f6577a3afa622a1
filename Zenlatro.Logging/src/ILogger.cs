using System;

namespace Zenlatro.Logging
{
    /// <summary>
    /// This is an event listener, which gets messages and shunts them off to serilog (log listener)
    /// </summary>
        public interface ILogger
    {
        /// <summary>
        /// For generic event logging, levels:
        /// Trace - intended for development-time use only
        /// Info - passive statements about normal app functioning
        /// Warn - positive statements about unusual state, but app can continue processing
        /// Error - positive statements about error that cannot be recovered from
        /// Fatal - catastrophic events that need immediate intervention
        /// (confusingly, EventLevel.Verbose is automatically set by MS as higher (more finite)
        /// than EventLevel.Debug.
        /// </summary>
        void Verbose(string message);
        /// <summary>
        /// Debug, Warning, Info and Verbose add no stack trace; only Error and Critical do.
        /// </summary>
        void Debug(string message);

        void Info(string message);
        void Info(string messageTemplate, params object[] propertyValues);

        void Warning(string message);
        void Warning(string messageTemplate, params object[] propertyValues);


        void Error(string message);

        /// <summary>
        /// The message logged is just the current stack trace, with the exception attached.
        /// </summary>
        void Error(Exception ex);

        void Error(string message, Exception ex);

        void Critical(string message);
    }
}
