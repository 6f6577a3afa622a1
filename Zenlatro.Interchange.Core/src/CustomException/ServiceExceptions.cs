/*
 * Exception types that each pass a fixed event id from ExceptionEventIds, plus their message and
 * sometimes an inner exception, to the AkBaseException constructor, so a handler can tell the
 * failures apart by id as well as by type. The one exception is the access-denied type at the end,
 * which derives from UnauthorizedAccessException instead and carries no event id.
 */
using System;

namespace Zenlatro.Interchange.Core.CustomException
{
    // The service exceptions, each carrying its id from ExceptionEventIds.

    [Serializable]
    public class SharePointException : AkBaseException
    {
        /// <summary>
        /// Every SharePoint failure shares the SharePointGeneral id; the message is the only thing
        /// that tells them apart.
        /// </summary>
        public SharePointException(string message) : base(ExceptionEventIds.SharePointGeneral, message) { }
        public SharePointException(string message, Exception innerException) : base(ExceptionEventIds.SharePointGeneral, message, innerException) { }
    }

    [Serializable]
    public class DssException : AkBaseException
    {
        public DssException(string message) : base(ExceptionEventIds.DssGeneral, message) { }
        public DssException(string message, Exception innerException) : base(ExceptionEventIds.DssGeneral, message, innerException) { }
    }

    [Serializable]
    public class InvalidConfiguration : AkBaseException
    {
        public InvalidConfiguration(string message) : base(ExceptionEventIds.DssInvalidConfiguration, message) { }
    }

    [Serializable]
    public class AlreadyExistsException : AkBaseException
    {
        public AlreadyExistsException(string message) : base(ExceptionEventIds.AlreadyExistsException, message) { }
    }

    [Serializable]
    public class PreReqException : AkBaseException
    {
        /// <summary>
        /// Only the form with an inner exception exists, so each prerequisite error must wrap the
        /// exception that caused it.
        /// </summary>
        public PreReqException(string message, Exception innerException) : base(ExceptionEventIds.PreRequisiteError, message, innerException) { }
    }

    [Serializable]
    public class InvalidInput : AkBaseException
    {
        public InvalidInput(string message) : base(ExceptionEventIds.InvalidInput, message) { }
    }

    [Serializable]
    public class AuthorFileExists : AkBaseException
    {
        public AuthorFileExists(string message) : base(ExceptionEventIds.AuthorFileExists, message) { }
    }

    [Serializable]
    public class AuthorFileIsCheckedOut : AkBaseException
    {
        public AuthorFileIsCheckedOut(string message) : base(ExceptionEventIds.AuthorFileIsCheckedOut, message) { }
    }

    [Serializable]
    public class AuthorFileTypeBlocked : AkBaseException
    {
        /// <summary>
        /// The id is referenced by the spelling ExceptionEventIds declares, AuthurFileTypeBlocked.
        /// </summary>
        public AuthorFileTypeBlocked(string message) : base(ExceptionEventIds.AuthurFileTypeBlocked, message) { }
    }

    /// <summary>
    /// Thrown when every result of a query was filtered out by the user's permissions (a 403).
    /// </summary>
    [Serializable]
    public class ZenlatroAccessDeniedException : UnauthorizedAccessException
    {
        /// <summary>
        /// Because this derives from UnauthorizedAccessException, a catch for that type or for
        /// Exception also catches it, and it carries no event id.
        /// </summary>
        public ZenlatroAccessDeniedException(string message) : base(message) { }

        /// <summary>
        /// Fixed text that callers can pass as the message when they have no more specific one.
        /// </summary>
        public static string GetDefaultAccessDeniedMessage()
        {
            return "Access denied. You do not have permission to perform this action or access this resource.";
        }
    }
}
