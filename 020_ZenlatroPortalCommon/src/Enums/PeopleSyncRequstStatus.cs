namespace Zenlatro.Portal.Common.Enums;

/// <summary>
/// Sync progress values rise with the stage, so a higher value means a later step; 100 marks the
/// end.
/// </summary>
public enum PeopleSyncRequstStatus
{
    Initiated = 0,

    Group_Sync_In_Progress = 10,

    Group_Sync_Completed = 15,

    User_Sync_In_Progress = 20,

    User_Sync_Completed = 25,

    Tenant_Schema_Processed = 35,

    Group_Delta_Sync_In_Progress = 55,

    Group_Delta_Sync_Completed = 65,

    User_Delta_Sync_Completed = 75,

    Search_Index_Updated = 80,

    Persona_Query_Field_updated = 85,

    Persona_Files_Updated = 90,

    Sync_Process_Completed = 100
}
