/*
 * Subscription request stages valued 0 to 100, with later requests on a finished site numbered
 * above 100.
 */
namespace Zenlatro.Portal.Common.Enums;

public enum SubscriptionRequestStatus
{
    Initiate = 0,

    DNS_Provisioned = 10,

    FrontDoor_Mapping = 20,

    Site_Provisioned = 25,

    Tenant_Configuration_In_Progress = 35,

    Tenant_Configuration_Completed = 50,

    Group_Sync_Completed = 60,

    User_Sync_In_Progress = 70,

    User_Sync_Completed = 75,

    Search_Index_In_Progress = 80,

    Persona_Schema_Creation_In_Progress = 90,

    Completed = 100,

    // Names used by the subscription processor: the provisioning steps below 100, the requests
    // made on a completed site above it.
    NewRequest = Initiate,

    /// <summary>
    /// Own values such as 5, 15 and 30 fall between the first block's steps, so the two name sets
    /// interleave in one numeric order.
    /// </summary>
    FrontDoorConfigured = 5,

    DNSRecordAdded = 15,

    TenantConfigurationGenerated = 30,

    WaitingForConfigurationConfirmation = 40,

    PeopleSyncEnabled = 45,

    GroupSyncCompleted = Group_Sync_Completed,

    UserSyncCompleted = User_Sync_Completed,

    PropertyListGenerated = 82,

    PropertiesConfirmed = 84,

    PropertiesCreated = 86,

    SearchIndexCreated = 95,

    RequestCompleted = Completed,

    /// <summary>
    /// Every value from here on exceeds Completed, which is 100.
    /// </summary>
    AppInsightAdded = 101,

    CustomDomainConfirmed = 110,

    AssetsConfigured = 112,

    SchemaDeleteRequested = 115,

    SchemaDeleteCompleted = 116,

    RegeneratePropertyListRequested = 120,

    RegeneratePropertyListStarted = 121,

    RegeneratePPLCompleted = 122,

    PersonaSettingDeleteRequested = 140
}
