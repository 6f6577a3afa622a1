/*
 * Shared string constants for the sync: HTTP header names, OData paging annotations, service
 * addresses and API version, config file names, and keys naming sync processes, bookmark types and
 * stored entities. Each is a compile-time const, so referencing assemblies copy the value in at
 * build time and must be rebuilt to pick up a change. Several keys in different groups hold the
 * same text, such as "users" and "groups", but each is its own constant, so editing one leaves the
 * others unchanged.
 */
namespace Zenlatro.PeopleSync.Core;

public static class Constants
{
    public const string HeaderNameAuthorization = "Authorization";
    public const string HeaderNameClientRequestId = "client-request-id";

    /// <summary>
    ///     DeltaLink feed annotation name
    /// </summary>
    public const string DeltaLinkFeedAnnotation = "@odata.deltaLink";

    /// <summary>
    ///     NextLink feed annotation name
    /// </summary>
    public const string NextLinkFeedAnnotation = "@odata.nextLink";

    /// <summary>
    ///     Microsoft Graph resource URI
    /// </summary>

    public const string MicrosoftGraphResourceUri = "https://graph.microsoft.com";

    /// <summary>
    ///     Microsoft Graph API version
    /// </summary>

    public const string ApiVersion = "v1.0";

    /// <summary>
    ///     Azure AD login URI for token lookup.
    /// </summary>
    public const string MicrosoftLoginUri = "https://login.microsoftonline.com/{0}";

    /// <summary>
    /// Ends in a slash and, unlike MicrosoftLoginUri, has no {0} placeholder to fill with
    /// string.Format.
    /// </summary>
    public const string AzureManagementUri = "https://management.azure.com/";

    /// <summary>
    ///     Fields Mapping file name
    /// </summary>
    public const string FieldsMappingSource = "fieldsmapping.aad.json";

    /// <summary>
    ///     Configuration Service endpoints file name
    /// </summary>
    public const string ConfigFile = "config.json";

    /// <summary>
    ///     Application Insight config file name
    /// </summary>
    public const string ApplicationInsightsConfigFile = "ApplicationInsights.config";

    /// <summary>
    /// A three-character separator, so it must be matched as a whole string, not as single
    /// characters.
    /// </summary>
    public const string MemberOfSplitString = "~#~";

    //Sync Process Type
    public const string KeyProcessUser = "users";
    /// <summary>
    /// KeyProcessResetTenant and KeyProcessRemoveStale hold the same text as the bookmark keys of
    /// the same names, so a stored value alone does not show which set it came from.
    /// </summary>
    public const string KeyProcessGroup = "groups";
    public const string KeyProcessUserUserGroup = "user2usergroup";
    public const string KeyProcessGroupUserGroup = "group2usergroup";
    public const string KeyProcessNestedGroup = "nestedgroup";
    public const string KeyProcessExceedAttributeMerge = "usermergeexceedattribute";
    public const string KeyProcessResetTenant = "resettenant";
    public const string KeyProcessRemoveStale = "removestale";
    public const string KeyProcessGroupDelete = "groupsdelete";
    public const string KeyProcessUserGroupDelete = "usergroupdelete";
    public const string KeyProcessNestedGroupDelete = "nestedgroupdelete";


    //Sync Bookmark Types
    public const string KeyBookmarkGroup = "group";
    public const string KeyBookmarkUser = "user";
    /// <summary>
    /// Unlike the lowercase bookmark type values around them, these two are PascalCase.
    /// </summary>
    public const string KeyBookmarkLink = "BookmarkLink";
    public const string KeyBookmarkType = "BookmarkType";
    public const string KeyBookmarkPersona = "persona";
    public const string KeyBookmarkUserPreference = "userpreference";
    public const string KeyBookmarkQueueProcess = "queueprocess";
    public const string KeyBookmarkResetTenant = "resettenant";
    public const string KeyBookmarkRemoveStale = "removestale";
    public const string KeyBookmarkExternalUser = "externaluser";

    //Sync
    public const string KeyRemovedReason = "@removedreason";
    /// <summary>
    /// These match Microsoft Graph delta response property names for changes to a group's members
    /// and a user's manager.
    /// </summary>
    public const string KeyMembersDelta = "members@delta";
    public const string KeyManagersDelta = "manager@delta";
    public const string Types = "types";
    public const string Tags = "tags";
    /// <summary>
    /// Marker text that appears in the user principal names of Azure AD guest accounts.
    /// </summary>
    public const string ExternalUser = "#ext#";

    //Entities
    public const string KeyEntityGroup = "groups";
    public const string KeyEntityUser = "users";
    public const string KeyEntityPersona = "persona";
    public const string KeyEntityUserGroup = "usergroups";
    public const string KeyEntityNestedGroup = "nestedgroups";
    public const string KeyEntityBookmark = "bookmark";
    
    //Tenant Init
    public const string SharePointUserResourceId = "b09a7990-05ea-4af9-81ef-edfab16c4e31"; 

    /// <summary>
    /// Same text as KeyEntityUser and KeyProcessUser, but a separate constant.
    /// </summary>
    public const string SingleContainerName = "users";
}
