/*
 * People sync stages, with values rising from Initiated at 0 to Sync_Process_Completed at 100 and
 * gaps left between stages.
 */
namespace Zenlatro.Portal.Common.Enums;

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

    Sync_Process_Completed = 100,

    // Names used by the people sync processor; each shares the value of the stage it stands for.
    NotStarted = Initiated,

    GroupInitialSync = Group_Sync_In_Progress,

    GroupInitialSyncCompleted = Group_Sync_Completed,

    UserInitialSync = User_Sync_In_Progress,

    UserInitialSyncCompleted = User_Sync_Completed,

    TableSchemaPropGenerationCompleted = Tenant_Schema_Processed,

    GroupDeltaSync = Group_Delta_Sync_In_Progress,

    GroupDeltaSyncCompleted = Group_Delta_Sync_Completed,

    /// <summary>
    /// Unlike the other alias names, this one has its own value, 70, between
    /// GroupDeltaSyncCompleted at 65 and UserDeltaSyncCompleted at 75.
    /// </summary>
    UserDeltaSync = 70,

    UserDeltaSyncCompleted = User_Delta_Sync_Completed,

    SearchIndexGenerationCompleted = Search_Index_Updated,

    PersonaPropGenerationCompleted = Persona_Query_Field_updated,

    PersonaFilesGenerationCompleted = Persona_Files_Updated,

    /// <summary>
    /// Shares 100 with Sync_Process_Completed, so the two cannot be told apart by value.
    /// </summary>
    ReSyncQueued = Sync_Process_Completed
}
