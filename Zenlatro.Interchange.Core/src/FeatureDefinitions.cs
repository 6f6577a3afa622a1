using Zenlatro.Common;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Zenlatro.Interchange.Core
{
    /// <summary>
    /// Data contract for feature control.
    /// </summary>
    [Serializable]
    [DataContract]
    public class FeatureDefinitions
    {
        readonly object _lock = false;

        static List<string> VariationFields = new List<string>();

        /// <summary>
        /// Period in days
        /// </summary>
        static int GracePeriodDays = 9;

        /// <summary>
        /// Number of days when countdown will start
        /// </summary>
        static int CountdownStartDays = 30;

        static FeatureDefinitions()
        {
            VariationFields.AddRange(AppSettings.LanguageVariationFields);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public FeatureDefinitions() : this("")
        {
            TraceEvents.Log.Debug($"FeatureDefinitions.ctor(1)");
        }

        /// <summary>
        /// Gets number of days that remains for license expiration.
        /// </summary>
        [DataMember]
        public double RemainingDaysForExpiration { get; } = -1;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="featureActivationKey">key for the feature.</param>
        public FeatureDefinitions(string featureActivationKey)
        {
            ErrroMessages = new List<ErrorMessage>();
            LanguageVariationEnabled = false;

            TraceEvents.Log.Debug($"FeatureDefinitions.ctor(2) => FeatureKey = {!string.IsNullOrWhiteSpace(featureActivationKey)}");

            if (string.IsNullOrEmpty(featureActivationKey))
            {
                ErrroMessages.Add(new ErrorMessage("Feature activation key is empty."));
                return;
            }

            var keyParts = featureActivationKey.Split('~');
            if (keyParts.Length != 2)
            {
                ErrroMessages.Add(new ErrorMessage("Invalid key parts."));
                return;
            }

            try
            {
                var contents = Encoding.UTF8.GetString(Convert.FromBase64String(keyParts[1]));
                dynamic deserializedContents = JsonConvert.DeserializeObject(contents);
                contents = Decrypt(deserializedContents.PK.ToString(), deserializedContents.K.ToString());

                if (string.IsNullOrEmpty(contents))
                {
                    ErrroMessages.Add(new ErrorMessage("Decryption failed."));
                    return;
                }

                deserializedContents = JsonConvert.DeserializeObject(contents);
                var url = AppManager.HttpUtility.Url;
                var requestDomain = url.DnsSafeHost.ToLower();
                var requestPort = url.Port;
                switch (requestPort)
                {
                    case 443:
                    case 80:
                        break;

                    default:
                        requestDomain = $"{requestDomain}:{requestPort}";
                        break;
                }

                Expires = Convert.ToDateTime(deserializedContents.E.ToString());
                RemainingDaysForExpiration = (Expires - Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"))).Days;

                //compare the domain in the uat and production
                if (deserializedContents.D.ToString().ToLower() != requestDomain)
                {
                    ErrroMessages.Add(new ErrorMessage("Domain not matched."));
                    return;
                }

                IsExpired = Expires < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                if (IsExpired)
                {
                    ErrroMessages.Add(new ErrorMessage("License expired."));

                    // If license has expired yet the days it has elapset does not cross grace period
                    // then set grace period = true and continue.
                    if (Expires.AddDays(GracePeriodDays) > Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd")))
                    {
                        RemainingDaysForExpiration = RemainingDaysForExpiration + GracePeriodDays;
                        ErrroMessages.Add(new ErrorMessage("Grace period expired."));
                        IsInGracePeriod = true;
                    }
                    else
                    {                        
                        return;
                    }
                }
                
                this.IsValid = true;
                if (!string.IsNullOrEmpty(deserializedContents.F.ToString()))
                {
                    ActivatedFeatures = Serializer.JsonDeserialize<Dictionary<string, string>>(deserializedContents.F.ToString());

                    string featureState;
                    if (ActivatedFeatures.TryGetValue("M", out featureState))
                    {
                        LanguageVariationEnabled = featureState == "1";
                    }

                    if (ActivatedFeatures.TryGetValue("W", out featureState))
                    {
                        WorkspaceEnabled = featureState == "1";
                    }

                    if (ActivatedFeatures.TryGetValue("P", out featureState))
                    {
                        PersonaEnabled = featureState == "1";
                    }

                    if (ActivatedFeatures.TryGetValue("A", out featureState))
                    {
                        ActivityStreamEnabled = featureState == "1";
                    }

                    if (ActivatedFeatures.TryGetValue("S", out featureState))
                    {
                        SocialEnabled = featureState == "1";
                    }

                    if (ActivatedFeatures.TryGetValue("O", out featureState))
                    {
                        OptimizerEnabled = featureState == "1";
                    }
                }

                //Type LicenseType
                LicenseType = deserializedContents.T.ToString() == "T" ? LicenseType.Trial : LicenseType.Standard;
            }
            catch (Exception ex)
            {
                ErrroMessages.Add(new ErrorMessage(ex.Message));
                TraceEvents.Log.Error(ex);
            }
        }

        /// <summary>
        /// Language fields list.
        /// </summary>
        [DataMember]
        public List<string> LanguageVariationFields
        {
            get
            {
                return LanguageVariationEnabled ? VariationFields : new List<string>();
            }
        }

        [DataMember]
        public List<string> LanguageNeutralList
        {
            get
            {
                string key = Zenlatro.Interchange.Core.InterChangeKeys.GetWithNoLanguage
                    ("feature-langneutrallists", Zenlatro.Interchange.Core.Utilities.CoreUtility.GetPipedSiteIdWebId());

                var languageNeutralLists = AppManager.Caching.Get<List<string>>(key, false);

                if (languageNeutralLists == null)
                {
                    lock (_lock)
                    {
                        languageNeutralLists = AppManager.Caching.Get<List<string>>(key, false);
                        if (languageNeutralLists == null)
                        {
                            TraceEvents.Log.Debug("FeatureDefinitions.LanguageNeutralList(1) => key == " + key + " => " + Newtonsoft.Json.JsonConvert.SerializeObject(languageNeutralLists));
                            var configurationService = ObjectFactory.Resolve<IConfigurationService>();
                            languageNeutralLists = configurationService.GetLanguageNeutralLists();
                            AppManager.Caching.Add(key, languageNeutralLists, false);
                            TraceEvents.Log.Debug("FeatureDefinitions.LanguageNeutralList(2) => key == " + key + " => " + Newtonsoft.Json.JsonConvert.SerializeObject(languageNeutralLists));
                        }
                    }
                }

                TraceEvents.Log.Debug("FeatureDefinitions.LanguageNeutralList(3) => key == " + key + " => " + Newtonsoft.Json.JsonConvert.SerializeObject(languageNeutralLists));
                return languageNeutralLists;
            }
        }

        /// <summary>
        /// Gets a value indicating whether multi-language feature is enable or disabled for the search instance.
        /// </summary>
        [DataMember]
        public bool LanguageVariationEnabled { get; }

        /// <summary>
        /// Gets a value indicating whether the workspace is enable or disabled for this instance.
        /// </summary>
        [DataMember]
        public bool WorkspaceEnabled { get; }

        /// <summary>
        /// Gets a value indicating whether the persona is enable or disabled for this instance.
        /// </summary>
        [DataMember]
        public bool PersonaEnabled { get; }

        /// <summary>
        /// Gets a value indicating whether the activity stream is enable or disabled for this instance.
        /// </summary>
        [DataMember]
        public bool ActivityStreamEnabled { get; }

        /// <summary>
        /// Gets a value indicating whether the social is enable or disabled for this instance.
        /// </summary>
        [DataMember]
        public bool SocialEnabled { get; }

        /// <summary>
        /// Gets a value indicating whether the optimizer is enable or disabled for this instance.
        /// </summary>
        [DataMember]
        public bool OptimizerEnabled { get; }

        /// <summary>
        /// Gets expiration date of the license in yyyy-mm-dd format.
        /// </summary>
        [DataMember]
        public DateTime Expires { get; }

        /// <summary>
        /// Get a value indicadting whether the licence has been expired or not.
        /// </summary>
        [DataMember]
        public bool IsExpired { get; }

        /// <summary>
        /// Get a value indicating whether the licesnse is valid or not.
        /// </summary>
        [DataMember]
        public bool IsValid { get; }

        /// <summary>
        /// Gets a value indicating whether the license has been expired but it is within grace period(of 9 days).
        /// </summary>
        [DataMember]
        public bool IsInGracePeriod { get; }

        /// <summary>
        /// A condition that should prevent any operation as whole.
        /// </summary>
        [DataMember]
        public bool LockDownFeatures
        {
            get { return IsExpired && !IsInGracePeriod; }
        }

        /// <summary>
        /// Gets a value indicating whether license type is Trail/ Paid.
        /// </summary>
        [DataMember]
        public LicenseType LicenseType { get; }

        /// <summary>
        /// Gets error messages.
        /// </summary>
        [DataMember]
        public List<ErrorMessage> ErrroMessages { get; set; }

        /// <summary>
        /// Gets activated features.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> ActivatedFeatures { get; }

        /// <summary>
        /// Performs decryption.
        /// </summary>
        /// <param name="key"> encrption key</param>
        /// <param name="keyInfo">info for the encrypted key.</param>
        /// <returns></returns>
        internal static string Decrypt(string key, string keyInfo)
        {
            CspParameters cspParam = new CspParameters { ProviderType = 1 };
            using (var decryptor = new RSACryptoServiceProvider(AppSettings.DwKeySize, cspParam))
            {
                decryptor.FromXmlString(key);
                var decrypted = decryptor.Decrypt(Convert.FromBase64String(keyInfo), true);
                return CommonUtility.GetString(decrypted);
            }
        }
    }
}
