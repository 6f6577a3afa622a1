/*
 * Serializable application settings: site address, image and avatar defaults, app configurations
 * grouped by language, and a set of string-valued feature settings. The constructor fills the
 * defaults, including ContentAppTypes as a comma-joined list of every AppType name. Clone makes a
 * deep copy through a binary serialize and deserialize round trip.
 */
using Zenlatro.Interchange.Core.Enums;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities
{
    [System.Serializable]
    public class ApplicationConfiguration : Entity<ApplicationConfiguration>, System.ICloneable
    {
        public ApplicationConfiguration() : base()
        {
            Apps = new Dictionary<
                string,
                 List<AppConfiguration>
            >();

            this.DefaultImagePath = "";
            this.DefaultAvatar = "/images/ak-default-user.png";
            // Enum.GetNames returns the names sorted by underlying value, so an enum with members
            // A and B yields "A,B".
            ContentAppTypes = string.Join(",", System.Enum.GetNames(typeof(AppType)));
            this.SiteAddress = "";
        }

        public string SiteAddress { get; set; }

        public string DefaultImagePath { get; set; }

        public string DefaultAvatar { get; set; }

        /// <summary>
        /// Apps application configurations stored by language.  Dictionary(LanguageCode, App List)
        /// </summary>
        public Dictionary<string, List<AppConfiguration>> Apps { get; set; }

        public string ConnectionString { get; set; }

        public string ViewSiteUrl { get; set; }

        public string SystemEmail { get; set; }

        public string DefaultMetaDataFields { get; set; }

        public string AdministratorGroup { get; set; }

        public string ContentAppTypes { get; set; }

        public string MultilingualContentModeEnabled { get; set; }

        public string MultilingualFeatureKeyEnabled { get; set; }

        public string UseListsAsMultilingual { get; set; }

        public string UpgradeFrom48 { get; set; }

        public string MachineTranslatorKey { get; set; }

        public string AppManagerThemeKey { get; set; }

        /// <summary>
        /// Unlike the shallow Clone of the other entities, this also copies the Apps dictionary and
        /// its lists, so edits to the clone do not reach the original. Every object referenced from
        /// here must be serializable, or Serialize throws.
        /// </summary>
        public object Clone()
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf =
                    new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                bf.Serialize(ms, this);
                // Rewinds the stream to its start; otherwise Deserialize would begin reading at
                // the end of the written data.
                ms.Position = 0;
                return bf.Deserialize(ms);
            }
        }

    }
}
