namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// Names of the item fields the services look for.
    /// </summary>
    public static class ServiceConstants
    {
        /// <summary>The item field naming the app (its location) an item belongs to.</summary>
        public const string AppFieldCaption = "app";
    }

    public static class CorePortalConstants
    {
        /// <summary>The item field holding the id of the app an item was created by.</summary>
        public const string AkAppId = "AkAppId";
    }
}
