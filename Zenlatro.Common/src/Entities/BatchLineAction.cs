namespace Zenlatro.Common.Entities
{
    //Keep in sync with SP version
    public enum BatchLineAction
    {
        /// <summary>
        /// Member order fixes the numeric values. Add new actions at the end so stored or sent
        /// values keep their meaning.
        /// </summary>
        Get,
        Add,
        Update,
        Delete,
        Recycle,
        CheckIn,
        GetSiteGroupUsers,
    }
}
