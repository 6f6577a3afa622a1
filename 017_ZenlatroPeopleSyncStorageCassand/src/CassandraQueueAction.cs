using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Cassandra;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.PeopleSync.Storage.Cassandra
{
    public class CassandraQueueAction : IPeopleSyncQueue
    {
        private readonly SyncRequest _syncRequest;

        private readonly Cluster _cluster;
        private readonly ISession _session;

        private readonly string _queue;
        /// <summary>
        /// This column cache is never filled; queue columns are fixed by the insert below.
        /// </summary>
        private readonly Dictionary<string, string> _columns = new Dictionary<string, string>();

        public CassandraQueueAction(SyncRequest configuration)
        {
            _syncRequest = configuration;
            _cluster = Cluster.Builder()
                .AddContactPoints(_syncRequest.ExternalConnection.EndPoints)
                .Build();

            // Connects straight to the keyspace without creating it, so the storage connection
            // must have created it first.
            _session = _cluster.Connect(_syncRequest.ExternalConnection.Database);
            _queue = _syncRequest.QueueName;
        }

        public void AddMessage(string message)
        {
            string query = $"INSERT INTO {_queue} (Id, MessageText, InsertionTime, ExpirationTime) VALUES(?, ?, ?, ?)";
            // Each message gets a fresh GUID id and an expiry ten days after its local insertion
            // time.
            var statement = _session.Prepare(query).Bind(Guid.NewGuid().ToString(), message, DateTime.Now, DateTime.Now.AddDays(10));
            _session.Execute(statement);
        }

        public void DeleteMessage(object message)
        {
            // Every row with the same text is removed, so duplicate messages go together.
            string query = $"SELECT * FROM {_queue} WHERE MessageText = '{CassandraConnection.EscapeValue(message)}'";
            foreach (var row in _session.Execute(query))
            {
                query = $"DELETE FROM {_queue} WHERE id = '{CassandraConnection.EscapeValue(row["id"])}'";
                _session.Execute(query);
            }
        }


        public object GetMessage()
        {
            // Without ordering, which message comes back is the cluster's row order, not insertion
            // order; null means the queue is empty.
            string query = $"SELECT MessageText FROM {_queue} LIMIT 1";
            var rowSet = _session.Execute(query);
            var result = rowSet.GetRows().ToList();

            if (result.Count > 0)
            {
                return result[0][0].ToString();
            }
            return null;
        }

        public void RemoveObjects(string startswith)
        {
            throw new NotSupportedException();
        }
    }
}
