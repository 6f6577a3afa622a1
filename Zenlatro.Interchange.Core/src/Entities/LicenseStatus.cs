/*
 * Read-only snapshot of license state, copied from a FeatureDefinitions object at construction.
 * Each stored property is get-only, so its value is fixed once the constructor returns.
 * LockDownFeatures is computed on each read rather than stored.
 */
using Zenlatro.Interchange.Core.Entities;
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities
{
    [Serializable]
    [DataContract]
    public class LicenseStatus
    {
        /// <summary>
        /// IgnoreDataMember keeps this flag out of data-contract output, while it stays readable in
        /// code.
        /// </summary>
        [IgnoreDataMember]
        public bool WorkspaceEnabled { get; }

        [DataMember]
        public bool PersonaEnabled { get; }
        [DataMember]
        public bool ActivityStreamEnabled { get; }
        [DataMember]
        public bool SocialEnabled { get; }
        [DataMember]
        public bool OptimizerEnabled { get; }

        [DataMember]
        public bool LockDownFeatures
        {
            get
            {
                // True only when the license is expired and not in grace. Expired and in grace
                // gives false, expired and out of grace gives true, and not expired gives false
                // whatever the grace flag says.
                return IsExpired && !IsInGracePeriod;
            }
        }

        [DataMember]
        public DateTime Expires { get; }
        [DataMember]
        public bool IsExpired { get; }
        [DataMember]
        public bool IsValid { get; }
        [DataMember]
        public bool IsInGracePeriod { get; }

        [DataMember]
        public double RemainingDaysForExpiration { get; }

        /// <summary>
        /// Copies each value verbatim. featureDefinitions must not be null, or the first read
        /// throws NullReferenceException.
        /// </summary>
        public LicenseStatus(FeatureDefinitions featureDefinitions)
        {
            WorkspaceEnabled = featureDefinitions.WorkspaceEnabled;
            PersonaEnabled = featureDefinitions.PersonaEnabled;
            SocialEnabled = featureDefinitions.SocialEnabled;
            ActivityStreamEnabled = featureDefinitions.ActivityStreamEnabled;
            Expires = featureDefinitions.Expires;
            IsExpired = featureDefinitions.IsExpired;
            IsValid = featureDefinitions.IsValid;
            IsInGracePeriod = featureDefinitions.IsInGracePeriod;
            RemainingDaysForExpiration = featureDefinitions.RemainingDaysForExpiration;
        }
    }
}
