namespace Zenlatro.Portal.Common.Enums;

/// <summary>
/// Subscription progress values rise with each step; Completed is 100.
/// </summary>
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

    Completed = 100
}
