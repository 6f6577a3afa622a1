/*
 * Defines the list-view shapes for awards and nominees and the paged filters that query awards and
 * accolade recipients. PageableAward and PageableAwardNominee are flat rows with counts for paged
 * results. AwardFilter and AccoladeRecipientFilter extend PageFilter and default to page 1 of 10
 * rows. Both turn off SupportsPagePosition and add a required customer and language to the base
 * page validation. PageLayout describes an award page as a column layout plus positioned, ordered
 * sections of translated content.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Accolades;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Accolades
{
    /// <summary>
    /// Summary row for one award in a paged list, with last-modified and last-given times and
    /// pending nomination and nominee counts.
    /// </summary>
    [DataContract]
    public class PageableAward
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public String Name { get; set; }

        [DataMember]
        public String Description { get; set; }

        [DataMember]
        public Icon Image { get; set; }

        [DataMember]
        public AwardStatus Status { get; set; }

        [DataMember]
        public DateRange NominationDateRange { get; set; }

        [DataMember]
        public PunchClockEntry LastModified { get; set; }
        
        [DataMember]
        public DateTime? LastGivenDate { get; set; }

        [DataMember]
        public uint PendingNominationCount { get; set; }

        [DataMember]
        public uint PendingNomineeCount { get; set; }

        [DataMember]
        public List<string> Reviews { get; set; }

        /// <summary>
        /// Owners is a set of UserBase, so whether two owners count as duplicates depends on
        /// UserBase's equality.
        /// </summary>
        [DataMember]
        public ISet<UserBase> Owners { get; set; }
        public PageableAward()
        {
        }
    }

    [DataContract]
    public class AwardFilter : PageFilter, IValidatable
    {
        /// <summary>
        /// Text form of the default ordering, built with nameof so a rename of Award.Status carries
        /// through to "Status|true".
        /// </summary>
        public static string DefaultOrderByValue = $"{nameof(Award.Status)}|true";
        public static OrderBy DefaultOrderBy = new OrderBy(nameof(Award.Status), true);

        /// <summary>
        /// Page 1 with 10 rows, ordered by Status, with page-position support switched off for
        /// award queries.
        /// </summary>
        public AwardFilter() : base(1, 10, null, DefaultOrderBy)
        {
            this.SupportsPagePosition = false;
        }

        /// <summary>
        /// The date bounds are kept as the strings given and nothing here parses them. Unlike
        /// AccoladeRecipientFilter, a null lang is not replaced with a default.
        /// </summary>
        public AwardFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, AzureCustomerIdentifier customer, LanguagePreference lang,
            ISet<int> statuses, string name,
            string lastModifiedDateFromUtc, string lastModifiedDateToUtc, 
            string nominationStartDateRangeFromUtc, string nominationStartDateRangeToUtc,
            string nominationEndDateRangeFromUtc, string nominationEndDateRangeToUtc)
            : base(pageIndex, pageSize, null, orderBy)
        {
            this.SupportsPagePosition = false;
            this.Customer = customer;
            this.Language = lang;
            this.Statuses = statuses;
            this.Name = name;
            this.LastModifiedDateFromUtc = lastModifiedDateFromUtc;
            this.LastModifiedDateToUtc = lastModifiedDateToUtc;
            this.NominationStartDateRangeFromUtc = nominationStartDateRangeFromUtc;
            this.NominationStartDateRangeToUtc = nominationStartDateRangeToUtc;
            this.NominationEndDateRangeFromUtc = nominationEndDateRangeFromUtc;
            this.NominationEndDateRangeToUtc = nominationEndDateRangeToUtc;            
        }

        [DataMember]
        public AzureCustomerIdentifier Customer { get; set; }

        [DataMember]
        public ISet<int> Statuses { get; set; }

        [DataMember]
        public string Name { get; set; }
        
        [DataMember]
        public string LastModifiedDateFromUtc { get; set; }
        
        [DataMember]
        public string LastModifiedDateToUtc { get; set; }
        
        [DataMember]
        public string NominationStartDateRangeFromUtc { get; set; }
        
        [DataMember]
        public string NominationStartDateRangeToUtc { get; set; }
        
        [DataMember]
        public string NominationEndDateRangeFromUtc { get; set; }
        
        [DataMember]
        public string NominationEndDateRangeToUtc { get; set; }

        [DataMember]
        public LanguagePreference Language { get; set; }
        
        /// <summary>
        /// Hides rather than overrides the base method, so a PageFilter-typed reference runs only
        /// the base checks. IValidatable calls reach this version because the class re-lists that
        /// interface.
        /// </summary>
        public new ValidationResponse Validate(string prefix)
        {
            ValidationResponse response = base.Validate(prefix);

            response.CheckRequiredAndValid(prefix + nameof(this.Customer), this.Customer);
            response.CheckRequiredAndValid(prefix + nameof(this.Language), this.Language);

            return response;
        }

        public override string ToString()
        {
            return $"{base.ToString()}; {nameof(this.Customer)} = {this.Customer}";
        }

    }


    [DataContract]
    public class AccoladeRecipientFilter : PageFilter
    {
        /// <summary>
        /// Object and text forms of the default ordering on GivenDate, built with nameof so
        /// renaming the property updates both.
        /// </summary>
        public static OrderBy DefaultOrderBy = new OrderBy(nameof(AccoladeRecipient.GivenDate), true);
        public static string DefaultOrderByValue = $"{nameof(AccoladeRecipient.GivenDate)}|false";

        public AccoladeRecipientFilter() : base(1, 10, null, DefaultOrderBy)
        {
            this.SupportsPagePosition = false;
        }

        public AccoladeRecipientFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy,
            AzureCustomerIdentifier customer, LanguagePreference lang, ISet<string> recipientIds, ISet<string> accoladeIds, string accoladeType,
            ISet<string> givenByIds, string givenDateFromUtc, string givenDateToUtc) : base(pageIndex, pageSize, null, orderBy)
        {
            this.SupportsPagePosition = false;
            this.Customer = customer;
            this.RecipientIds = recipientIds;
            this.AccoladeIds = accoladeIds;
            this.AccoladeType = accoladeType;
            this.GivenByIds = givenByIds;
            this.GivenDateFromUtc = givenDateFromUtc;
            this.GivenDateToUtc = givenDateToUtc;
            this.Language = lang ?? new LanguagePreference();
            // The base constructor received the caller's orderBy; a null one is then replaced with
            // the GivenDate default here.
            if (orderBy == null)
            {
                this.OrderBy = AccoladeRecipientFilter.DefaultOrderBy;
            }
        }

        [DataMember]
        public AzureCustomerIdentifier Customer { get; set; }

        [DataMember]
        public ISet<string> RecipientIds { get; set; }
        
        // Award Id or Recognition Id
        [DataMember]
        public ISet<string> AccoladeIds { get; set; }

        // Award or Recognition, etc.
        [DataMember]
        public string AccoladeType { get; set; }
        
        [DataMember]
        public ISet<string> GivenByIds { get; set; }

        [DataMember]
        public string GivenDateFromUtc { get; set; }
        
        [DataMember]
        public string GivenDateToUtc { get; set; }

        [DataMember]
        public LanguagePreference Language { get; set; }

        /// <summary>
        /// Resets SupportsPagePosition before the base validation, so a value changed after
        /// construction, e.g. by deserialization, cannot turn position paging back on. This method
        /// overrides, so it also runs through PageFilter references.
        /// </summary>
        public override ValidationResponse Validate(string prefix)
        {
            this.SupportsPagePosition = false;

            ValidationResponse response = base.Validate(prefix);

            response.CheckRequiredAndValid(nameof(this.Customer), this.Customer);
            response.CheckRequiredAndValid(nameof(this.Language), this.Language);

            return response;
        }


        public override string ToString()
        {
            // Logs only the sizes of the ID sets, with 0 for a null set, rather than their
            // contents.
            return
                $"{base.ToString()}; {nameof(this.Customer)} = {this.Customer}; " +
                $"{nameof(this.RecipientIds)} = {this.RecipientIds?.Count ?? 0}; " +
                $"{nameof(this.AccoladeIds)} = {this.AccoladeIds?.Count ?? 0}; " +
                $"{nameof(this.AccoladeType)} = {this.AccoladeType}, " +
                $"{nameof(this.GivenByIds)} = {this.GivenByIds?.Count ?? 0}; " +
                $"{nameof(this.GivenDateFromUtc)} = {this.GivenDateFromUtc}, " +
                $"{nameof(this.GivenDateToUtc)} = {this.GivenDateToUtc}";
        }
    }

    /// <summary>
    /// One nominee's row in an award's nomination list, with a status and a nomination count.
    /// </summary>
    [DataContract]
    public class PageableAwardNominee
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string AwardId { get; set; }

        [DataMember]
        public UserBase Nominee { get; set; }

        [DataMember]
        public string NominationDateRangeId { get; set; }

        [DataMember]
        public AwardNominationStatus Status { get; set; }

        [DataMember]
        public uint NominationCount { get; set; }

    }

    /// <summary>
    /// Page structure as a column layout value and a list of sections; each section has an ID,
    /// translated content, and separate Position and Order numbers.
    /// </summary>
    [DataContract]
    public class PageLayout
    {
        [DataMember]
        public ushort ColumnLayout { get; set; }

        [DataMember]
        public List<PageLayoutSection> Sections { get; set; }

        [DataContract]
        public class PageLayoutSection
        {
            [DataMember]
            public string Id { get; set; }

            [DataMember]
            public TextTranslations Content { get; set; }

            [DataMember]
            public ushort Position { get; set; }

            [DataMember]
            public ushort Order { get; set; }
        }
    }
}
