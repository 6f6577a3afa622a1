using System;

namespace Zenlatro.Interchange.Core.Entities
{
    /// <summary>
    /// LanguageVariation Class
    /// </summary>
    [Serializable]
    public class LanguageVariation
    {
        #region Class Properties
        /// <summary>
        /// Variation ID of the Item
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Analytics  ID of the Item
        /// </summary>
        public int AkId { get; set; }

        /// <summary>
        /// Analytics Languagea ID 
        /// </summary>
        public int AkLanguageId { get; set; }

        /// <summary>
        /// Analytics Language Code 
        /// </summary>
        public string AkLanguageCode { get; set; }
        #endregion Class Properties
    }
}
