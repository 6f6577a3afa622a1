namespace Zenlatro.Portal.Common.Interfaces;

/// <summary>
/// Sends HTML mail; without notifyTo the configured NotifyTo list is used.
/// </summary>
public interface IEmailManager
{
    bool Send(string subject, string html);

    bool Send(string notifyTo, string subject, string html);
}
