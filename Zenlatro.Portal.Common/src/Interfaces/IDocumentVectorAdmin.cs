namespace Zenlatro.Portal.Common.Interfaces;

/// <summary>
/// Keeps the vector store and the status rows of the AI asset documents; callers use the
/// implementing class directly.
/// </summary>
public interface IDocumentVectorAdmin
{
}
