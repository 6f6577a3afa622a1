using static Zenlatro.Logging.TraceEvents;
using System;

namespace Zenlatro.Interchange.Core.CustomException
{
    /// <summary>
    /// This is the Zenlatro base exception class from which all the other Application specific exceptions inherit from.
    /// </summary>
    [Serializable]
    public class AkBaseException : Exception
    {
        /// <summary>
        /// Stays 0 when a constructor without an event id is used.
        /// </summary>
        private int _eventId;

        /// <summary>
        /// Constructor for Ak BaseException
        /// </summary>
        public AkBaseException(ExceptionEventIds eventId)
        {
            // This overload does not add EventID to Data and does not log, unlike the others.
            this._eventId = (int)eventId;
        }

        /// <summary>
        /// Constructor for Ak BaseException
        /// </summary>
        public AkBaseException(ExceptionEventIds eventId, string message)
            : base(message)
        {
            this._eventId = (int)eventId;
            // Data.Add throws if the key already exists, so EventID is added once per instance.
            Data.Add("EventID", _eventId);
            // Logs at construction time, so an exception that is created but never thrown is still
            // logged.
            Log.Error(message);
        }

        /// <summary>
        ///  Constructor for Ak BaseException
        /// </summary>
        public AkBaseException(ExceptionEventIds eventId, string message, Exception innerException)
            : base(message, innerException)
        {
            this._eventId = (int)eventId;
            Data.Add("EventID", this._eventId);
            Log.Error(message, innerException);
        }

        /// <summary>
        /// Records EventID as 0 and logs nothing.
        /// </summary>
        public AkBaseException()
        {
            this.Data.Add("EventID", this._eventId);
        }

        /// <summary>
        ///  Constructor for Ak BaseException
        /// </summary>
        public AkBaseException(string message)
            : base(message)
        {
            Data.Add("EventID", _eventId);
            Log.Error(message);
        }

        /// <summary>
        /// Constructor for Ak BaseException
        /// </summary>
        public AkBaseException(string message, Exception innerException)
            : base(message, innerException)
        {
            Data.Add("EventID", _eventId);
            Log.Error(message, innerException);
        }


        public int EventId
        {
            get { return _eventId; }
            // Setting this later does not update the EventID value already stored in Data.
            set { _eventId = value; }
        }
    }
}
