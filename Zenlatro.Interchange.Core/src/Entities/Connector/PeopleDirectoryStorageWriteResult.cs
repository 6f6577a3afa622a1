/*
 * Reports a user count as its only field.
 */
namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class PeopleDirectoryStorageWriteResult
    {
        public int UserCount { get; set; }
    }
}
