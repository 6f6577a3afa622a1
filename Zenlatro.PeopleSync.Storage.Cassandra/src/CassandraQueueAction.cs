/*
 * Keeps a Cassandra-backed message queue. Plain messages use the table named by QueueName; Write's
 * JSON entries go to one table per stage, named "{QueueName}_{stage}". Each row holds a new GUID
 * id, the text, the insertion time and an expiry ten days later. StageTable creates each stage
 * table at most once per instance, remembering the names it has handled. SetQueueType picks the
 * stage table that IsEmpty polls and starts the time window IsEmpty measures.
 */
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Cassandra;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Zenlatro.PeopleSync.Storage.Cassandra
{
    public class CassandraQueueAction : IPeopleSyncQueue
    {
        private readonly StorageConfiguration _syncRequest;

        private readonly Cluster _cluster;
        private readonly ISession _session;

        private readonly string _queue;
        private readonly Dictionary<string, string> _columns = new Dictionary<string, string>();
        /// <summary>
        /// Holds stage table names already created or confirmed by this instance; HashSet.Add
        /// returning true marks the first use of a name.
        /// </summary>
        private readonly HashSet<string> _createdTables = new HashSet<string>();
        private Enum _queueType;
        /// <summary>
        /// UTC time of the last SetQueueType call. Before any call it is DateTime.MinValue, so for
        /// ordinary windows IsEmpty returns true without querying.
        /// </summary>
        private DateTime _queueTypeSetAt;

        public CassandraQueueAction(StorageConfiguration configuration)
        {
            _syncRequest = configuration;
            _cluster = Cluster.Builder()
                .AddContactPoints(_syncRequest.ExternalConnection.EndPoints)
                .Build();

            // Binds directly to the configured keyspace, so the keyspace has to exist already.
            _session = _cluster.Connect(_syncRequest.ExternalConnection.Database);
            _queue = _syncRequest.QueueName;
        }

        public void AddMessage(string message)
        {
            string query = $"INSERT INTO {_queue} (Id, MessageText, InsertionTime, ExpirationTime) VALUES(?, ?, ?, ?)";
            // The expiry is local time plus ten days. It is only stored; nothing here removes rows
            // by it.
            var statement = _session.Prepare(query).Bind(Guid.NewGuid().ToString(), message, DateTime.Now, DateTime.Now.AddDays(10));
            _session.Execute(statement);
        }

        public void DeleteMessage(object message)
        {
            // Finds rows by exact MessageText, then deletes each one by its id partition key.
            string query = $"SELECT * FROM {_queue} WHERE MessageText = '{CassandraConnection.EscapeValue(message)}'";
            foreach (var row in _session.Execute(query))
            {
                query = $"DELETE FROM {_queue} WHERE id = '{CassandraConnection.EscapeValue(row["id"])}'";
                _session.Execute(query);
            }
        }


        public object GetMessage()
        {
            // Without a partition key, LIMIT 1 returns the first row in token order, which is not
            // necessarily the oldest message.
            string query = $"SELECT MessageText FROM {_queue} LIMIT 1";
            var rowSet = _session.Execute(query);
            var result = rowSet.GetRows().ToList();

            if (result.Count > 0)
            {
                return result[0][0].ToString();
            }
            // An empty table yields null rather than an empty string.
            return null;
        }

        public void RemoveObjects(string startswith)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The entry is JSON of the entity kind, the stage, the tenant and the action; it goes to
        /// the stage's table, "{QueueName}_{stage}" in lower case (CQL names take no '-').
        /// </summary>
        public async Task Write(Enum queueOperation, Enum queueOperationType, string tenantId, object dataAction)
        {
            // Calling StageTable here ensures the stage table exists before the insert runs.
            string query = $"INSERT INTO {StageTable(queueOperationType)} (Id, MessageText, InsertionTime, ExpirationTime) VALUES(?, ?, ?, ?)";
            var message = JsonConvert.SerializeObject(new
            {
                Operation = queueOperation.ToString(),
                OperationType = queueOperationType.ToString(),
                TenantId = tenantId,
                Action = dataAction
            });
            _session.Execute(_session.Prepare(query).Bind(Guid.NewGuid().ToString(), message, DateTime.Now, DateTime.Now.AddDays(10)));
        }

        public void SetQueueType(Enum queueOperationType)
        {
            _queueType = queueOperationType;
            _queueTypeSetAt = DateTime.UtcNow;
        }

        public async Task<bool> IsEmpty(int runTimeInMins)
        {
            // With runTimeInMins 30, a stage set 31 minutes ago reports empty without a query; one
            // set 10 minutes ago checks its table for any row.
            if (DateTime.UtcNow - _queueTypeSetAt > TimeSpan.FromMinutes(runTimeInMins))
                return true;
            return !_session.Execute($"SELECT Id FROM {StageTable(_queueType)} LIMIT 1").GetRows().Any();
        }

        public async Task CheckAndCreateContainer()
        {
            // Creates a table up front for every QueueOperationType value, so later writes find
            // their tables ready.
            foreach (QueueOperationType stage in Enum.GetValues(typeof(QueueOperationType)))
                StageTable(stage);
        }

        /// <summary>
        /// One table per stage, laid out as the queue table, created on first use.
        /// </summary>
        private string StageTable(Enum stage)
        {
            // The name is lower-cased: a queue named Sync with a stage Import gives sync_import.
            var name = $"{_queue}_{stage}".ToLowerInvariant();
            if (_createdTables.Add(name))
            {
                // Within each Id, rows are clustered by InsertionTime, newest first.
                _session.Execute($@"CREATE TABLE IF NOT EXISTS {name}(Id VARCHAR,
                                                              MessageText TEXT,
                                                              InsertionTime TIMESTAMP,
                                                              ExpirationTime TIMESTAMP,
                                                              PRIMARY KEY (Id,InsertionTime)) WITH CLUSTERING ORDER BY (InsertionTime DESC)");
            }
            return name;
        }
    }
}
