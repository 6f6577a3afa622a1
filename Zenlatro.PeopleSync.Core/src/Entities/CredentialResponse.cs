/*
 * Pairs an untyped payload with a flag marking an error result.
 */
namespace Zenlatro.PeopleSync.Core.Entities
{
    public class CredentialResponse
    {
        public object Data { get; set; }
        public bool IsError { get; set; }
    }
}
