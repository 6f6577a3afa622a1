/*
 * Pairs a tenant ID with its Zenlatro URL; object initializers must set both.
 */
using System;

namespace Zenlatro.PeopleSync.Core.Entities;

[Serializable]
public class TenantInfo
{
    public required string TenantId { get; set; }
    public required string ZenlatroUrl { get; set; }
}
