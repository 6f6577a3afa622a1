/*
 * Records one accolade given to one user: which accolade and type, who received it, who gave it,
 * when, and why. Validate checks those fields and, once they pass, rejects self-recognition and
 * assigns a GUID Id if none was supplied. UserAccoladeRecipient extends the record with the
 * accolade's name, description, image and URL for display.
 */
using System;
using System.Runtime.Serialization;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.Accolades
{
    [DataContract]
    public class AccoladeRecipient : IValidatable
    {
        /// <summary>
        /// Set to the current UTC time when the object is constructed; the copy constructor then
        /// overwrites it with the source's date.
        /// </summary>
        [DataMember]
        public DateTime GivenDate { get; set; } = DateTime.UtcNow;

        public AccoladeRecipient()
        {
        }

        /// <summary>
        /// Assigns each property from src, so Recipient, GivenBy and Justification end up as the
        /// same object instances as in src.
        /// </summary>
        public AccoladeRecipient(AccoladeRecipient src)
        {
            this.Id = src.Id;
            this.AccoladeType = src.AccoladeType;
            this.AccoladeId = src.AccoladeId;
            this.Recipient = src.Recipient;
            this.GivenDate = src.GivenDate;
            this.GivenBy = src.GivenBy;
            this.Justification = src.Justification;
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string AccoladeId { get; set; }

        [DataMember]
        public string AccoladeType { get; set; }

        [DataMember]
        public UserBase Recipient { get; set; }

        [DataMember]
        public UserId GivenBy { get; set; }

        [DataMember]
        public MultilingualText Justification { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();

            // required values
            response.CheckIsTrue(Accolade.IsValidAccoladeType(this.AccoladeType), prefix + "AccoladeType", $"'{AccoladeType}' is not supported");
            response.CheckRequired(prefix + "AccoladeId", this.AccoladeId, false);
            response.CheckRequiredAndValid(prefix + "GivenBy", this.GivenBy);
            response.CheckRequiredAndValid(prefix + "Recipient", this.Recipient);
            response.CheckRequiredAndValid(prefix + "Justification", this.Justification);

            // The Id comparison dereferences GivenBy and Recipient, so it runs only after the
            // required checks have passed; an object that fails those checks also keeps an empty
            // Id unassigned.
            if (!response.IsError())
            {
                response.CheckIsFalse(this.GivenBy.Id.Equals(Recipient.Id), "Recipient", "can't recognize yourself", ValidationStatus.FromHttpStatusCode(422));

                // assign a new id if it was not assigned
                if (Validator.IsNullOrEmpty(this.Id, false))
                {
                    this.Id = Guid.NewGuid().ToString();
                }
            }

            return response;
        }
    }

    [DataContract]
    public class UserAccoladeRecipient : AccoladeRecipient
    {
        public UserAccoladeRecipient()
            :base()
        {
        }

        public UserAccoladeRecipient(AccoladeRecipient arr)
            :base(arr)
        {
        }

        /// <summary>
        /// Takes the recipient data from arr and the display fields from ur's Name, Description,
        /// Image and Url.
        /// </summary>
        public UserAccoladeRecipient(AccoladeRecipient arr, UserAccolade ur)
            : base(arr)
        {
            this.AccoladeName = ur.Name;
            this.AccoladeDescription = ur.Description;
            this.AccoladeImage = ur.Image;
            this.AccoladeUrl = ur.Url;
        }

        [DataMember]
        public string AccoladeName { get; set; }

        [DataMember]
        public string AccoladeDescription { get; set; }

        [DataMember]
        public Icon AccoladeImage { get; set; }

        [DataMember]
        public string AccoladeUrl { get; set; }

    }
}
