using System;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Entities.Rest;


namespace Zenlatro.Common.Entities.Audit
{
    public class AccessTokenAudit
    {
        public AccessTokenAudit()
        {
        }

        /// <summary>
        /// Copies every audited field from the source.
        /// </summary>
        public AccessTokenAudit(AccessTokenAudit src)
        {
            this.RequesterIp = src.RequesterIp;
            this.Requester = src.Requester;
            this.RequestedOn = src.RequestedOn;
            this.TokenType = src.TokenType;
      
        }

        /// <summary>
        /// IP of the person or system that requested the access token
        /// </summary>
        public string RequesterIp { get; set; }

        /// <summary>
        /// Name of the person or system that requested the access token
        /// </summary>
        public string Requester { get; set; }

        /// <summary>
        /// Time that the access token was requested
        /// </summary>
        public DateTime RequestedOn { get; set; }

        /// <summary>
        /// Client or Admin token request
        /// </summary>
        public string TokenType { get; set; }

        /// <summary>
        /// There is no default prefix, unlike Review, so callers must pass one.
        /// </summary>
        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse response = new ValidationResponse();
            response.CheckRequired(prefix + "RequesterIp", RequesterIp, false);
            response.CheckRequired(prefix + "Requester",  Requester, false);
            // A DateTime is a value type and can never be null, so this check depends on how
            // CheckRequired treats a default value.
            response.CheckRequired(prefix + "RequestedOn",  RequestedOn);
            response.CheckRequired(prefix + "TokenType",  TokenType, false);
            return response;
        }

        public override string ToString()
        {
            return string.Format("RequesterIp:{0}, Requester:{1}, RequestedOn:{2}, TokenType:{3}", this.RequesterIp, this.Requester, this.RequestedOn, this.TokenType);
        }
    }
}
