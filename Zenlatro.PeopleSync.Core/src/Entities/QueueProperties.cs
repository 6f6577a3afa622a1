/*
 * Groups the connection string, name and visibility timeout of one queue.
 */
namespace Zenlatro.PeopleSync.Core.Entities
{
    public class QueueProperties
    {
        public string ConnectionString { get; set; }

        public string QueueName { get; set; }

        public double VisibilityTimeout { get; set; }
    }
}
