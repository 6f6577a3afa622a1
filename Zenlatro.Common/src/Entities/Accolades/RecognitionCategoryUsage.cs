/*
 * Extends a user-facing recognition category with counts of active and inactive recognitions.
 */
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.Accolades
{
    [DataContract]
    public class RecognitionCategoryUsage : UserRecognitionCategory
    {
        [DataMember]
        public uint ActiveRecognitionCount { get; set; } = 0;

        [DataMember]
        public uint InactiveRecognitionCount { get; set; } = 0;

        public RecognitionCategoryUsage()
        {
        }

        public RecognitionCategoryUsage(RecognitionCategory rc, LanguagePreference lang)
            : base(rc, lang)
        {
        }

        [IgnoreDataMember]
        public uint TotalRecognitionCount
        {
            get
            {
                // Computed on read and not serialized; uint addition wraps in an unchecked
                // context, e.g. uint.MaxValue + 1 gives 0.
                return ActiveRecognitionCount + InactiveRecognitionCount;
            }
        }
    }
}
