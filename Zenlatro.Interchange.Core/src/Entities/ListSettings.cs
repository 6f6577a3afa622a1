/*
 * Serializable set of four boolean list options. Because all of its fields are value types, its
 * MemberwiseClone is a fully independent copy.
 */
namespace Zenlatro.Interchange.Core.Entities
{
    //
    //  Entity
    //
    [System.Serializable]
    public class ListSettings : System.ICloneable
    {
        public bool EnableAttachments { get; set; }
        public bool EnableModeration { get; set; }
        public bool EnableVersioning { get; set; }
        public bool EnableMinorVersions { get; set; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
