using System.Collections.Generic;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// User Preferences
    /// </summary>
    /// <remarks>Maps to $akusers$ sharepoint list</remarks>
    public interface IUserPreferences : IAzureResource
    {
        /// <summary>
        /// User Azure Id
        /// </summary>
        /// <remarks>Maps to AzureGuid in akusers</remarks>
        string UserId { get; }

        /// <summary>
        /// Dictionary of key pareses that represent akusers custom columns
        /// </summary>
        Dictionary<string, string> Preferences { get; set; }
    }
}
