/*
 * Collects the outcome of a validation as a list of named messages plus one status that only moves
 * toward the most severe error met. The Check methods add a user-error message when a condition
 * fails and return whether it passed, so callers can chain them with && and stop at the first
 * failure. CheckValid runs a child's Validate with a dotted name prefix and folds the child's
 * messages and status back in through AddValidationResult and AddMessage, which holds the status
 * rule. The static factories build a response with a single message and a given status.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Rest
{
    /// <summary>
    /// Result of validating an entity or of an action: the worst status met and the messages.
    /// </summary>
    [Serializable]
    public class ValidationResponse
    {
        [Serializable]
        public class ValidationMessage
        {
            public ValidationMessage() { }

            public ValidationMessage(string name, string message)
            {
                Name = name;
                Message = message;
            }

            public string Name { get; set; }

            public string Message { get; set; }

            /// <summary>
            /// Renders as "Person: is required", or as the message alone when the name is null or
            /// empty.
            /// </summary>
            public override string ToString() => string.IsNullOrEmpty(Name) ? Message : Name + ": " + Message;
        }

        /// <summary>
        /// Compiled once and shared by every instance; in .NET, \w also matches Unicode letters and
        /// digits, not only ASCII ones.
        /// </summary>
        private static readonly Regex WordRegex = new Regex(@"^\w+$");
        /// <summary>
        /// Letters, digits and _ - . ~ are the characters URIs leave unreserved, so such a segment
        /// needs no percent-encoding.
        /// </summary>
        private static readonly Regex UrlSegmentRegex = new Regex(@"^[A-Za-z0-9_\-\.~]+$");

        public ValidationStatus Status { get; set; } = ValidationStatus.Ok;

        public List<ValidationMessage> Messages { get; set; } = new List<ValidationMessage>();

        /// <summary>
        /// A null Status counts as no error.
        /// </summary>
        public bool IsError() => Status != null && Status.IsError;

        /// <summary>
        /// Adds a message; the status becomes the given one unless the current one is already an
        /// error of equal or higher code.
        /// </summary>
        public ValidationResponse AddMessage(ValidationMessage message, ValidationStatus status)
        {
            if (message != null) Messages.Add(message);
            // An error status only gives way to a higher error code, while a non-error status is
            // replaced by whatever comes. E.g. Ok followed by UserError gives 400, then NotFound
            // gives 404, and a later UserError leaves it at 404. Ok after any error leaves the
            // error, and Warning 299 followed by Created becomes 201.
            if (status != null && (Status == null || !Status.IsError || (status.IsError && status.Code > Status.Code)))
            {
                Status = status;
            }
            return this;
        }

        /// <summary>
        /// With no status given, the message counts as a user error.
        /// </summary>
        public ValidationResponse AddMessage(string name, string message, ValidationStatus status = null) => AddMessage(new ValidationMessage(name, message), status ?? ValidationStatus.UserError);

        /// <summary>
        /// Adds each string under the same title and leaves Status as it is.
        /// </summary>
        public void AddMessages(string title, List<string> msgs)
        {
            if (msgs == null) return;
            foreach (var m in msgs) Messages.Add(new ValidationMessage(title, m));
        }

        public ValidationResponse AddValidationResult(ValidationResponse other)
        {
            if (other == null) return this;
            // A child with no messages still passes on its status, for instance an error set
            // without text, through AddMessage with a null message.
            if (other.Messages.Count == 0)
            {
                AddMessage(null, other.Status);
            }
            // Each merged message carries the child's status through the same rule, so the result
            // keeps the worse of the two statuses.
            foreach (var m in other.Messages) AddMessage(m, other.Status);
            return this;
        }

        public string JoinMessages(string separator = "; ") => string.Join(separator, Messages.Select(m => m.ToString()));

        /// <summary>
        /// E.g. "200 OK" with no messages; otherwise "400 Bad Request: Name: is required; Age:
        /// ...".
        /// </summary>
        public override string ToString() => Messages.Count == 0 ? Status?.ToString() : (Status + ": " + JoinMessages());

        // ---- checks: each adds a user error when it fails and returns whether it passed ----

        public bool CheckIsTrue(bool condition, string name, string message, ValidationStatus status = null)
        {
            // A failed check with no status given records UserError; callers may pass another
            // status, such as NotFound.
            if (!condition) AddMessage(new ValidationMessage(name, message), status ?? ValidationStatus.UserError);
            return condition;
        }

        public bool CheckIsFalse(bool condition, string name, string message, ValidationStatus status = null) => CheckIsTrue(!condition, name, message, status);

        /// <summary>
        /// Fails for null and for an empty string; with trim (the default) also for a
        /// whitespace-only string.
        /// </summary>
        public bool CheckRequired(string name, object value, bool trim = true)
        {
            // Only a string is checked for content; any other non-null object passes, an empty
            // collection included.
            bool missing = value == null || (value is string s && Validator.IsNullOrEmpty(s, trim));
            return CheckIsTrue(!missing, name, "is required");
        }

        public bool CheckValid(string name, IValidatable value)
        {
            if (value == null) return true;
            // ChildPrefix turns "Person" into "Person.", so the child reports its fields as
            // "Person.Id"; an empty name adds nothing.
            ValidationResponse vr = value.Validate(ChildPrefix(name));
            AddValidationResult(vr);
            // A child that returns null counts as valid.
            return vr == null || !vr.IsError();
        }

        public bool CheckValid(string name, IEnumerable values)
        {
            bool valid = true;
            if (values == null) return valid;
            int i = 0;
            // Every element is checked rather than stopping at the first failure, so all messages
            // are collected. Elements that are not IValidatable are skipped but still advance the
            // index, so Items[2] is always the third element.
            foreach (object v in values)
            {
                if (v is IValidatable item) valid &= CheckValid(name + "[" + i + "]", item);
                i++;
            }
            return valid;
        }

        public bool CheckRequiredAndValid(string name, IValidatable value) => CheckRequired(name, value) && CheckValid(name, value);

        /// <summary>
        /// CheckRequired runs first, so a null yields "is required" and skips validation, while an
        /// empty collection passes on to CheckValid.
        /// </summary>
        public bool CheckRequiredAndValid(string name, IEnumerable values) => CheckRequired(name, values) && CheckValid(name, values);

        public bool CheckRequiredNotEmptyAndValid(string name, TextTranslations value)
        {
            // The && order ensures value is non-null before IsEmpty is called; a value whose texts
            // are all blank fails with "can not be empty".
            return CheckRequired(name, value)
                && CheckIsTrue(!value.IsEmpty(), name, "can not be empty")
                && CheckValid(name, value);
        }

        /// <summary>
        /// Required, word characters only and, when maxLength > 0, no longer than maxLength.
        /// </summary>
        public bool CheckIsWord(string name, string value, int maxLength = 0)
        {
            // The required check keeps a null from reaching IsMatch. E.g. with maxLength 10,
            // "abc_defghijk" (12 characters) passes the pattern but fails with "must be at most 10
            // characters".
            return CheckRequired(name, value)
                && CheckIsTrue(WordRegex.IsMatch(value), name, "must contain only letters, digits and underscores")
                && CheckIsTrue(maxLength <= 0 || value.Length <= maxLength, name, "must be at most " + maxLength + " characters");
        }

        public bool CheckIsValidUrlSegment(string name, string value)
        {
            return CheckRequired(name, value)
                && CheckIsTrue(UrlSegmentRegex.IsMatch(value), name, "is not a valid url segment");
        }

        public bool CheckEnumValid(string name, Type enumType, object value)
        {
            // Null is treated as not given and passes; pair this with CheckRequired to demand a
            // value.
            if (value == null) return true;
            // A string is matched against the enum's member names ignoring case, so "red" passes
            // for a member Red. Any other value goes to Enum.IsDefined, which expects the enum
            // type itself or its underlying integer type.
            bool defined = value is string s ? Enum.GetNames(enumType).Any(n => n.Equals(s, StringComparison.OrdinalIgnoreCase)) : Enum.IsDefined(enumType, value);
            return CheckIsTrue(defined, name, value + " is not a valid " + enumType.Name);
        }

        /// <summary>
        /// null gives "", "" gives "", "Item." stays as it is, and "Item" gives "Item.".
        /// </summary>
        private static string ChildPrefix(string name) => string.IsNullOrEmpty(name) || name.EndsWith(".") ? name ?? "" : name + ".";

        // ---- factories ----

        public static ValidationResponse Error(string name, string message, ValidationStatus status)
        {
            // A new response starts at Ok, which is not an error, so it always takes the given
            // non-null status.
            return new ValidationResponse().AddMessage(new ValidationMessage(name, message), status);
        }

        public static ValidationResponse BadRequest(string name, string message) => Error(name, message, ValidationStatus.UserError);

        public static ValidationResponse InvalidState(string name, string message) => Error(name, message, ValidationStatus.InvalidState);

        public static ValidationResponse StaleData(string name, string message) => Error(name, message, ValidationStatus.StaleData);

        public static ValidationResponse Unauthorized(string message) => Error("", message, ValidationStatus.Unauthorized);

        public static ValidationResponse SystemError(string message) => Error("", message, ValidationStatus.SystemError);

        public static ValidationResponse ProxyError(string message) => Error("", message, ValidationStatus.ProxyError);

        public static ValidationResponse NotFound(string what) => Error(what, "not found", ValidationStatus.NotFound);

        /// <summary>
        /// Goes through Error but with 201, so this response is not an error and IsError stays
        /// false.
        /// </summary>
        public static ValidationResponse Created(string message) => Error("", message, ValidationStatus.Created);
    }
}
