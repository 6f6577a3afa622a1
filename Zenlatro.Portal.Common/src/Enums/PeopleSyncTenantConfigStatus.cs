namespace Zenlatro.Portal.Common.Enums;

/// <summary>
/// Tenant configuration RequestStatus as the subscription flow reads it. It is the field the
/// people sync processor writes with PeopleSyncRequstStatus, so the values match its stages; the
/// delta sync timer starts a tenant at 50 or 100 and marks it 55.
/// </summary>
public enum PeopleSyncTenantConfigStatus
{
    Intializing = 0,
    InitialSyncAwaiting = 5,
    InitialGroupInprogress = 10,
    InitialGroupCompleted = 15,
    InitialUserInprogress = 20,
    InitialUserCompleted = 25,
    BuildingPersonaPropertyList = 30,
    PersonaPropertyListGenerated = 35,
    UserPropertyInProgress = 40,
    SearchIndexCreationCompleted = 50,
    DeltaTaskAwaiting = 55,
    UserGroupDeltaCompleted = 100
}
