/*
 * Describes one stream card for an activity type: its name, class and script, plus flags enabling
 * comments, reactions and a header.
 */
namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class StreamCardInstance
    {
        public string ActivityType { get; set; }

        public string StreamCardName { get; set; }
        
        public string StreamCardClass { get; set; }

        public string StreamCardJS { get; set; }

        public bool EnableComments { get; set; }
        public bool EnableReactions { get; set; }

        public bool EnableHeader { get; set; }



    }
}
