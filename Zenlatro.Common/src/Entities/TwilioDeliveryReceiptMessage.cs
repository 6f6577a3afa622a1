/*
 * Fields of a Twilio message status callback, all kept as strings. ValueOf deserialises them from
 * JSON and returns null for null or empty input.
 */
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities
{
    public class TwilioDeliveryReceiptMessage
    {
        public string AccountSid { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string ApiVersion { get; set; }
        public string MessageStatus { get; set; }
        public string SmsSid { get; set; }
        public string MessageSid { get; set; }
        public string SmsStatus { get; set; }
        public string ChannelPrefix { get; set; }

        public static TwilioDeliveryReceiptMessage ValueOf(string message)
        {
            if (string.IsNullOrEmpty(message))
                return null;

            return JsonConvert.DeserializeObject<TwilioDeliveryReceiptMessage>(message);
        }
    }
}
