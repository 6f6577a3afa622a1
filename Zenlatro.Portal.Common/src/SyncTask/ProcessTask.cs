namespace Zenlatro.Portal.Common.SyncTask;

/// <summary>
/// Reads one kind of data of a directory object, keyed by field name.
/// </summary>
public delegate Task<Dictionary<string, string>> ProcessTask(string objectId);
