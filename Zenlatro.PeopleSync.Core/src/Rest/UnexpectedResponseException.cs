/*
 * The exception for REST replies that don't match expectations. It carries either the response
 * object with an HTTP status, or the name of a missing field.
 */
using System;
using System.Net;

namespace Zenlatro.PeopleSync.Core.Rest
{
	public sealed class UnexpectedResponseException : Exception
	{
		public UnexpectedResponseException(object response, HttpStatusCode statusCode = HttpStatusCode.BadRequest)
		{
			Response = response;
			// The status is stored under Data key "httpstatuscode" and defaults to BadRequest.
			Data.Add("httpstatuscode", statusCode);
		}

		public UnexpectedResponseException(string fieldName)
		{
			// This constructor sets no Response and adds no status entry.
			FieldName = fieldName;
		}

		public string FieldName { get; set; }

		public object Response { get; }
	}
}
