using System;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.Audit
{
    public class SasUriAudit : IValidatable
    {
        public SasUriAudit()
        {
        }

        /// <summary>
        /// Copies every audited field from the source.
        /// </summary>
        public SasUriAudit(SasUriAudit src)
        {
            this.CustomerIp = src.CustomerIp;
            this.Requester = src.Requester;
            this.RequestedOn = src.RequestedOn;
            this.DurationMinutes = src.DurationMinutes;
            this.StorageLocation = src.StorageLocation;
        }

        /// <summary>
        /// IP of the customer requesting the SAS URI
        /// </summary>
        public string CustomerIp { get; set; }

        /// <summary>
        /// Name of the Customer requesting the SAS URI
        /// </summary>
        public string Requester { get; set; }

        /// <summary>
        /// Time that the url was created
        /// </summary>
        public DateTime RequestedOn { get; set; }

        /// <summary>
        /// Number of minutes from the creation before the SAS URI expires 
        /// </summary>
        public int DurationMinutes { get; set; }

        /// <summary>
        /// The blob/file that the shared access URI is referencing as in customer/site/entityType/id where appropriate
        /// </summary>
        public string StorageLocation { get; set; }

        /// <summary>
        /// This takes the same form as the other audit validation, with a prefix the caller must
        /// supply.
        /// </summary>
        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse response = new ValidationResponse();
            response.CheckRequired(prefix + "CustomerIp", CustomerIp, false);
            response.CheckRequired(prefix + "Requester", Requester, false);
            response.CheckRequired(prefix + "RequestedOn", RequestedOn);
            // An int can never be null, so whether zero minutes fails depends on CheckRequired.
            response.CheckRequired(prefix + "DurationMinutes", DurationMinutes);
            response.CheckRequired(prefix + "StorageLocation", StorageLocation, false);
            return response;
        }

        public override string ToString()
        {
            // StorageLocation is left out of this text.
            return string.Format("CustomerIp:{0}, Requester:{1}, RequestedOn:{2}, DurationMinutes:{3}", this.CustomerIp, this.Requester, this.RequestedOn, this.DurationMinutes);
        }
    }
}
