/*
 * Wraps one Cassandra session bound to a keyspace and, optionally, one table. It turns
 * dictionaries into CQL inserts, and query rows back into dictionaries or typed objects. The
 * constructor checks the endpoints and the keyspace, creates the keyspace if it is absent, then
 * reconnects bound to it. The table-taking constructor also caches the table's column names and
 * types. ExecuteStatement relies on that cache: any key missing from it triggers ALTER TABLE
 * additions and a reload before the prepared INSERT runs. Reads use SELECT JSON and deserialize
 * each row's single JSON column with Newtonsoft.Json.
 */
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Cassandra;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.PeopleSync.Storage.Cassandra
{
    public class CassandraConnection
    {
        /// <summary>
        /// Configuration whose keyspace name ExtractColumns reads again on every call.
        /// </summary>
        private readonly StorageConfiguration _syncRequest;

        private readonly Cluster _cluster;
        private readonly ISession _session;
        private readonly string _table;
        /// <summary>
        /// Maps each column name of _table to its CQL type. It stays empty when no table is given.
        /// Cassandra stores unquoted identifiers in lower case, which is why ExecuteStatement
        /// lower-cases keys before comparing them with these names.
        /// </summary>
        private Dictionary<string, string> _columns = new Dictionary<string, string>();

        public CassandraConnection(StorageConfiguration syncRequest)
        {
            _syncRequest = syncRequest;
            // Endpoints must be present and non-empty before any connection attempt; each failed
            // check logs which setting to look at, then throws.
            if (_syncRequest.ExternalConnection == null || _syncRequest.ExternalConnection.EndPoints == null || _syncRequest.ExternalConnection.EndPoints.Count == 0)
            {
                ConsoleLogger.ShowInfo("Check Configuration of Cassandra Storage Endpoints");
                throw new Exception("Missing Configurations for Cassandra Storage Connection");
            }
            if (string.IsNullOrEmpty(_syncRequest.ExternalConnection.Database))
            {
                ConsoleLogger.ShowInfo("Check Configuration of Cassandra Storage Keyspace");
                throw new Exception("Missing Configurations for Cassandra Storage Connection");
            }
            try
            {
                _cluster = Cluster.Builder()
                    .AddContactPoints(_syncRequest.ExternalConnection.EndPoints)
                    .Build();

                // The first session has no keyspace because the keyspace may not exist yet; it is
                // disposed once the keyspace is created, and the second Connect binds to it.
                _session = _cluster.Connect();

                // A null replication argument leaves the driver's default replication in place;
                // durable writes are enabled.
                _session.CreateKeyspaceIfNotExists(_syncRequest.ExternalConnection.Database, null, true);
                _session.Dispose();

                _session = _cluster.Connect(_syncRequest.ExternalConnection.Database);
            }
            catch (Exception ex)
            {
                // Any driver failure is logged in full, then replaced by a generic exception, so
                // callers do not see the original exception type.
                ConsoleLogger.ShowInfo($"Exception:Type-{ex.GetType()} - {ex}");
                throw new Exception("Please provide Valid Cassandra Storage Connection Endpoint and Keyspace to continue");
            }
        }
        /// <summary>
        /// Chains to the base constructor so the session exists before ExtractColumns queries
        /// through it. A null or empty targetEntity leaves _columns empty.
        /// </summary>
        public CassandraConnection(StorageConfiguration configuration, string targetEntity) : this(configuration)
        {
            // _table is assigned before ExtractColumns runs, because that query reads _table.
            _table = targetEntity;
            if (!string.IsNullOrEmpty(targetEntity))
            {
                _columns = ExtractColumns(targetEntity);
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a CQL string literal: it's becomes
        /// it''s. A null value gives null, which interpolates as nothing.
        /// </summary>
        internal static string EscapeValue(object value)
        {
            return value?.ToString().Replace("'", "''");
        }

        public void ExecuteScript(string script)
        {
            _session.Execute(script);
        }

        /// <summary>
        /// Records PartitionKey followed by RowKey for each matching row, then deletes that row by
        /// rowkey, one statement per row, and returns the recorded ids.
        /// </summary>
        private List<string> DeleteRows(string table, string key, object value)
        {
            var deleted = new List<string>();
            string query = $"SELECT * FROM {table} WHERE {key} = '{EscapeValue(value)}'";
            foreach (var row in _session.Execute(query))
            {
                deleted.Add($"{row["PartitionKey"]}{row["RowKey"]}");
                query = $"DELETE FROM {table} WHERE rowkey = '{EscapeValue(row["rowkey"])}'";
                _session.Execute(query);
            }
            return deleted;
        }

        /// <summary>
        /// Returns the named column of the first row as a string, or an empty string when the
        /// statement yields no rows.
        /// </summary>
        public string GetValue(string stmt, string columnname)
        {
            var rowSet = _session.Execute(stmt);
            var result = rowSet.GetRows().ToList();

            if (result.Count > 0)
            {
                return result[0][columnname].ToString();
            }
            return "";
        }
        public void ExecuteStatement(Dictionary<string, object> content)
        {
            // Key names are stripped of dots and lower-cased: a key "a.B" is checked as "ab". The
            // ALTER step runs only when at least one name is missing from the cache.
            if (content.Keys.Select(s => s.Replace(".", "").ToLowerInvariant()).ToArray().Except(_columns.Keys).Count() > 0)
            {
                AddColumnIfNotExists(content);
            }
            // Adds one '?' marker per key, so three keys give VALUES(?,?,?).
            var param = Enumerable.Range(0, content.Keys.Count).Select(i => '?').ToList();
            var query = "INSERT INTO " + _table + "(" + string.Join(",", content.Keys.Select(k => k.Replace(".", ""))) + ") VALUES(" + string.Join(",", param) + ")";
            var pstatement = _session.Prepare(query);
            // Keys and Values of one dictionary enumerate in matching order, so each bound value
            // lines up with its column in the INSERT.
            var statement = pstatement.Bind(content.Values.ToArray());
            _session.Execute(statement);
        }
        private void AddColumnIfNotExists(Dictionary<string, object> content)
        {
            foreach (var column in content.Keys)
            {

                // Dots are stripped and the name lowered, so "a.B" is checked as "ab"; the INSERT
                // uses the same stripped name.
                if (!_columns.Keys.Contains(column.Replace(".", "").ToLower()))
                {
                    // Every added column is VARCHAR, whatever the type of the value.
                    var query = "ALTER TABLE " + _table + " ADD " + column.Replace(".", "") + " VARCHAR";
                    _session.Execute(query);
                }
            }
            // Reloads the cache so later calls do not repeat the ALTER for these columns.
            _columns = ExtractColumns(_table);
        }
        /// <summary>
        /// Queries system_schema.columns for _table in the configured keyspace (the query uses
        /// _table, not the argument). Column names are unique within a table, so Add meets no
        /// duplicates.
        /// </summary>
        public Dictionary<string, string> ExtractColumns(string table)
        {
            var columns = "SELECT column_name, type FROM system_schema.columns  WHERE keyspace_name = '" + EscapeValue(_syncRequest.ExternalConnection.Database) + "'  AND table_name = '" + EscapeValue(_table) + "'";
            var dcolumns = new Dictionary<string, string>();
            foreach (var row in _session.Execute(columns))
            {
                dcolumns.Add(row["column_name"].ToString(), row["type"].ToString());
            }
            return dcolumns;
        }
        public Dictionary<string, object> GetData(string partitionKey, string rowKey)
        {
            // Matches one row on both RowKey and PartitionKey. No match returns an empty
            // dictionary; a match returns its JSON keys, which come back lower case.
            var query = "SELECT json * FROM " + _table + " WHERE RowKey = '" + EscapeValue(rowKey) + "' AND PartitionKey = '" + EscapeValue(partitionKey) + "' LIMIT 1";
            var results = new Dictionary<string, object>();
            var rowSet = _session.Execute(query);
            var rows = rowSet.GetRows();

            foreach (var row in rows)
            {
                results = JsonConvert.DeserializeObject<Dictionary<string, object>>(row[0].ToString());
            }
            return results;
        }
        public List<Dictionary<string, object>> GetSearchData(string comparecolumn, string comparevalue, string comparer = "=", string extractcolumn = "*")
        {
            // The comparer is spliced in as given: a comparer of ">" and a value of abc give WHERE
            // col > 'abc'. ALLOW FILTERING lets Cassandra run the query even when it needs a
            // filtered scan.
            var query = "SELECT JSON " + extractcolumn + " FROM " + _table + " WHERE " + comparecolumn + " " + comparer + " '" + EscapeValue(comparevalue) + "' ALLOW FILTERING";
            var results = new List<Dictionary<string, object>>();
            var rowSet = _session.Execute(query);

            foreach (var row in rowSet.GetRows())
            {
                results.Add(JsonConvert.DeserializeObject<Dictionary<string, object>>(row[0].ToString()));
            }
            return results;
        }
        /// <summary>
        /// Builds the same query as GetSearchData but deserializes each JSON row into T. With
        /// extractcolumn "RowKey", each JSON object holds only that column.
        /// </summary>
        public List<T> Get<T>(string comparecolumn, string comparevalue, string comparer = "=", string extractcolumn = "*")
        {
            var query = "SELECT JSON " + extractcolumn + " FROM " + _table + " WHERE " + comparecolumn + " " + comparer + " '" + EscapeValue(comparevalue) + "' ALLOW FILTERING";
            var results = new List<T>();
            var rowSet = _session.Execute(query);
            var rows = rowSet.GetRows().ToList();

            foreach (var row in rows)
            {
                results.Add(JsonConvert.DeserializeObject<T>(row[0].ToString()));
            }
            return results;
        }
    }
}
