using System;

namespace Zenlatro.Interchange.Core.Entities
{
    /// <summary>
    /// Both flags are false unless set, so a bare request asks for neither hidden content types nor
    /// their fields.
    /// </summary>
    [Serializable]
    public class ContentTypeRequest
    {
        /// <summary>
        /// if Hdden true the server shows even the hiddent Content types also
        /// defualt value is False
        /// </summary>
        public bool Hidden { get; set; }
        /// <summary>
        /// if include fields true the server provides fields along with the content type
        /// default value is False
        /// </summary>
        public bool IncludeFields { get; set; }
    }
}
