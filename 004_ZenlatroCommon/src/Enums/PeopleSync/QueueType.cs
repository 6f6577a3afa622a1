namespace Zenlatro.Common.Enums.PeopleSync
{
   /// <summary>
   /// Kinds of people sync queue message. None is zero, and the values follow one another in order,
   /// so new members should be added at the end to keep existing numbers.
   /// </summary>
   public enum QueueType
    {
        None = 0,
        GroupSync,
        GroupSyncComplete,
        UserSync,
        UserSyncComplete,
        User,
        UserMarkDeleted,
        UserDelete,
        UserGroupMarkDeleted,
        UserGroupDelete,
        Group,
        GroupDelete,
        GroupMarkDeleted,
        User2UserGroup,
        Group2UserGroup,
        UserMergeExceedAttribute,
        ResetTenant,
        ResetGroup,
        ResetUser,
        ResetUserGroup,
        ResetPersona,
        PersonaQueryFieldGeneration,
        GenerateTableProperties,
        UpdatePersonaFiles,
        ProcessPersona,
        Persona,
        ProcessPersonaComplete,
        ReSyncQueue,
        DetachPersona,
        AttachPersona,
        PersonaMarkDeleted,
        PersonaDelete,
        AddUpdateSearchIndex,
        NestedGroupMarkDeleted,
        ResetNestedGroup,
    }
}
