/*
 * Pairs one newsletter status with the number of newsletters in it.
 */
namespace Zenlatro.Common.Entities.EmailNewsletter
{
    public class NewsletterStatusCount
    {
        public Enums.EmailNewsletter.NewsletterStatus Status { get; set; }
        public uint Total { get; set; }
    }
}
