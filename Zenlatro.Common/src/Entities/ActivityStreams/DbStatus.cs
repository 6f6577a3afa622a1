/*
 * Records which database action (insert, update or delete) is pending for an entity, as a
 * one-letter code with a retry counter and a message; a new status starts as an insert with zero
 * tries.
 */
namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class DbStatus
    {
        public readonly static char ACTION_INSERT = 'I';
        public readonly static char ACTION_UPDATE = 'U';
        public readonly static char ACTION_DELETE = 'D';

        public ushort Tries { get; set; }
        public string Msg { get; set; }
        public char Action { get; set; }

        public DbStatus()
        {
            Tries = 0;
            Action = ACTION_INSERT;
        }

        public void Insert()
        {
            Tries = 0;
            Action = ACTION_INSERT;
        }

        /// <summary>
        /// Passing false keeps the retry count, so Tries of 3 stays 3 while Action becomes 'U';
        /// Delete behaves the same way.
        /// </summary>
        public void Update(bool resetTries = true)
        {
            if (resetTries)
            {
                Tries = 0;
            }
            Action = ACTION_UPDATE;
        }

        public void Delete(bool resetTries = true)
        {
            if (resetTries)
            {
                Tries = 0;
            }
            Action = ACTION_DELETE;
        }
    }
}
