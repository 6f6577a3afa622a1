/*
 * Holds the fields every email newsletter shares: status and its date, creation and delivery
 * dates, author, keywords, languages, BCC use and workflow ids. Id is a read-only alias of
 * FlowInstanceId. Validate requires Author, the flow process and instance ids and LanguageIds.
 * When those pass, it resets an unset status and clears FlowRoleIds when they are empty or contain
 * "EMPLOYEE".
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.EmailNewsletter;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.EmailNewsletter
{
    public class EmailNewsletterBase : IValidatable
    {
        /// <summary>
        /// JsonProperty lets Newtonsoft.Json set the protected setter on deserialization; code
        /// outside the hierarchy changes Status through EmailNewsletter.SetStatus.
        /// </summary>
        [JsonProperty]
        public NewsletterStatus Status { get; protected set; } = NewsletterStatus.Draft;

        /// <summary>
        /// A new newsletter starts as Draft, with CreatedDate and StatusDate set to the UTC time of
        /// construction.
        /// </summary>
        public EmailNewsletterBase() : base()
        {
            CreatedDate = DateTime.UtcNow;
            Status = NewsletterStatus.Draft;
            StatusDate = DateTime.UtcNow;
        }

        /// <summary>
        /// Copies the base fields, FlowRoleIds included.
        /// </summary>
        public EmailNewsletterBase(EmailNewsletterBase copy)
        {
            Keywords = copy.Keywords;
            LanguageIds = copy.LanguageIds;
            CreatedDate = copy.CreatedDate;
            Status = copy.Status;
            StatusDate = copy.StatusDate;
            Author = copy.Author;
            FlowProcessId = copy.FlowProcessId;
            FlowInstanceId = copy.FlowInstanceId;
            FlowTaskId = copy.FlowTaskId;
            FlowTaskRoleId = copy.FlowTaskRoleId;
            TranslatedTitle = copy.TranslatedTitle;
            UseBcc = copy.UseBcc;
            DeliveryDate = copy.DeliveryDate;
            FlowRoleIds = copy.FlowRoleIds;
        }


        /// <summary>
        /// Id has no setter, so deserializing it leaves FlowInstanceId unchanged.
        /// </summary>
        [JsonProperty]
        public string Id { get { return FlowInstanceId; } }

        public string TranslatedTitle { get; set; }

        public DateTime CreatedDate { get; set; }

        [JsonProperty]
        public DateTime StatusDate { get; protected set; }

        public DateTime? DeliveryDate { get; set; }

        public UserBase Author { get; set; }

        public ISet<string> Keywords { get; set; }



        public List<int> LanguageIds { get; set; }


        public bool UseBcc { get; set; }

        public string FlowProcessId { get; set; }
        public string FlowInstanceId { get; set; }
        public string FlowTaskId { get; set; }
        public string FlowTaskRoleId { get; set; }

        /// <summary>
        /// Null role ids are left out of the JSON, which is how Validate's cleared value is stored.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ISet<string> FlowRoleIds { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();

            response.CheckRequiredAndValid(prefix + "Author", Author);

            response.CheckRequired(prefix + "FlowProcessId", FlowProcessId, false);
            response.CheckRequired(prefix + "FlowInstanceId", FlowInstanceId, false);

            response.CheckRequired(prefix + "LanguageIds", LanguageIds);

            // Only a status at or below zero, which includes the enum's default 0, is replaced,
            // and StatusDate is restamped with it.
            if (!response.IsError())
            {
                // assign default status just in case
                if (Status <= 0)
                {
                    Status = NewsletterStatus.Draft;
                    StatusDate = DateTime.UtcNow;
                }

                // {"MGR", "EMPLOYEE"} becomes null, {"MGR"} is kept, and an empty set also becomes
                // null.
                if (!Validator.IsNullOrEmpty(FlowRoleIds))
                {
                    if (FlowRoleIds.Contains("EMPLOYEE"))
                    {
                        FlowRoleIds = null;
                    }
                }
                else
                {
                    FlowRoleIds = null;
                }
            }
            return response;
        }

       

        public override string ToString()
        {
            return $"Email Newsletter ID: {Id}, FlowProcessId: {FlowProcessId}";
        }
    }
}
