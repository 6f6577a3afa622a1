/*
 * Queue payload for one outbound communication, defaulting to a first-attempt SMS sent through
 * AzureCommunicationService. Data is never null after construction or assignment, and MessageCount
 * estimates how many SMS parts the text needs. ValueOf rebuilds the message from JSON.
 */
using Zenlatro.Common.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities
{
    public class CommunicationQueueMessage : BaseQueueMessage
    {
        private Dictionary<string, string> _data = new Dictionary<string, string>();
        public int Attempt { get; set; } = 1;
        public CommunicationType Type { get; set; } = CommunicationType.SMS;
        public CommunicationMode Mode { get; set; } = CommunicationMode.AzureCommunicationService;
        public string ToAddress { get; set; }
        public string UserPrincipalName { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string ImageUrl { get; set; }
        public Dictionary<string, string> Data
        {
            get
            {
                return _data;
            }
            set
            {
                // Assigning null, including a null Data in incoming JSON, stores an empty
                // dictionary instead.
                _data = value ?? new Dictionary<string, string>();
            }
        }
        public string ReferenceId { get; set; }
        public string SiteId { get; set; }
        /// <summary>
        /// For SMS, counts 160-character parts rounded up: 161 characters gives ceil(161/160) = 2
        /// and an empty text gives 0. Message must be non-null. Other types always count as one.
        /// </summary>
        public uint MessageCount
        {
            get
            {
                if (Type == CommunicationType.SMS)
                    return (uint)Math.Ceiling(Convert.ToDecimal(this.Message.Length) / 160);
                return 1;
            }
        }
        public List<UserDeviceInfo> UserDeviceInfo { get; set; }
        public string MessageCallBackUri { get; set; }

        public static CommunicationQueueMessage ValueOf(string message)
        {
            // Null or empty input returns null rather than throwing.
            if (string.IsNullOrEmpty(message))
                return null;

            return JsonConvert.DeserializeObject<CommunicationQueueMessage>(message);
        }
    }
}
