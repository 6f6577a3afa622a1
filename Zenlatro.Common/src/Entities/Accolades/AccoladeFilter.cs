/*
 * Carries the criteria for an accolade query: a required customer and language, an optional
 * accolade type, ID set and active flag, and a row cap. Validate reports a missing or invalid
 * Customer or Language. As a side effect it pulls MaxRows back to the default when the value is
 * out of range, so callers should validate before reading MaxRows.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Accolades
{
    [DataContract]
    public class AccoladeFilter : IValidatable
    {
        /// <summary>
        /// One shared static instance, so changing it changes the default ordering for every
        /// filter.
        /// </summary>
        public static OrderBy DefaultOrderBy = new OrderBy("id", true);

        [DataMember]
        public int MaxRows { get; set; } = MaxRowsDefault;

        /// <summary>
        /// MaxRows default
        /// </summary>
        public const int MaxRowsDefault = 200;

        
        public AccoladeFilter() { }
        public AccoladeFilter(AzureCustomerIdentifier customer, string accoladeType = null, ISet<string> accoladeIds = null,
            bool? isActive = null, LanguagePreference lang = null)
        {
            this.Customer = customer;
            this.AccoladeType = accoladeType;
            this.AccoladeIds = accoladeIds;
            this.IsActive = isActive;
            // A missing language becomes a new LanguagePreference, so filters built through this
            // constructor never hold a null Language.
            this.Language = lang ?? new LanguagePreference();
        }
        
        [DataMember]
        public AzureCustomerIdentifier Customer { get; set; }

        [DataMember]
        public string AccoladeType { get; set; }

        [DataMember]
        public ISet<string> AccoladeIds { get; set; }

        [DataMember]
        public bool? IsActive { get; set; }

        [DataMember]
        public LanguagePreference Language { get; set; }


        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse response = new ValidationResponse();

            // required values
            response.CheckRequiredAndValid(prefix + "Customer", this.Customer);
            response.CheckRequiredAndValid(prefix + "Language", this.Language);

            // Out-of-range values are replaced, not rejected: -1 or 500 both become 200, while 0
            // and 200 are kept.
            if (this.MaxRows < 0 || this.MaxRows > MaxRowsDefault)
            {
                this.MaxRows = MaxRowsDefault;
            }

            return response;
        }

        public override string ToString()
        {
            return $"{base.ToString()}; {nameof(this.Customer)} = {this.Customer}; {nameof(this.AccoladeType)} = {this.AccoladeType}; " +
                $"{nameof(this.AccoladeIds)} = {this.AccoladeIds}; {nameof(this.IsActive)} = {this.IsActive}";
        }
    }
}
