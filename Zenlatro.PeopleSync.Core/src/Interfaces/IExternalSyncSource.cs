/*
 * Reads a page of users from an external source, given a next link, object classes and properties,
 * and returns it as a QueryResult.
 */
using System.Collections.Generic;
using Zenlatro.PeopleSync.Core.Entities;

namespace Zenlatro.PeopleSync.Core.Interfaces;

public interface IExternalSyncSource
{
    QueryResult QueryUsers(string nextLink, ICollection<string> objectClassList, ICollection<string> propertyList);
}
