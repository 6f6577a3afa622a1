/*
 * Exception for an unexpected reply. One constructor keeps the response and puts the status code,
 * BadRequest by default, in Data under "httpstatuscode". The other records a field name.
 */
using System;
using System.Net;

namespace Zenlatro.Interchange.Services.OAuth2
{
    public class UnexpectedResponseException : Exception
    {
        public UnexpectedResponseException(object response, HttpStatusCode statusCode = HttpStatusCode.BadRequest)
        {
            Response = response;
            Data.Add("httpstatuscode", statusCode);
        }
        public UnexpectedResponseException(string fieldName)
        {
            FieldName = fieldName;
        }

        public string FieldName { get; set; }

        public object Response { get; }
    }
}
