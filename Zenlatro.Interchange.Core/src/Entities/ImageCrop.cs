using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities
{
    /// <summary>
    /// ImageCrop Class
    /// </summary>
    [Serializable]
    [DataContract]
    public class ImageCrop
    {
        /// <summary>
        /// Fiel Name
        /// </summary>
        [DataMember]
        public string fileName { get; set; }
        /// <summary>
        /// Path
        /// </summary>
        [DataMember]
        public string path { get; set; }
        /// <summary>
        /// X
        /// </summary>
        [DataMember]
        public int x { get; set; }
        /// <summary>
        /// Y
        /// </summary>
        [DataMember]
        public int y { get; set; }
        /// <summary>
        /// Width
        /// </summary>
        [DataMember]
        public int width { get; set; }
        /// <summary>
        /// Height
        /// </summary>
        [DataMember]
        public int height { get; set; }
        /// <summary>
        /// WidthResized
        /// </summary>
        [DataMember]
        public int resizedWidth { get; set; }
        /// <summary>
        /// HeigthRezied
        /// </summary>
        [DataMember]
        public int resizedHeight { get; set; }
        /// <summary>
        /// pageSize
        /// </summary>
        [DataMember]
        public int pageSize { get; set; }
        /// <summary>
        /// defaultImagePath
        /// </summary>
        [DataMember]
        public string defaultImagePath { get; set; }
        /// <summary>
        /// listIds
        /// </summary>
        [DataMember]
        public string listIds { get; set; }
        /// <summary>
        /// folder
        /// </summary>
        [DataMember]
        public string folder { get; set; }
    }
}
