/*
 * Records who asked for a token, from which IP, when and of what type. It has a copy constructor,
 * a required-field check whose error keys are the field names behind a caller-given prefix, and a
 * one-line text form for logs.
 */
using System;

namespace Zenlatro.Common.Entities.Audit
{
    public class SpTokenAudit
    {
        public string RequesterIp { get; set; }
        public string Requester { get; set; }
        public DateTime RequestedOn { get; set; }
        public string TokenType { get; set; }

        public SpTokenAudit()
        {
        }

        /// <summary>
        /// Copies all four fields from src, so src must not be null.
        /// </summary>
        public SpTokenAudit(SpTokenAudit src)
        {
            RequesterIp = src.RequesterIp;
            Requester = src.Requester;
            RequestedOn = src.RequestedOn;
            TokenType = src.TokenType;
        }

        public Rest.ValidationResponse Validate(string prefix)
        {
            var vr = new Rest.ValidationResponse();

            vr.CheckRequired(prefix + "RequesterIp", RequesterIp);
            vr.CheckRequired(prefix + "Requester", Requester);
            vr.CheckRequired(prefix + "RequestedOn", RequestedOn);
            vr.CheckRequired(prefix + "TokenType", TokenType);

            return vr;
        }

        public override string ToString()
        {
            return string.Format("RequesterIp:{0}, Requester:{1}, RequestedOn:{2}, TokenType:{3}", RequesterIp, Requester, RequestedOn, TokenType);
        }
    }
}
