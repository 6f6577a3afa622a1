/*
 * Provides two kinds of helpers. The first are predicates for null or blank strings and
 * collections, default values, and e-mail and URL syntax. The second are asserts that throw
 * instead of collecting messages. A failing assert builds a one-message ValidationResponse through
 * ValidationResponse.Error, turns its int or HttpStatusCode into a ValidationStatus, and throws it
 * inside an ApiException, while AssertValid throws the object's own validation response.
 * ValidatorExtensions forwards a subset of the helpers to the same methods as extension calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Rest
{
    /// <summary>
    /// Emptiness helpers and asserts that throw an ApiException carrying the failed check.
    /// </summary>
    public static class Validator
    {
        /// <summary>
        /// Null or empty; with trim (the default) a whitespace-only string also counts as empty.
        /// </summary>
        public static bool IsNullOrEmpty(string value, bool trim = true) => trim ? string.IsNullOrWhiteSpace(value) : string.IsNullOrEmpty(value);

        /// <summary>
        /// Any stops at the first element, so a lazy sequence is not run to its end.
        /// </summary>
        public static bool IsNullOrEmpty<T>(IEnumerable<T> values) => values == null || !values.Any();

        /// <summary>
        /// A string argument resolves to the string overload, not this one; here a single MoveNext
        /// decides emptiness.
        /// </summary>
        public static bool IsNullOrEmpty(IEnumerable values) => values == null || !values.GetEnumerator().MoveNext();

        /// <summary>
        /// The value, or defaultValue when the value is null, empty or whitespace.
        /// </summary>
        public static string Nvl(string value, string defaultValue = "") => IsNullOrEmpty(value) ? defaultValue : value;

        public static T Nvl<T>(T value, T defaultValue) where T : class => value ?? defaultValue;

        /// <summary>
        /// A syntactically valid address; an empty one passes unless required.
        /// </summary>
        public static bool IsValidEmailAddress(string email, bool required = true)
        {
            // Blank input skips parsing, so MailAddress never sees an empty string; such input
            // counts as valid only when not required.
            if (IsNullOrEmpty(email)) return !required;
            try
            {
                // The parsed address must equal the trimmed input, so an input with a display name
                // before an address in angle brackets parses but fails.
                return new System.Net.Mail.MailAddress(email).Address == email.Trim();
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Only absolute http and https addresses pass; other schemes, such as ftp, and relative
        /// paths fail.
        /// </summary>
        public static bool IsValidUrl(string url) => Uri.TryCreate(url, UriKind.Absolute, out Uri u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

        public static void AssertIsTrue(bool condition, string name, string message, int code = ApiException.CODE_BAD_REQUEST)
        {
            if (!condition)
            {
                // The int goes through FromHttpStatusCode. So 404 throws with the shared NotFound
                // status, and an unlisted code throws with a status named after its HttpStatusCode
                // member.
                throw new ApiException(ValidationResponse.Error(name, message, ValidationStatus.FromHttpStatusCode((ushort)code)));
            }
        }

        public static void AssertIsTrue(bool condition, string name, string message, HttpStatusCode code) => AssertIsTrue(condition, name, message, (int)code);

        public static void AssertIsFalse(bool condition, string name, string message, int code = ApiException.CODE_BAD_REQUEST) => AssertIsTrue(!condition, name, message, code);

        public static void AssertIsFalse(bool condition, string name, string message, HttpStatusCode code) => AssertIsTrue(!condition, name, message, (int)code);

        public static void AssertNotNull(string name, object value, int code = ApiException.CODE_BAD_REQUEST) => AssertIsTrue(value != null, name, "is required", code);

        public static void AssertNotNull(string name, object value, HttpStatusCode code) => AssertNotNull(name, value, (int)code);

        public static void AssertNotEmpty(string name, string value, int code = ApiException.CODE_BAD_REQUEST) => AssertIsTrue(!IsNullOrEmpty(value), name, "is required", code);

        /// <summary>
        /// This overload has no code parameter and always uses the default one.
        /// </summary>
        public static void AssertNotEmpty(string name, string value, bool trim) => AssertIsTrue(!IsNullOrEmpty(value, trim), name, "is required");

        public static void AssertNotEmpty(string name, IEnumerable values, int code = ApiException.CODE_BAD_REQUEST) => AssertIsTrue(!IsNullOrEmpty(values), name, "is required", code);

        public static void AssertValid(string name, IValidatable value)
        {
            if (value == null) return;
            // Uses the same prefix rule as ValidationResponse's ChildPrefix, so "Order" becomes
            // "Order.".
            ValidationResponse vr = value.Validate(string.IsNullOrEmpty(name) || name.EndsWith(".") ? name ?? "" : name + ".");
            if (vr != null && vr.IsError())
            {
                // The thrown response is the object's own, with its status and every message.
                throw new ApiException(vr);
            }
        }

        public static void AssertNotNullAndValid(string name, IValidatable value, int code = ApiException.CODE_BAD_REQUEST)
        {
            // The code only applies to the null case; a failed validation throws with whatever
            // status the object's Validate produced.
            AssertNotNull(name, value, code);
            AssertValid(name, value);
        }
    }

    /// <summary>
    /// The Validator helpers as extension methods, e.g. name.IsNullOrEmpty(), id.Nvl(name).
    /// </summary>
    public static class ValidatorExtensions
    {
        /// <summary>
        /// Extension calls compile to static calls, so a null string receiver returns true here
        /// rather than throwing a NullReferenceException.
        /// </summary>
        public static bool IsNullOrEmpty(this string value, bool trim = true) => Validator.IsNullOrEmpty(value, trim);

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> values) => Validator.IsNullOrEmpty(values);

        public static string Nvl(this string value, string defaultValue = "") => Validator.Nvl(value, defaultValue);

        public static bool IsValidEmailAddress(this string email, bool required = true) => Validator.IsValidEmailAddress(email, required);
    }
}
