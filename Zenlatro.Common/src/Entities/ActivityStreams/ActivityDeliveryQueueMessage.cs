using Newtonsoft.Json;
using System;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    /// <summary>
    /// This is a simple object that is used to serialize messages that are put on the Activity Delivery Queue
    /// </summary>
    public class ActivityDeliveryQueueMessage
    {

        /// <summary>
        /// notifications sends the Activity Stream to the users notifications
        /// </summary>
        public const String MessageTypeSendToNotification = "S2N";

        /// <summary>
        /// email sends the Activity Stream to the users email.
        /// </summary>
        public const String MessageTypeSendToEmail = "S2E"; 

        /// <summary>
        /// Default Ctor
        /// </summary>
        public ActivityDeliveryQueueMessage()
        {
            
        }

        /// <summary>
        /// Standard Constructor
        /// </summary>
        /// <param name="usa"></param>
        /// <param name="msgType"></param>
        public ActivityDeliveryQueueMessage(UserStreamActivity usa, String msgType)
        {
            // The activity is dereferenced for its tenant and site, so a null activity throws
            // here.
            this.UserStreamActivity = usa;
            this.MessageType = msgType;
            // CreatedDate is stamped in UTC when the message is built, not when it is dequeued.
            this.CreatedDate = DateTime.UtcNow;
            // Tenant and site are copied from the activity at construction time and are not kept
            // in sync with it afterwards.
            this.TenantId = usa.TenantId;
            this.SiteId = usa.SiteId;
        }

        /// <summary>
        /// identifies the type of message that we are processing.
        /// </summary>
        public String MessageType { get; set; }
        
        /// <summary>
        /// When the message was first created.
        /// </summary>
        public DateTime CreatedDate { get; set; }
        
        /// <summary>
        /// This is the Full User Stream Activity
        /// </summary>
        public UserStreamActivity UserStreamActivity { get; set; }
        
        /// <inheritdoc cref="IAzureResource"/>
        public string TenantId { get; set; }
        
        /// <inheritdoc cref="IAzureResource"/>
        public string SiteId { get; set; }

        /// <summary>
        /// True if this message is being sent to the notifications
        /// </summary>
        /// <returns></returns>
        public bool IsSendToNotification()
        {
            // The comparison is ordinal and case sensitive against "S2N", and a null MessageType
            // gives false.
            return MessageTypeSendToNotification.Equals(MessageType);
        }

        /// <summary>
        /// True if this message is being sent to the Email Notification
        /// </summary>
        /// <returns></returns>
        public bool IsSendToEmail()
        {
            // This is an exact match against "S2E", so a message of any other type is neither
            // email nor notification.
            return MessageTypeSendToEmail.Equals(MessageType);
        }

        /// <summary>
        /// Deserializes a json message into a <see cref="ActivityDeliveryQueueMessage"/> message
        /// </summary>
        /// <param name="message">Json that represents a <see cref="ActivityDeliveryQueueMessage"/> message</param>
        /// <returns>The message or null for a null input parameter</returns>
        public static ActivityDeliveryQueueMessage ValueOf(String message)
        {
            // Empty input is treated the same as null and returns null instead of going to the
            // deserializer.
            if (string.IsNullOrEmpty(message))
            {
                return null;
            }

            // Malformed JSON makes the deserializer throw, and that exception reaches the caller.
            return JsonConvert.DeserializeObject<ActivityDeliveryQueueMessage>(message);
        }

        
    }
}
