/*
 * Pairs an HTTP status code with its reason text and keeps shared instances for the codes the
 * validation code uses. Severity is judged by the code alone: 400 and above is an error, and
 * equality and hashing also look only at the code. FromHttpStatusCode maps a number back to a
 * shared instance, or builds a new one named after the HttpStatusCode member.
 */
using System;
using System.Net;

namespace Zenlatro.Common.Entities.Rest
{
    /// <summary>
    /// Outcome of an action: an HTTP status code and its text.
    /// </summary>
    [Serializable]
    public class ValidationStatus
    {
        public static readonly ValidationStatus Ok = new ValidationStatus(200, "OK");
        public static readonly ValidationStatus Created = new ValidationStatus(201, "Created");
        public static readonly ValidationStatus Accepted = new ValidationStatus(202, "Accepted");
        public static readonly ValidationStatus Warning = new ValidationStatus(299, "Warning");
        public static readonly ValidationStatus UserError = new ValidationStatus(400, "Bad Request");
        public static readonly ValidationStatus Unauthorized = new ValidationStatus(401, "Unauthorized");
        public static readonly ValidationStatus NotFound = new ValidationStatus(404, "Not Found");
        public static readonly ValidationStatus InvalidState = new ValidationStatus(409, "Conflict");
        public static readonly ValidationStatus StaleData = new ValidationStatus(412, "Precondition Failed");
        public static readonly ValidationStatus SystemError = new ValidationStatus(500, "Internal Server Error");
        public static readonly ValidationStatus ProxyError = new ValidationStatus(502, "Bad Gateway");

        /// <summary>
        /// Must stay below the fields it lists, because static fields initialize in text order;
        /// placed above them, the array would hold nulls.
        /// </summary>
        private static readonly ValidationStatus[] Known = { Ok, Created, Accepted, Warning, UserError, Unauthorized, NotFound, InvalidState, StaleData, SystemError, ProxyError };

        public ValidationStatus() : this(200, "OK") { }

        /// <summary>
        /// Newtonsoft.Json builds instances through this constructor, matching the JSON's code and
        /// status to its parameter names.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public ValidationStatus(ushort code, string status)
        {
            Code = code;
            Status = status;
        }

        public ushort Code { get; set; }

        public string Status { get; set; }

        /// <summary>
        /// Warning 299 is not an error.
        /// </summary>
        public bool IsError => Code >= 400;

        public HttpStatusCode ToHttpStatusCode() => (HttpStatusCode)Code;

        public static ValidationStatus FromHttpStatusCode(ushort code)
        {
            foreach (var s in Known)
            {
                if (s.Code == code) return s;
            }
            // An unlisted code gets the enum member's name, e.g. 403 gives "Forbidden"; a code
            // with no member gets its digits as text.
            return new ValidationStatus(code, ((HttpStatusCode)code).ToString());
        }

        /// <summary>
        /// The text is ignored, so a deserialized new ValidationStatus(400, "x") equals UserError.
        /// </summary>
        public override bool Equals(object obj) => obj is ValidationStatus s && s.Code == Code;

        public override int GetHashCode() => Code;

        public override string ToString() => Code + " " + Status;
    }
}
