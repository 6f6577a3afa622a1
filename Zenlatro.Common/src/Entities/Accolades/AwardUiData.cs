/*
 * Carries a flattened view of one award for display: plain-string name and description, status,
 * image, nomination window and page layout. IsOwner and CanNominate stay false unless whoever
 * builds the object sets them.
 */
using System.Runtime.Serialization;
using Zenlatro.Common.Enums.Accolades;

namespace Zenlatro.Common.Entities.Accolades
{
    [DataContract]
    public class AwardUiData
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public AwardStatus Status { get; set; }

        [DataMember]
        public Icon Image { get; set; }

        [DataMember]
        public bool IsOwner { get; set; } = false;

        [DataMember]
        public bool CanNominate { get; set; } = false;

        [DataMember]
        public DateRange NominationDateRange { get; set; }
        
        [DataMember]
        public UserPageLayout PageLayout { get; set; }
    }
}
