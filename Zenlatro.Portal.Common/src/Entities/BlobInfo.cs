namespace Zenlatro.Portal.Common.Entities;

/// <summary>
/// One blob record of a ProcessRequest; nothing in this version reads its values.
/// </summary>
public class BlobInfo
{
}
