using System;

namespace Zenlatro.Interchange.Core.Entities
{
    /// <summary>
    /// Language class
    /// </summary>
    [Serializable]
    public class Language : ICloneable
    {
        /// <summary>
        /// Language ID
        /// </summary>
        public int LanguageId { get; set; }

        /// <summary>
        /// Property ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Language space.
        /// null = default fall back.
        /// </summary>
        public string FallBack { get; set; }

        /// <summary>
        /// Language name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Language code
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Language reading direction, RTL or LTR
        /// </summary>
        public string Direction { get; set; }

        /// <summary>
        /// Language status, true for actived
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Language visiblity on external facing sites', true if visiable.  
        /// </summary>
        public bool IsSiteVisible { get; set; }

        /// <summary>
        /// Language default, true if default.  
        /// </summary>
        public bool IsDefault { get; set; }

        /// <summary>
        /// Language icon, URL
        /// </summary>
        public MappingFieldUrlValue Icon { get; set; }

        /// <summary>
        /// Make a copy of the current object
        /// </summary>
        /// <returns>a copy of the current object</returns>
        public object Clone()
        {
            // MemberwiseClone is a shallow copy. Value members and string references are
            // duplicated, but a reference-type member such as Icon would be shared, so mutating
            // its members through the clone would also change the original. The result is typed
            // object, so callers cast it to Language.
            return this.MemberwiseClone();
        }
    }
}
