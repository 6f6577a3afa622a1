/*
 * Defines the corporate message that is reviewed and then delivered through notification, email,
 * SMS, push and Teams channels, along with the creation request, query filters and archive record
 * used around it. A message is created from a NewCorporateMessage and a flow instance id, changed
 * through Update, checked by Validate, and moved forward with SetStatus and AddReview. Each
 * channel pairs a Send flag with a UserRecipients object, and FindDeliveries and
 * AreDeliveriesCompleted read both. CorporateMessageBase holds the identity, status and flow
 * fields, and its Validate runs first. Most Validate methods here write normalized values back
 * into the object, so calling them changes it as well as reporting on it.
 */
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.BroadcastCenter;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.CorporateMessaging;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.CorporateMessaging
{
    /// <summary>
    /// A channel's Send flag decides whether the channel is in use, and its UserRecipients object
    /// carries the delivery progress; the two are read together by FindDeliveries and
    /// AreDeliveriesCompleted.
    /// </summary>
    public class CorporateMessage : CorporateMessageBase, IValidatable
    {
        /// <summary>
        /// Validate applies this limit by writing it into Title.MaxTextLength before the title is
        /// checked, so the limit stays on that Title object afterwards.
        /// </summary>
        public const uint MaxTitleLength = 80;

        //mandatory, default false
        public const string SendNotificationsPropertyName = "SEND_NOTIFICATIONS";
        //optional, default false
        public const string SendEmailsPropertyName = "SEND_EMAILS";
        //optional, default false
        public const string SendSmsPropertyName = "SEND_SMS";
        //optional, default false
        public const string SendPushNotificationPropertyName = "SEND_PUSH_NOTIFICATION";
        //optional, default false
        public const string SendTeamsPropertyName = "SEND_TEAMS";
        //optional, start message delivery
        public const string StartTimePropertyName = "START_TIME";
        //optional, end message delivery
        public const string EndTimePropertyName = "END_TIME";
        //optional, comments from the message's author
        public const string AuthorCommentsPropertyName = "AUTHOR_COMMENTS";
        public const string ReviewerCommentsPropertySuffix = "_REVIEW";
        //values
        public const string YesValue = "YES";
        public const string NoValue = "NO";

        public ActivityActor Sender { get; set; }
        public TextTranslations Title { get; set; }
        public TextTranslations SmsMessage { get; set; }
        public TextTranslations PushNotificationMessage { get; set; }

        public TextTranslations TeamsMessage { get; set; }
        /// <summary>
        /// Required and validated by Validate, which reports it under the key "TextTranslations"
        /// rather than this property's name.
        /// </summary>
        public TextTranslations MultilingualText { get; set; } //notification text
        public bool DeliverImmediately { get; set; }
        public DateTime? DeliveryDate { get; set; }  //message will be released for delivery on this date 
        public DateTime? MessageEndDate { get; set; }  //user cannot notification the notification after that date
        /// <summary>
        /// Carried over by the copy constructor but never touched by Update.
        /// </summary>
        public bool RequiredRework { get; set; }

        //notifications
        public bool SendNotifications { get; set; }
        /// <summary>
        /// Once ValidateDisplayIn accepts this set, Validate removes "EMAIL" and "SMS" from it in
        /// place; Update assigns the source's set by reference, so both messages then share one
        /// instance.
        /// </summary>
        public ISet<string> DisplayNotificationsIn { get; set; }
        /// <summary>
        /// Defaults to true; Update overwrites it only when the source has notifications on and a
        /// NotificationDelivery.
        /// </summary>
        public bool HideNotificationsWhenRead { get; set; } = true;
        public UserRecipients NotificationDelivery { get; set; }
        //emails
        public bool SendEmails { get; set; }
        /// <summary>
        /// Defaults to true; Update replaces it, together with the template and body, only when the
        /// source has email on and an EmailDelivery.
        /// </summary>
        public bool UseBcc { get; set; } = true;
        public string EmailTemplateId { get; set; }
        public TextTranslations EmailBody { get; set; }

        //Sms
        public bool SendSms { get; set; }
        //Push
        public bool SendPushNotification { get; set; }
        //Teams
        public bool SendToTeams { get; set; }
        /// <summary>
        /// Each channel's recipients object is created or refreshed by Update while the channel is
        /// on, and set to null when it is off or the source has none.
        /// </summary>
        public UserRecipients EmailDelivery { get; set; }
        public UserRecipients SmsDelivery { get; set; }
        public UserRecipients PushNotificationDelivery { get; set; }
        public Dictionary<string, string> PushNotificationParams { get; set; }
        public string PushNotificationImage { get; set; }
        public UserRecipients TeamsDelivery { get; set; }
        public TextTranslations TeamsAdaptiveCard { get; set; }
        public Dictionary<string, string> TeamsParams { get; set; }
        /// <summary>
        /// Set to now + 90 days by the NewCorporateMessage constructor, or to now + 365 days by
        /// Validate when missing; Validate also keeps it at least one day after MessageEndDate and
        /// in the future.
        /// </summary>
        public DateTime? ExpirationDate { get; set; }
        public string AuthorComments { get; set; }
        /// <summary>
        /// Created on first use by AddReview, and shared rather than cloned by the copy
        /// constructor.
        /// </summary>
        public List<CompletedReview> Reviews { get; set; }

        /// <summary>
        /// Leaves every message field at its default, while the base constructor stamps CreatedDate
        /// and StatusDate with the current UTC time and sets Status to Draft.
        /// </summary>
        public CorporateMessage()
        {
        }

        /// <summary>
        /// Builds a draft from a creation request. Id is set to the flow instance id so that
        /// CorporateMessageBase.Validate accepts it. For a message created now, MessageEndDate is
        /// now + 30 days and ExpirationDate is now + 90 days, which already meets Validate's
        /// one-day-after-end rule.
        /// </summary>
        public CorporateMessage(NewCorporateMessage ncm, string flowInstanceId, UserBase user)
        {
            FlowInstanceId = flowInstanceId;
            FlowProcessId = ncm.ProcessId;
            Id = flowInstanceId;

            // The author is stored as a new UserBase built from the given user, not as the passed
            // instance.
            Author = new UserBase(user);
            //set defaults 
            ExpirationDate = DateTime.UtcNow.AddDays(90);
            DeliverImmediately = true;
            MessageEndDate = DateTime.UtcNow.AddDays(30);
        }

        /// <summary>
        /// Shallow copy: the base fields and every message field are assigned by reference, so
        /// translations, recipients, sets, dictionaries and the Reviews list are shared with copy,
        /// and a change to a collection on one object shows on the other.
        /// </summary>
        public CorporateMessage(CorporateMessage copy) : base(copy)
        {
            AuthorComments = copy.AuthorComments;
            DeliveryDate = copy.DeliveryDate;
            DeliverImmediately = copy.DeliverImmediately;

            EmailDelivery = copy.EmailDelivery;
            SmsDelivery = copy.SmsDelivery;
            PushNotificationDelivery = copy.PushNotificationDelivery;
            TeamsDelivery = copy.TeamsDelivery;
            ExpirationDate = copy.ExpirationDate;
            MessageEndDate = copy.MessageEndDate;
            MultilingualText = copy.MultilingualText;

            NotificationDelivery = copy.NotificationDelivery;
            RequiredRework = copy.RequiredRework;
            Reviews = copy.Reviews;


            //emails
            SendEmails = copy.SendEmails;
            EmailTemplateId = copy.EmailTemplateId;
            EmailBody = copy.EmailBody;
            UseBcc = copy.UseBcc;

            //sms
            SendSms = copy.SendSms;
            //push
            SendPushNotification = copy.SendPushNotification;
            //Teams
            SendNotifications = copy.SendNotifications;
            SendToTeams = copy.SendToTeams;
            TeamsAdaptiveCard = copy.TeamsAdaptiveCard;
            TeamsParams = copy.TeamsParams;

            DisplayNotificationsIn = copy.DisplayNotificationsIn;
            HideNotificationsWhenRead = copy.HideNotificationsWhenRead;
            Sender = copy.Sender;
            Title = copy.Title;
            SmsMessage = copy.SmsMessage;
            PushNotificationMessage = copy.PushNotificationMessage;
            PushNotificationImage = copy.PushNotificationImage;
            PushNotificationParams = copy.PushNotificationParams;
            TeamsMessage = copy.TeamsMessage;
        }

        /// <summary>
        /// Gathers the recipients of channels whose Send flag is on and whose recipients object
        /// exists, in the fixed order email, notifications, SMS, push, Teams. A null argument keeps
        /// them all, and true or false keeps only those whose IsDeliveryCompleted equals it.
        /// Example: email on and completed, SMS on and pending, Teams off; null gives [email, SMS]
        /// and false gives [SMS]. An enabled channel with null recipients is skipped here, unlike
        /// in AreDeliveriesCompleted.
        /// </summary>
        public List<UserRecipients> FindDeliveries(bool? isDeliveryCompleted)
        {
            List<UserRecipients> result = new List<UserRecipients>();
            if (SendEmails && EmailDelivery != null && (!isDeliveryCompleted.HasValue || isDeliveryCompleted.Value == EmailDelivery.IsDeliveryCompleted))
            {
                result.Add(EmailDelivery);
            }
            if (SendNotifications && NotificationDelivery != null && (!isDeliveryCompleted.HasValue || isDeliveryCompleted.Value == NotificationDelivery.IsDeliveryCompleted))
            {
                result.Add(NotificationDelivery);
            }
            if (SendSms && SmsDelivery != null && (!isDeliveryCompleted.HasValue || isDeliveryCompleted.Value == SmsDelivery.IsDeliveryCompleted))
            {
                result.Add(SmsDelivery);
            }
            if (SendPushNotification && PushNotificationDelivery != null && (!isDeliveryCompleted.HasValue || isDeliveryCompleted.Value == PushNotificationDelivery.IsDeliveryCompleted))
            {
                result.Add(PushNotificationDelivery);
            }
            if (SendToTeams && TeamsDelivery != null && (!isDeliveryCompleted.HasValue || isDeliveryCompleted.Value == TeamsDelivery.IsDeliveryCompleted))
            {
                result.Add(TeamsDelivery);
            }
            return result;
        }

        //validate the entity
        public ValidationResponse Validate(string prefix = "")
        {
            // The base checks run first and may also fill Id from FlowInstanceId and reset an
            // unset Status. Every key below carries the prefix so that nested validation reports
            // the full path.
            var response = base.Validate(prefix);

            // The date normalization further down runs only when no error has been recorded, so a
            // missing MessageEndDate also leaves ExpirationDate and DeliverImmediately untouched.
            response.CheckRequired($"{prefix}MessageEndDate", MessageEndDate);
            response.CheckRequiredAndValid($"{prefix}Sender", Sender);
            response.CheckRequiredAndValid($"{prefix}TextTranslations", MultilingualText);

            //validate multilingual text
            if (Title != null)
            {
                // A null Title is not an error. A present one is checked against the 80-character
                // limit set on it just before.
                Title.MaxTextLength = MaxTitleLength;
                response.CheckValid($"{prefix}Title", Title);
            }

            // Only an error-free message gets its dates adjusted.
            if (!response.IsError())
            {
                // A missing ExpirationDate becomes now + 365 days, and in that branch the
                // DeliveryDate/MessageEndDate ordering check below is not performed.
                if (!ExpirationDate.HasValue)
                {
                    //set expiration date to 1 year into the future
                    ExpirationDate = DateTime.UtcNow.AddDays(365);
                }
                else
                {
                    if (MessageEndDate.HasValue)
                    {
                        // Records an error when a scheduled DeliveryDate is not strictly before
                        // MessageEndDate, and still goes on to adjust the expiration.
                        response.CheckIsTrue(!DeliveryDate.HasValue || MessageEndDate.Value > DeliveryDate.Value, prefix + "MessageEndDate", "must be after scheduled Delivery Date");
                        // Example: with MessageEndDate on day 10 and ExpirationDate on day 5, the
                        // minimum is day 11, so ExpirationDate moves to day 11; an ExpirationDate
                        // on day 20 is left alone.
                        DateTime minExpirationDate = MessageEndDate.Value.AddDays(1);
                        if (ExpirationDate.Value < minExpirationDate)
                        {
                            //extend expiration date to one day after message's End Date
                            ExpirationDate = minExpirationDate;
                        }
                    }

                    // Runs after the end-date extension, so an expiration that is still in the
                    // past, for instance one derived from an end date already gone, is pushed to
                    // now + 1 day.
                    if (ExpirationDate.Value <= DateTime.UtcNow)
                    {
                        ExpirationDate = DateTime.UtcNow.AddDays(1);
                    }
                }

                // Without a scheduled DeliveryDate the message is marked for immediate delivery;
                // when a DeliveryDate is present, DeliverImmediately keeps the value it had.
                if (!DeliveryDate.HasValue)
                {
                    DeliverImmediately = true;
                }
            }

            // The two names are removed only when ValidateDisplayIn reports success. Because the
            // set is changed in place, any message sharing it through the copy constructor or
            // Update sees the removal too.
            if (DisplayNotificationsIn != null && NotificationBase.ValidateDisplayIn(response, $"{prefix}DisplayNotificationsIn", DisplayNotificationsIn))
            {
                DisplayNotificationsIn.Remove("EMAIL");
                DisplayNotificationsIn.Remove("SMS");
            }

            return response;
        }

        /// <summary>
        /// Status and StatusDate have protected setters in the base class, so outside code changes
        /// the status here, and the change is always stamped with the current UTC time.
        /// </summary>
        public void SetStatus(MessageStatus status)
        {
            this.Status = status;
            this.StatusDate = DateTime.UtcNow;
        }

        /// <summary>
        /// Appends a CompletedReview and creates Reviews on first use. The numeric argument is the
        /// number of seconds from openedDate to now, or 0 when openedDate is null; a review opened
        /// 90 seconds ago gives 90. The reviewer is passed as a new UserId built from user.
        /// </summary>
        public void AddReview(UserId user, Review review, string roleId, DateTime? openedDate)
        {
            if (Reviews == null)
            {
                Reviews = new List<CompletedReview>();
            }
            double value = openedDate == null ? 0 : DateTime.UtcNow.Subtract((DateTime)openedDate).TotalSeconds;
            Reviews.Add(new CompletedReview(review, new UserId(user), roleId, value));
        }

        /// <summary>
        /// Applies an edited message onto this one. The Send flags, Keywords, Sender,
        /// MultilingualText and DeliverImmediately are always taken. With isCopy true, Title,
        /// AuthorComments and the three dates keep this object's values. Author, Status, Reviews,
        /// RequiredRework and the flow fields are never changed here.
        /// </summary>
        public void Update(CorporateMessage message, bool isCopy = false)
        {
            DeliverImmediately = message.DeliverImmediately;
            Keywords = message.Keywords;
            MultilingualText = message.MultilingualText;
            Sender = message.Sender;

            SendNotifications = message.SendNotifications;
            SendEmails = message.SendEmails;
            SendSms = message.SendSms;
            SendPushNotification = message.SendPushNotification;
            SendToTeams = message.SendToTeams;

            if (!isCopy)
            {
                //copy is initialized via call to NewCorporateMessage constructor
                Title = message.Title;
                AuthorComments = message.AuthorComments;
                DeliveryDate = message.DeliveryDate;
                ExpirationDate = message.ExpirationDate;
                MessageEndDate = message.MessageEndDate;
            }

            // Every channel follows the same rule. If the source has the channel off or has no
            // recipients, this object's recipients become null, and apart from
            // DisplayNotificationsIn here the channel's content fields keep their old values.
            // Otherwise recipients and content are taken from the source. Because the flags were
            // copied above, a flag can stay true with null recipients when the source sent none.
            if (message.NotificationDelivery == null || !message.SendNotifications)
            {
                NotificationDelivery = null;
                DisplayNotificationsIn = null;
            }
            else
            {
                // An existing recipients instance is kept and handed the source values through its
                // Update; a new instance is created only when the channel had none.
                if (NotificationDelivery == null)
                {
                    NotificationDelivery = new UserRecipients();
                }
                NotificationDelivery.Update(message.NotificationDelivery);
                DisplayNotificationsIn = message.DisplayNotificationsIn;
                HideNotificationsWhenRead = message.HideNotificationsWhenRead;
            }

            if (message.EmailDelivery == null || !message.SendEmails)
            {
                EmailDelivery = null;
            }
            else
            {
                if (EmailDelivery == null)
                {
                    EmailDelivery = new UserRecipients();
                }
                EmailDelivery.Update(message.EmailDelivery);
                EmailTemplateId = message.EmailTemplateId;
                EmailBody = message.EmailBody;
                UseBcc = message.UseBcc;
            }

            if (message.SmsDelivery == null || !message.SendSms)
            {
                SmsDelivery = null;
            }
            else
            {
                SmsMessage = message.SmsMessage;
                if (SmsDelivery == null)
                {
                    SmsDelivery = new UserRecipients();
                }
                SmsDelivery.Update(message.SmsDelivery);
            }

            if (message.PushNotificationDelivery == null || !message.SendPushNotification)
            {
                PushNotificationDelivery = null;
            }
            else
            {
                PushNotificationMessage = message.PushNotificationMessage;
                PushNotificationImage = message.PushNotificationImage;
                PushNotificationParams = message.PushNotificationParams;
                if (PushNotificationDelivery == null)
                {
                    PushNotificationDelivery = new UserRecipients();
                }
                PushNotificationDelivery.Update(message.PushNotificationDelivery);
            }

            if (message.TeamsDelivery == null || !message.SendToTeams)
            {
                TeamsDelivery = null;
            }
            else
            {
                if (TeamsDelivery == null)
                {
                    TeamsDelivery = new UserRecipients();
                }
                TeamsDelivery.Update(message.TeamsDelivery);
                TeamsAdaptiveCard = message.TeamsAdaptiveCard;
                TeamsParams = message.TeamsParams;
                TeamsMessage = message.TeamsMessage;
            }
        }

        /// <summary>
        /// Returns true only when every enabled channel has a recipients object whose
        /// IsDeliveryCompleted is true. A message with no channel enabled returns true. Example:
        /// SendEmails on with EmailDelivery null gives false, even when all other channels are
        /// done.
        /// </summary>
        public bool AreDeliveriesCompleted()
        {
            return (!(SendSms && !(SmsDelivery?.IsDeliveryCompleted ?? false)) &&
                !(SendPushNotification && !(PushNotificationDelivery?.IsDeliveryCompleted ?? false)) &&
                !(SendToTeams && !(TeamsDelivery?.IsDeliveryCompleted ?? false)) &&
                !(SendEmails && !(EmailDelivery?.IsDeliveryCompleted ?? false)) &&
                (!SendNotifications || (NotificationDelivery?.IsDeliveryCompleted ?? false)));
        }

        /// <summary>
        /// Produces the base text, which includes only Id and FlowProcessId.
        /// </summary>
        public override string ToString()
        {
            return base.ToString();
        }
    }

    /// <summary>
    /// Creation request. Validate requires only Name and ProcessId, and ProcessId becomes
    /// FlowProcessId in the CorporateMessage constructor.
    /// </summary>
    public class NewCorporateMessage : IValidatable
    {
        public string Name { get; set; }
        public string ProcessId { get; set; }
        public string CopyMessageId { get; set; }
        public string UrlTemplate { get; set; }
        /// <summary>
        /// Excluded from Newtonsoft.Json reading and writing, so it has to be set in code after the
        /// request is read.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string RequestUrl { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();
            response.CheckRequired($"{prefix}Name", Name);
            response.CheckRequired($"{prefix}ProcessId", ProcessId);

            return response;
        }

        public override string ToString()
        {
            return "Name: " + Name + ", ProcessId: " + ProcessId;
        }
    }

    //entity for archive use
    public class CorporateMessageBase : IValidatable
    {
        /// <summary>
        /// JsonProperty lets Newtonsoft.Json fill Id, Status and StatusDate during deserialization
        /// even though their setters are protected.
        /// </summary>
        [Newtonsoft.Json.JsonProperty()]
        public string Id { get; protected set; }
        public string TranslatedTitle { get; set; }

        public DateTime CreatedDate { get; set; }
        [Newtonsoft.Json.JsonProperty()]
        public MessageStatus Status { get; protected set; } = MessageStatus.Draft;
        [Newtonsoft.Json.JsonProperty()]
        public DateTime StatusDate { get; protected set; }
        public UserBase Author { get; set; } //note - this is not unique, messages could be in different sites with different authors
        public ISet<string> Keywords { get; set; }

        //flow information
        public string FlowProcessId { get; set; }
        public string FlowInstanceId { get; set; }
        public string FlowTaskId { get; set; }
        public string FlowTaskRoleId { get; set; }

        //optional, if empty - then viewable to all Employees
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ISet<string> FlowRoleIds { get; set; }

        public CorporateMessageBase()
        {
            CreatedDate = DateTime.UtcNow;
            Status = MessageStatus.Draft;
            StatusDate = DateTime.UtcNow;
        }

        /// <summary>
        /// Copies every base field by reference, so the Keywords and FlowRoleIds sets are shared
        /// with copy.
        /// </summary>
        public CorporateMessageBase(CorporateMessageBase copy)
        {
            Id = copy.Id;
            Keywords = copy.Keywords;
            CreatedDate = copy.CreatedDate;
            Status = copy.Status;
            StatusDate = copy.StatusDate;
            Author = copy.Author;
            FlowProcessId = copy.FlowProcessId;
            FlowInstanceId = copy.FlowInstanceId;
            FlowTaskId = copy.FlowTaskId;
            FlowTaskRoleId = copy.FlowTaskRoleId;
            TranslatedTitle = copy.TranslatedTitle;
            FlowRoleIds = copy.FlowRoleIds;
        }

        /// <summary>
        /// Requires Author, which is itself validated, plus FlowProcessId and FlowInstanceId. Only
        /// when all three pass does it normalize Id, Status and FlowRoleIds, writing the results
        /// back into the object.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();
            response.CheckRequiredAndValid($"{prefix}Author", Author);
            response.CheckRequired($"{prefix}FlowProcessId", FlowProcessId);
            response.CheckRequired($"{prefix}FlowInstanceId", FlowInstanceId);

            if (!response.IsError())
            {
                //ID must match the flow instance ID, because they are one-to-one
                if (Validator.IsNullOrEmpty(Id))
                {
                    Id = FlowInstanceId;
                }
                else
                {
                    // A mismatch is checked through Validator.AssertIsTrue rather than recorded on
                    // the response, which this call never receives.
                    Validator.AssertIsTrue(Id == FlowInstanceId, "FlowInstanceId", "does not match Id");
                }

                //initialize these correctly on creation, can't change later
                if ((int)Status <= 0)
                {
                    Status = MessageStatus.Draft;
                    StatusDate = DateTime.UtcNow;
                }

                // An empty set and a set containing "EMPLOYEE" are both stored as null, which the
                // NullValueHandling setting on FlowRoleIds then leaves out of the JSON.
                if (Validator.IsNullOrEmpty(FlowRoleIds))
                {
                    FlowRoleIds = null;
                }
                else
                {
                    if (FlowRoleIds.Contains("EMPLOYEE"))
                    {
                        FlowRoleIds = null;
                    }
                    return response;
                }
            }
            return response;
        }

        public override string ToString()
        {
            return $"Corporate Message ID: {Id}, FlowProcessId: {FlowProcessId}";
        }
    }

    //filter for querying messages
    public class KeywordFilter : PageFilter, IValidatable
    {
        public static string OrderByPropertyName = "Keyword";

        public string SiteId { get; set; }
        public string Keyword { get; set; }
        public ISet<string> Keywords { get; set; }

        /// <summary>
        /// Defaults to page 1, 50 items, ordered on Keyword. Page positions are switched off in
        /// both constructors and again in Validate.
        /// </summary>
        public KeywordFilter() : base(1, 50, null, new OrderBy(OrderByPropertyName, true))
        {
            SupportsPagePosition = false;
        }

        /// <summary>
        /// Takes the caller's OrderBy, but Validate later resets its property name to Keyword.
        /// </summary>
        public KeywordFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, string siteId, string keyword = null)
            : base(pageIndex, pageSize, null, orderBy)
        {
            SupportsPagePosition = false;
            SiteId = siteId;
            Keyword = keyword;
        }

        /// <summary>
        /// Hides PageFilter.Validate rather than overriding it, so a call through a
        /// PageFilter-typed reference runs only the base checks. It forces ordering back to Keyword
        /// whatever the caller chose and turns an empty Keyword into null.
        /// </summary>
        public new ValidationResponse Validate(string prefix)
        {
            SupportsPagePosition = false;
            ValidationResponse response = base.Validate(prefix);
            response.CheckRequired("SiteId", SiteId);
            if (Validator.IsNullOrEmpty(Keyword))
            {
                Keyword = null;
            }
            OrderBy.PropertyName = OrderByPropertyName;
            return response;
        }

        public override string ToString()
        {
            return string.Format("{0}; SiteId = {1}; Keyword = {2}; PageIndex = {3}", base.ToString(), SiteId, Keyword, PageIndex);
        }
    }

    //filter for querying messages
    public class CorporateMessageFilter : PageFilter, IValidatable
    {
        /// <summary>
        /// Can read CreatedDateColumn although it is declared below, because a const is fixed at
        /// compile time.
        /// </summary>
        public static OrderBy DefaultOrderBy = new OrderBy(CreatedDateColumn, false);
        public const string CreatedDateColumn = "CreatedDate";
        public const string StatusDateColumn = "StatusDate";
        public const string TitleColumn = "Title";

        public string SiteId { get; set; }
        public string ProcessId { get; set; }
        public string Title { get; set; }
        public string AuthorId { get; set; }
        public string AuthorDisplayName { get; set; }
        public string CreatedDateFrom { get; set; }
        public string CreatedDateTo { get; set; }
        public string StatusDateTo { get; set; }
        public string StatusDateFrom { get; set; }
        public MessageStatus? Status { get; set; }
        public ISet<string> Keywords { get; set; }
        public bool CanReview { get; set; }
        public int LanguageId { get; set; }
        public int FallbackLanguageId { get; set; }
        public ISet<string> UserRoleIds { get; set; }

        /// <summary>
        /// Normalizes string inputs. An empty authorId becomes null, and authorDisplayName is kept
        /// only when there is no AuthorId, so the id takes precedence. Example: authorId "" with
        /// authorDisplayName "abc" gives AuthorId null and AuthorDisplayName "abc"; authorId "u1"
        /// gives AuthorDisplayName null.
        /// </summary>
        public CorporateMessageFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, string siteId, string processId = "", MessageStatus status = MessageStatus.Unknown,
            string statusDateStartUtc = "", string statusDateEndUtc = "", string createdDateStartUtc = "", string createdDateEndUtc = "",
            string title = "", string authorId = "", string authorDisplayName = "", string keywords = "", bool canReview = false, int langId = Constants.EnUS, int fallbackLangId = Constants.EnUS)
            : base(pageIndex, pageSize, null, orderBy)
        {
            SupportsPagePosition = false;
            SiteId = siteId;
            ProcessId = processId;
            Title = title;
            AuthorId = Validator.IsNullOrEmpty(authorId) ? null : authorId;
            AuthorDisplayName = ((AuthorId == null) && !Validator.IsNullOrEmpty(authorDisplayName)) ? authorDisplayName : null;
            CreatedDateFrom = createdDateStartUtc;
            CreatedDateTo = createdDateEndUtc;
            StatusDateFrom = statusDateStartUtc;
            StatusDateTo = statusDateEndUtc;

            // Status stays null unless the given value is above zero.
            if ((int)status > 0)
            {
                Status = status;
            }
            
            // Example: "a, b,a" becomes the set {"a", "b"}; an empty part, as in "a,,b", is kept
            // as an empty string.
            if (!Validator.IsNullOrEmpty(keywords))
            {
                Keywords = keywords.Split(',').Select(k => k.Trim()).ToHashSet<string>();
            }

            CanReview = canReview;
            LanguageId = langId;
            FallbackLanguageId = fallbackLangId;            
        }

        /// <summary>
        /// Also hides PageFilter.Validate. CanReview needs UserRoleIds and allows either no Status
        /// or Review. LanguageId must be positive, while a FallbackLanguageId of zero or less
        /// becomes Constants.EnUS instead of an error.
        /// </summary>
        public new ValidationResponse Validate(string prefix)
        {
            SupportsPagePosition = false;
            ValidationResponse response = base.Validate(prefix);
            response.CheckIsTrue(!CanReview || UserRoleIds != null, $"{prefix}CanReview", "must provide user's Role IDs when searching by CanReview");
            response.CheckIsTrue(!(CanReview && Status.HasValue) || Status == MessageStatus.Review, "CanReview", "Status must be empty or 'Review'");
            response.CheckIsTrue(LanguageId > 0, "LanguageId", "Provide user's preferred language ID");
            if (FallbackLanguageId <= 0)
            {
                FallbackLanguageId = Constants.EnUS;
            }
            return response;
        }

        public override string ToString()
        {
            return string.Format("{0}; SiteId = {1}; AuthorId = {2}; PageIndex = {3}", base.ToString(), SiteId, AuthorId, PageIndex);
        }
    }

    //entity for archive use
    public class SiteAlertDelivery : IValidatable
    {
        public string SiteUrl { get; set; }
        public string ListName { get; set; }
        public string ListId { get; set; }
        public string ListItemType { get; set; }
        public string DeliveryStatus { get; set; }

        /// <summary>
        /// Normalizes while it checks: SiteUrl is trimmed and loses trailing slashes, so "a/b//"
        /// becomes "a/b", and a missing ListItemType is derived only when ListName is present.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();
            // CheckRequired returns whether the value is present, and that result gates the
            // trimming so a null SiteUrl is never dereferenced.
            if (response.CheckRequired($"{prefix}SiteUrl", SiteUrl))
            {
                //remove "/" from the end if there is any
                SiteUrl = SiteUrl.Trim().TrimEnd(new char[] { '/' });
            }
            response.CheckRequired($"{prefix}ListId", ListId);
            if (response.CheckRequired($"{prefix}ListName", ListName))
            {
                if (Validator.IsNullOrEmpty(ListItemType))
                {
                    // Underscores are escaped before spaces, so the underscores inside _x0020_ are
                    // not escaped a second time. Example: "My_List A" becomes
                    // "SP.Data.My_x005f_List_x0020_AListItem".
                    ListItemType = $"SP.Data.{ListName.Replace("_", "_x005f_").Replace(" ", "_x0020_")}ListItem";
                }
            }
            return response;
        }

        /// <summary>
        /// Equality depends on SiteUrl and ListName alone; ListId, ListItemType and DeliveryStatus
        /// are ignored, and the string comparison is case-sensitive.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is SiteAlertDelivery))
            {
                return false;
            }
            return Equals((SiteAlertDelivery)obj);
        }

        public bool Equals(SiteAlertDelivery sad)
        {
            return (sad != null) && (Validator.Nvl(SiteUrl, "x").Equals(Validator.Nvl(sad.SiteUrl, "y")) && Validator.Nvl(ListName, "x").Equals(Validator.Nvl(sad.ListName, "y")));
        }

        /// <summary>
        /// Uses the same two fields as Equals, so equal instances hash alike. Because Validate
        /// rewrites SiteUrl, validating an instance already held in a hash set changes its hash.
        /// </summary>
        public override int GetHashCode()
        {
            return Validator.Nvl(SiteUrl, "x").GetHashCode() + 3 * Validator.Nvl(ListName, "y").GetHashCode();
        }
    }
}
