/*
 * Carries the criteria for a recognition query: a required customer and language, a category ID or
 * a set of recognition IDs, optional search text and active flag, and a row cap. Validate reports
 * missing fields and demands at least one of CategoryId and RecognitionIds. It also clamps MaxRows
 * to the 200 default when the value falls outside 0 to 200.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Accolades
{
    [DataContract]
    public class RecognitionFilter : IValidatable
    {
        public static OrderBy DefaultOrderBy = new OrderBy("id", true);

        [DataMember]
        public int MaxRows { get; set; } = MaxRowsDefault;
        
        public RecognitionFilter() { }
        /// <summary>
        /// RecognitionIds has no constructor parameter and must be set through its property; a null
        /// lang becomes a new LanguagePreference.
        /// </summary>
        public RecognitionFilter(AzureCustomerIdentifier customer, string categoryId, string searchText = null, bool? isActive = null,
            LanguagePreference lang = null)
        {
            this.Customer = customer;
            this.CategoryId = categoryId;
            this.SearchText = searchText;
            this.IsActive = isActive;
            this.Language = lang ?? new LanguagePreference();
        }

        [DataMember]
        public AzureCustomerIdentifier Customer { get; set; }

        [DataMember]
        public string CategoryId { get; set; }

        [DataMember]
        public ISet<string> RecognitionIds { get; set; }

        [DataMember]
        public bool? IsActive { get; set; }

        [DataMember]
        public string SearchText { get; set; }


        [DataMember]
        public LanguagePreference Language { get; set; }


        /// <summary>
        /// MaxRows default
        /// </summary>
        public const int MaxRowsDefault = 200;

        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse response = new ValidationResponse();

            // required values
            response.CheckRequiredAndValid(prefix + "Customer", this.Customer);
            // Either selector is enough: a filter with only RecognitionIds and no CategoryId
            // passes, and the error is reported only when both are null or empty.
            response.CheckIsTrue(!Validator.IsNullOrEmpty(this.CategoryId, false) ||
                !Validator.IsNullOrEmpty(this.RecognitionIds), "CategoryId or RecognitionIds", "is required");
            response.CheckRequiredAndValid(prefix + "Language", this.Language);

            // Clamps instead of rejecting: 1000 becomes 200 and -5 becomes 200, while 50 is kept.
            if (this.MaxRows < 0 || this.MaxRows > MaxRowsDefault)
            {
                this.MaxRows = MaxRowsDefault;
            }
         
            return response;
        }

        public override string ToString()
        {
            return $"{base.ToString()}; {nameof(this.Customer)} = {this.Customer}; {nameof(this.CategoryId)} = {this.CategoryId}; " +
                $"{nameof(this.RecognitionIds)} = {this.RecognitionIds}; {nameof(this.IsActive)} = {this.IsActive}; {nameof(this.SearchText)} = {this.SearchText}";
        }
    }
}
