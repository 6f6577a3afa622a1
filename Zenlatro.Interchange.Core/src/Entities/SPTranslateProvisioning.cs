/*
 * Serializable shapes for translation work. CheckItems names a list, languages, options and an
 * item id, plus fields that each report whether they exist. TranslateFields is a data-contract
 * triple of title, value and item id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities
{
    #region CheckItemsUpdated  
    [Serializable]
    public class CheckItems
    {
        public List<CheckItemsField> Items { get; set; }
        public string ListName { get; set; }
        /// <summary>
        /// Language ids are held in one string rather than a list.
        /// </summary>
        public string LanguagesId { get; set; }
        public bool autoTranslate { get; set; }
        public bool appendLanguageCode { get; set; }
        public string itemId { get; set; }
    }

    [Serializable]
    public class CheckItemsField
    {
        public string Title { get; set; }
        public string Value { get; set; }
        public string ItemId { get; set; }
        /// <summary>
        /// Exist is the only per-field flag; TranslateFields has no counterpart.
        /// </summary>
        public bool Exist { get; set; }
    }
    #endregion

    #region TranslateProvisioning
    [DataContract]
    [Serializable]
    public class TranslateFields
    {
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string Value { get; set; }
        [DataMember]
        public string ItemId { get; set; }
    }
    #endregion
}
