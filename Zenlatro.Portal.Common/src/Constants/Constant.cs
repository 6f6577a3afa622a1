namespace Zenlatro.Portal.Common.Constants;

/// <summary>
/// Separators of the multi-value fields read from the directory.
/// </summary>
public static class Constant
{
    public const char Comma = ',';
    public const char Pipe = '|';
}
