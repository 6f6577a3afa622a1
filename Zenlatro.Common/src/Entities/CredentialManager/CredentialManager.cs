/*
 * Holds one credential record: site URL, credential id and type, data, public and private keys,
 * certificate content and password, and optional expiry. The copy constructor copies every field,
 * Id and SiteUrl included. Update copies every field except those two.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;

namespace Zenlatro.Common.Entities.CredentialManager
{
    public class CredentialManager : IValidatable
    {
        /// <summary>
        /// Each new instance gets its own GUID; the copy constructor overwrites it with the
        /// source's Id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public CredentialManager() { }
        public CredentialManager(CredentialManager src)
        {
            this.Id = src.Id;
            this.CredentialId = src.CredentialId;
            this.SiteUrl = src.SiteUrl;
            this.CredentialType = src.CredentialType;
            this.Data = src.Data;
            this.PrivateKey = src.PrivateKey;
            this.PublicKey = src.PublicKey;
            this.CertificateContent = src.CertificateContent;
            this.CertificatePassword = src.CertificatePassword;
            this.ExpiresOn = src.ExpiresOn;
        }

        #region Azure Properties
        public string SiteUrl { get; set; }
        public string CredentialId { get; set; }
        public string CredentialType { get; set; }
        public string Data { get; set; }
        public string PrivateKey { get; set; }
        public string PublicKey { get; set; }
        public string CertificateContent { get; set; }
        public string CertificatePassword { get; set; }
        public DateTime? ExpiresOn { get; set; }
        #endregion
        #region Methods
        /// <summary>
        /// Always returns an empty response, so this type on its own never reports a validation
        /// error.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            return new ValidationResponse();
        }
        /// <summary>
        /// Id and SiteUrl keep their current values; all other fields are overwritten, including
        /// with nulls.
        /// </summary>
        public void Update(CredentialManager copy)
        {
            CredentialId = copy.CredentialId;
            CredentialType = copy.CredentialType;
            Data = copy.Data;
            PrivateKey = copy.PrivateKey;
            PublicKey = copy.PublicKey;
            CertificateContent = copy.CertificateContent;
            CertificatePassword = copy.CertificatePassword;
            ExpiresOn = copy.ExpiresOn;
        }
        /// <summary>
        /// Shows only Id, never the keys, certificate or password.
        /// </summary>
        public override string ToString()
        {
            return "Id = " + Id + ";";
        }

        #endregion
    }
}
