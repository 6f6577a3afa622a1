using System;

namespace Zenlatro.Interchange.Core.Entities
{
    /// <summary>
    /// A check-in or check-out of one file; EnableMinorCheckIn carries the library setting
    /// ("minor" when minor versions are on).
    /// </summary>
    [Serializable]
    public class CheckinCheckoutRequest
    {
        public string SiteId { get; set; }
        public string ListName { get; set; }
        public int FileItemId { get; set; }
        public int CheckOutType { get; set; }
        public string EnableMinorCheckIn { get; set; }
        public int FileModerationLevel { get; set; }
        public string CheckinComment { get; set; }
        public bool CheckInFile { get; set; }
        public bool CheckInDraft { get; set; }
        public bool CheckInPublish { get; set; }
        public bool CheckInCheckOutFile { get; set; }
        public bool CheckInCheckoutDraft { get; set; }
        public bool CheckInCheckOutPublish { get; set; }
    }
}
