namespace Zenlatro.Portal.Common.Interfaces;

/// <summary>
/// A storage queue; callers use the implementing class directly.
/// </summary>
public interface IQueueManager
{
}
