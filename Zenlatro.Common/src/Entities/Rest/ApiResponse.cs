/*
 * Holds a REST call's result: Data, the ValidationResponse outcome, a request id and the
 * processing time. A Stopwatch starts when the instance is built, and each SetReturn copies its
 * elapsed milliseconds into ProcessingTimeMs. The recorded time therefore spans construction to
 * the last SetReturn. HttpStatusCode and IsError are read from ActionResponse's status on every
 * access.
 */
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;

namespace Zenlatro.Common.Entities.Rest
{
    public class ApiResponse<T>
    {

        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public bool IsUserFriendlyError { get; set; } = false;

        public ApiResponse() : this(new ValidationResponse())
        {
           
        }


        public ApiResponse(string requestId): this(new ValidationResponse())
        {
            RequestId = requestId;
        }

        public ApiResponse(ValidationResponse actionResponse)
        {
            ActionResponse = actionResponse;
        }

        [Newtonsoft.Json.JsonConstructor]
        public ApiResponse(T data, ValidationResponse actionResponse)
        {
            // Deserialization goes through SetReturn, so ProcessingTimeMs is taken from this new
            // instance's own stopwatch.
            SetReturn(data, actionResponse);
        }

        public T Data { get; private set; }

        public long ProcessingTimeMs { get; private set; }

        public ValidationResponse ActionResponse { get; private set; }

        public HttpStatusCode HttpStatusCode
        {
            get { return ActionResponse.Status.ToHttpStatusCode(); }
        }

        public bool IsError
        {
            get { return ActionResponse.Status.IsError; }
        }

        public String RequestId { get; set; }
        
        public ApiResponse<T> SetReturn(T data, ValidationResponse actionResponse)
        {
            Data = data;
            // A null actionResponse is replaced by an empty one, so HttpStatusCode and IsError can
            // read its Status.
            ActionResponse = actionResponse ?? new ValidationResponse();
            CalculateProcessingTime();
            return this;
        }


        public ApiResponse<T> SetReturn(T data)
        {
            // The current operation id is preferred, and the existing RequestId is kept only when
            // that id is null. ActionResponse is left unchanged.
            RequestId = AppManager.HttpUtility.OperationId ?? RequestId;       
            Data = data;
            CalculateProcessingTime();
            return this;
        }


        public void AddMessages(string title, List<string> msgs)
        {
            // Nothing is added when there is no ActionResponse or when Validator.IsNullOrEmpty
            // reports msgs as empty.
            if (ActionResponse != null && !Validator.IsNullOrEmpty(msgs)) ActionResponse.AddMessages(title, msgs);
        }

        /// <summary>
        /// Returns the live time since construction, whereas ProcessingTimeMs is frozen at the last
        /// SetReturn.
        /// </summary>
        public long ElapsedMilliseconds()
        {
            return stopwatch.ElapsedMilliseconds;
        }
        private void CalculateProcessingTime()
        {
            ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
        }

    }

}
