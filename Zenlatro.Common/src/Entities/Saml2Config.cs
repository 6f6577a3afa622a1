/*
 * SAML 2 settings covering service-provider and identity-provider endpoints and the signing
 * certificate.
 */
using System;

namespace Zenlatro.Common.Entities
{
    [Serializable]
    public class Saml2Config : ICloneable
    {
        public string SpEntityId { get; set; }
        public string IdpEntityId { get; set; }
        public string IdpRedirectSignOnService { get; set; }
        public string IdpLogoutService { get; set; }
        public string IdpSigningCertificate { get; set; }
        /// <summary>
        /// MemberwiseClone copies each string reference. Strings are immutable, so the copy can be
        /// changed independently of the source.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
