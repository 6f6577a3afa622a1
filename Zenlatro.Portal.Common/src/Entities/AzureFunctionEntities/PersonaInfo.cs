/*
 * Persona description whose six members are all required, so every object initializer must set
 * each one, including the query Expression.
 */
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Portal.Common.Entities.AzureFunctionEntities;

public class PersonaInfo
{
    public required string Name { get; set; }

    public required string SiteId { get; set; }

    public required string Path { get; set; }

    public required string Query { get; set; }

    public required string[] SelectedColumns { get; set; }

    public required Expression Expression { get; set; }
}
