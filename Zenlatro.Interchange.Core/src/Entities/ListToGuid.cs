using System;

namespace Zenlatro.Interchange.Core.Entities
{
    /// <summary>
    /// ListToGuid class
    /// </summary>
    [Serializable]
    public class ListToGuid
    {        
        /// <summary>
        /// Location
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Summary field
        /// </summary>
        public string SummaryField { get; set; }

        /// <summary>
        /// List guid as string
        /// </summary>
        public string ListGuid { get; set; }

        /// <summary>
        ///    List Title
        /// </summary>
        public string ListTitle { get; set; }
    }
}
