using System;

namespace Zenlatro.Portal.Common.Entities.PeopleSync;

/// <summary>
/// Timestamps for one persona file, used to compare when the persona, its generated data and user
/// data last changed.
/// </summary>
[Serializable]
public class PersonaFileDetails
{
    /// <summary>
    /// Last Modified timestamp for persona blob
    /// </summary>
    public DateTime PersonaLastModified { get; set; }  
    
    /// <summary>
    /// Name of the persona
    /// </summary>
    public string PersonaName { get; set; } = string.Empty;
    
    /// <summary>
    /// Persona Filter Criteria
    /// </summary>
    public string PersonaCriteria { get; set; } = string.Empty;
    
    /// <summary>
    /// Timestamp from generator blob file last modified date
    /// </summary>
    public DateTime PersonaDataGenerated { get; set; }
    
    /// <summary>
    /// Timestamp of when the user's data was last modified
    /// </summary>
    public DateTime UserDataModified { get; set; }
}
