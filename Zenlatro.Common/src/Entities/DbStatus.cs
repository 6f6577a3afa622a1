/*
 * Tracks the pending database action for a record, together with a retry counter and the last
 * failure message. Insert, Update and Delete choose the action and can zero the counter. Fail
 * counts an attempt and keeps its message without changing the action.
 */
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Utilities;
using System;

namespace Zenlatro.Common.Entities
{
    public class DbStatus
    {
        public static readonly char ACTION_INSERT = 'I';
        public static readonly char ACTION_UPDATE = 'U';
        public static readonly char ACTION_DELETE = 'D';

        public DbStatus()
        {
            Tries = 0;
            Action = ACTION_INSERT;
        }

        public ushort Tries { get; set; }

        public string Msg { get; set; }

        public char Action { get; set; }

        public void Insert()
        {
            Tries = 0;
            Action = ACTION_INSERT;
        }

        /// <summary>
        /// Pass false to keep counting failures across a change of action. This method clears Msg,
        /// which Insert leaves as it is.
        /// </summary>
        public void Update(bool resetTries = true)
        {
            if (resetTries)
            {
                Tries = 0;
            }

            Action = ACTION_UPDATE;
            Msg = null;
        }

        public void Delete(bool resetTries = true)
        {
            if (resetTries)
            {
                Tries = 0;
            }

            Action = ACTION_DELETE;
            Msg = null;
        }

        public void Fail(string msg)
        {
            Tries++;
            Msg = msg;
        }
    }
}
