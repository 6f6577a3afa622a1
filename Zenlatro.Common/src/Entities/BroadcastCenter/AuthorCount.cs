/*
 * Pairs an author name with an unsigned total counted for that author.
 */
namespace Zenlatro.Common.Entities.BroadcastCenter
{
    public class AuthorCount
    {
        public string AuthorName { get; set; }
        public uint Total { get; set; }
    }
}
