/*
 * Holds an email newsletter's content and delivery settings on top of EmailNewsletterBase. A
 * newsletter is built from a NewEmailNewsletter request and later copied or updated from another
 * instance. Validate normalizes languages, texts and dates, while AddReview records reviews.
 * Status changes go through SetStatus, because the base keeps Status setters protected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.BroadcastCenter;
using Zenlatro.Common.Enums.EmailNewsletter;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
namespace Zenlatro.Common.Entities.EmailNewsletter
{
    public class EmailNewsletter : EmailNewsletterBase, IValidatable
    {

        public const uint MaxTitleLength = 80;

        public const string StartTimePropertyName = "START_TIME";
        
        public const string AuthorCommentsPropertyName = "AUTHOR_COMMENTS";
        public const string ReviewerCommentsPropertySuffix = "_REVIEW";

        public const string YesValue = "YES";
        public const string NoValue = "NO";

        public const string ContentsTemplateLanguageIdToken = "{{LanguageId}}";
        public EmailNewsletter() { }
        /// <summary>
        /// A new newsletter starts with a 90-day expiry, immediate delivery and an 80-character
        /// title limit; Title.Level receives the request's Name and language list.
        /// </summary>
        public EmailNewsletter(NewEmailNewsletter ncm, string flowInstanceId, UserBase user):base()
        {
            FlowInstanceId = flowInstanceId;
            FlowProcessId = ncm.ProcessId;
            Author = new UserBase(user);
            ExpirationDate = DateTime.UtcNow.AddDays(90);
            DeliverImmediately = true;
            Title = new TextTranslations(MaxTitleLength);
            // The list is shared with the request object, not copied.
            LanguageIds = ncm.LanguageIds;
            Title.Level(ncm.Name, LanguageIds, true);
        }

        /// <summary>
        /// Title, TextBlocks, Reviews, Extend and ContentsUrlHeaders are shared with the source by
        /// reference, so changing one of these collections in place shows in both objects.
        /// </summary>
        public EmailNewsletter(EmailNewsletter copy) : base(copy)
        {
            AuthorComments = copy.AuthorComments;
            DeliverImmediately = copy.DeliverImmediately;
            Delivery = copy.Delivery;
            ExpirationDate = copy.ExpirationDate;
            TextBlocks = copy.TextBlocks;
            RequiredRework = copy.RequiredRework;
            Reviews = copy.Reviews;
            Sender = copy.Sender;
            ReplyToEmailAddress = copy.ReplyToEmailAddress;
            Title = copy.Title;
            Extend = copy.Extend;
            ContentsUrlTemplate = copy.ContentsUrlTemplate;
            ContentsUrlHeaders = copy.ContentsUrlHeaders;
        }

        // ********************************** PROPERTIES **********************************
        public ActivityActor Sender { get; set; }
        public string ReplyToEmailAddress { get; set; }

        public TextTranslations Title { get; set; }


        public Dictionary<string, TextTranslations> TextBlocks { get; set; }

        public string ContentsUrlTemplate { get; set; }
        public Dictionary<string,string> ContentsUrlHeaders { get; set; }

        public bool DeliverImmediately { get; set; }
        public bool RequiredRework { get; set; }
        public UserRecipients Delivery { get; set; }
        public DateTime? ExpirationDate { get; set; }
        /// <summary>
        /// Generic collection properties
        /// </summary>
        public Dictionary<string, string> Extend { get; set; }

        public string AuthorComments { get; set; }

        public List<CompletedReview> Reviews { get; set; }


        // ********************************** METHODS  **********************************

        public ValidationResponse Validate(string prefix = "")
        {
            // Base errors count toward IsError below, so they also block the date defaults.
            ValidationResponse response = base.Validate(prefix);

            response.CheckRequiredAndValid(prefix + "Sender", Sender);

            // CheckRequired returns whether Title is present. The length limit is forced to 80
            // before CheckValid, so a title carrying a different limit is checked against 80.
            if (response.CheckRequired(prefix + "Title", Title))
            {
                Title.MaxTextLength = MaxTitleLength;               
                response.CheckValid(prefix + "Title", Title);
            }

            if (response.CheckRequired(prefix + "LanguageIds", LanguageIds))
            {
                // Repeated ids are dropped, so [1, 2, 2] becomes [1, 2].
                this.LanguageIds = LanguageIds.Distinct().ToList();
                if (Title != null)
                {
                    // Title is re-leveled from its first translated text over the deduplicated
                    // languages.
                    Title.Level(Title.GetFirstTranslatedText(), LanguageIds, true);
                }

                if (TextBlocks != null)
                {
                    foreach (var i in TextBlocks)
                    {
                        // Each block is checked under the prefix plus its key, and only blocks
                        // that pass are leveled.
                        if (response.CheckRequiredAndValid(prefix + i.Key, i.Value))
                        {
                            i.Value.Level(i.Value.GetFirstTranslatedText(), LanguageIds, false);
                        }
                    }
                }
            }

            // The date defaults apply only when there are no errors at all.
            if (!response.IsError())
            {
                // A missing expiry becomes 365 days from now and skips the delivery comparison. An
                // expiry at or before DeliveryDate moves to one day after delivery: delivery at T
                // with expiry at T minus 2 hours gives T plus 24 hours.
                if (ExpirationDate == null)
                {
                    ExpirationDate = DateTime.UtcNow.AddDays(365);
                }
                else if (DeliveryDate != null && ExpirationDate <= DeliveryDate)
                {
                    ExpirationDate = ((DateTime)DeliveryDate).AddDays(1);
                }
                // No delivery date means immediate delivery; this step never sets the flag to
                // false.
                if (DeliveryDate == null)
                {
                    DeliverImmediately = true;
                }
            }

            return response;
        }



        /// <summary>
        /// StatusDate is stamped with the current UTC time on every call, even when the status is
        /// unchanged.
        /// </summary>
        public void SetStatus(NewsletterStatus status)
        {
            this.Status = status;
            this.StatusDate = DateTime.UtcNow;
        }

        /// <summary>
        /// Replaces each "{{LanguageId}}" with the number, so "a/{{LanguageId}}/b" with 2 gives
        /// "a/2/b".
        /// </summary>
        public string ContentsUrlForLanguage(int langId)
        {
            return ContentsUrlTemplate.Replace(ContentsTemplateLanguageIdToken, langId.ToString());
        }

        /// <summary>
        /// The Reviews list is created on first use.
        /// </summary>
        public void AddReview(UserId user, Review review, string roleId, DateTime? openedDate)
        {
            if (this.Reviews == null)
            {
                this.Reviews = new List<CompletedReview>();
            }

            // The duration is the seconds between openedDate and now, so opened 90 seconds ago
            // gives 90; with no openedDate it is 0.
            double durationTaken = openedDate==null ? 0: DateTime.UtcNow.Subtract((DateTime)openedDate).TotalSeconds;

            this.Reviews.Add(new CompletedReview(review, new UserId(user), roleId, durationTaken));
        }

        /// <summary>
        /// Status, Author, the Flow ids, Reviews and RequiredRework are never taken from the other
        /// newsletter.
        /// </summary>
        public void Update(EmailNewsletter newsletter, bool isCopy=false)
        {
            DeliverImmediately = newsletter.DeliverImmediately;
            Keywords = newsletter.Keywords;
            TextBlocks = newsletter.TextBlocks;
            Sender = newsletter.Sender;
            ReplyToEmailAddress = newsletter.ReplyToEmailAddress;
            LanguageIds = newsletter.LanguageIds;
            Extend = newsletter.Extend;
            ContentsUrlTemplate = newsletter.ContentsUrlTemplate;
            ContentsUrlHeaders = newsletter.ContentsUrlHeaders;
            UseBcc = newsletter.UseBcc;

            // In a copy, this newsletter keeps its own title, author comments and dates.
            if (!isCopy)
            {
                Title = newsletter.Title;
                AuthorComments = newsletter.AuthorComments;
                DeliveryDate = newsletter.DeliveryDate;
                ExpirationDate = newsletter.ExpirationDate;
            }

            // A null Delivery in the other newsletter clears ours; otherwise ours is updated in
            // place and created first if missing.
            if (newsletter.Delivery == null)
            {
                Delivery = null;
            }
            else
            {
                if (Delivery == null)
                {
                    Delivery = new UserRecipients();
                }
                Delivery.Update(newsletter.Delivery);
            }
        }

        public override string ToString()
        {
            return base.ToString();
        }
    }
}
