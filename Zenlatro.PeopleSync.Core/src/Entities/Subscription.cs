/*
 * Holds a named subscription whose semicolon-separated StorageAccountAndContainer is split into a
 * new list on every read, e.g. "a;b" gives ["a", "b"].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Zenlatro.PeopleSync.Core.Entities;

public class Subscription
{
    public string Name { get; set; }
    public string SubscriptionId { get; set; }
    public string StorageAccountAndContainer { get; set; }

    [JsonIgnore]
    public List<string> StorageAccountAndContainerList => StorageAccountAndContainer.Split(';').ToList();
}
