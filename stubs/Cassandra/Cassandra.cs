// Stand-in for the DataStax Cassandra driver (CassandraCSharpDriver, not served): the members the Cassandra storage calls; the CQL goes to SQLite, one database file per keyspace.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Cassandra
{
    public class InvalidQueryException : Exception
    {
        public InvalidQueryException(string message, Exception inner = null) : base(message, inner) { }
    }

    public interface ICluster
    {
        ISession Connect();
        ISession Connect(string keyspace);
    }

    /// <summary>
    /// The cluster's data lives in CASSANDRA_STANDIN_DIR if set, else in a temp folder named after the contact points.
    /// </summary>
    public class Cluster : ICluster
    {
        private readonly string _dataDirectory;

        /// <summary>
        /// Building a Cluster and connecting open no network connection: the contact points only
        /// name the data folder, and each keyspace is a SQLite file in it, unlike the driver, which
        /// reaches the nodes.
        /// </summary>
        internal Cluster(IEnumerable<string> contactPoints)
        {
            _dataDirectory = Environment.GetEnvironmentVariable("CASSANDRA_STANDIN_DIR")
                             ?? Path.Combine(Path.GetTempPath(), "cassandra-standin", string.Join("_", contactPoints).Replace(':', '_'));
            Directory.CreateDirectory(_dataDirectory);
        }

        public static Builder Builder() => new Builder();

        /// <summary>
        /// A session opened without a keyspace has no connection, so every Execute on it throws,
        /// keyspace.tablename queries and USE included, where the driver runs such queries.
        /// </summary>
        public ISession Connect() => new Session(_dataDirectory, null);

        public ISession Connect(string keyspace)
        {
            if (!File.Exists(Session.KeyspaceFile(_dataDirectory, keyspace)))
                throw new InvalidQueryException($"Keyspace '{keyspace}' does not exist");
            return new Session(_dataDirectory, keyspace);
        }
    }

    public class Builder
    {
        private readonly List<string> _contactPoints = new List<string>();

        public Builder AddContactPoints(IEnumerable<string> contactPoints)
        {
            _contactPoints.AddRange(contactPoints);
            return this;
        }

        public Cluster Build() => new Cluster(_contactPoints);
    }

    public interface IStatement { }

    public class SimpleStatement : IStatement
    {
        public SimpleStatement(string query, params object[] values)
        {
            QueryString = query;
            QueryValues = values;
        }

        public string QueryString { get; }
        public object[] QueryValues { get; }
    }

    public class PreparedStatement
    {
        internal PreparedStatement(string cql) { Cql = cql; }

        internal string Cql { get; }

        public BoundStatement Bind(params object[] values) => new BoundStatement(this, values);
    }

    public class BoundStatement : IStatement
    {
        internal BoundStatement(PreparedStatement prepared, object[] values)
        {
            PreparedStatement = prepared;
            QueryValues = values;
        }

        public PreparedStatement PreparedStatement { get; }
        public object[] QueryValues { get; }
    }

    /// <summary>
    /// One result row; columns are found by name without regard to case, or by position.
    /// </summary>
    public class Row
    {
        private readonly string[] _names;
        private readonly object[] _values;

        internal Row(string[] names, object[] values)
        {
            _names = names;
            _values = values;
        }

        public object this[int index] => _values[index];

        public object this[string name]
        {
            get
            {
                var index = Array.FindIndex(_names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                    throw new ArgumentException($"Column {name} not found");
                return _values[index];
            }
        }
    }

    public class RowSet : IEnumerable<Row>
    {
        private readonly List<Row> _rows;

        internal RowSet(List<Row> rows) { _rows = rows; }

        public IEnumerable<Row> GetRows() => _rows;

        public IEnumerator<Row> GetEnumerator() => _rows.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface ISession : IDisposable
    {
        RowSet Execute(string cqlQuery);
        RowSet Execute(IStatement statement);
        PreparedStatement Prepare(string cqlQuery);
        void CreateKeyspaceIfNotExists(string keyspaceName, Dictionary<string, string> replication = null, bool durableWrites = true);
    }

    internal class Session : ISession
    {
        private readonly string _dataDirectory;
        private readonly string _keyspace;
        private readonly SqliteConnection _connection;

        internal Session(string dataDirectory, string keyspace)
        {
            _dataDirectory = dataDirectory;
            _keyspace = keyspace;
            if (keyspace != null)
            {
                _connection = Open(KeyspaceFile(dataDirectory, keyspace));
            }
        }

        internal static string KeyspaceFile(string dataDirectory, string keyspace) =>
            Path.Combine(dataDirectory, keyspace.ToLowerInvariant() + ".db");

        private static SqliteConnection Open(string file)
        {
            var connection = new SqliteConnection($"Data Source={file};Default Timeout=30");
            connection.Open();
            using var wal = connection.CreateCommand();
            wal.CommandText = "PRAGMA journal_mode=WAL";
            wal.ExecuteNonQuery();
            return connection;
        }

        /// <summary>
        /// The replication map and durableWrites are ignored here: the keyspace is only its SQLite
        /// file, made by opening it, where the driver sends CREATE KEYSPACE IF NOT EXISTS with
        /// them.
        /// </summary>
        public void CreateKeyspaceIfNotExists(string keyspaceName, Dictionary<string, string> replication = null, bool durableWrites = true)
        {
            using var connection = Open(KeyspaceFile(_dataDirectory, keyspaceName));
        }

        /// <summary>
        /// Nothing is sent anywhere here, so a bad query is only reported when it is executed,
        /// where the driver's Prepare throws at once.
        /// </summary>
        public PreparedStatement Prepare(string cqlQuery) => new PreparedStatement(cqlQuery);

        public RowSet Execute(string cqlQuery) => Run(cqlQuery, Array.Empty<object>());

        public RowSet Execute(IStatement statement)
        {
            // Only these two statement types run; any other IStatement, a batch for one, throws
            // ArgumentException here, where the driver executes batches.
            return statement switch
            {
                SimpleStatement simple => Run(simple.QueryString, simple.QueryValues ?? Array.Empty<object>()),
                BoundStatement bound => Run(bound.PreparedStatement.Cql, bound.QueryValues ?? Array.Empty<object>()),
                _ => throw new ArgumentException("Unsupported statement")
            };
        }

        public void Dispose() => _connection?.Dispose();

        private RowSet Run(string cql, object[] values)
        {
            if (_connection == null)
                throw new InvalidQueryException("No keyspace has been specified. USE a keyspace, or explicitly specify keyspace.tablename");

            var sql = ToSqlite(Normalize(cql, out int parameterCount));
            if (parameterCount != values.Length)
                throw new InvalidQueryException($"Invalid amount of bind variables: expected {parameterCount}, got {values.Length}");

            using var command = _connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, ToSqliteValue(values[i]));

            var rows = new List<Row>();
            try
            {
                using var reader = command.ExecuteReader();
                var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                        row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    rows.Add(new Row(names, row));
                }
            }
            catch (SqliteException e)
            {
                throw new InvalidQueryException(e.Message, e);
            }
            return new RowSet(rows);
        }

        /// <summary>
        /// CQL identifiers and keywords are case-insensitive unless double-quoted: everything outside string
        /// literals and quoted names is lowercased, and each '?' becomes a named parameter @p0, @p1, ...
        /// </summary>
        private static string Normalize(string cql, out int parameterCount)
        {
            var sb = new StringBuilder();
            parameterCount = 0;
            char quote = '\0';
            foreach (char c in cql.Trim().TrimEnd(';'))
            {
                if (quote != '\0')
                {
                    sb.Append(c);
                    if (c == quote) quote = '\0';
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                    sb.Append(c);
                }
                else if (c == '?')
                {
                    sb.Append("@p").Append(parameterCount++);
                }
                else
                {
                    sb.Append(char.ToLowerInvariant(c));
                }
            }
            return Regex.Replace(sb.ToString(), @"\s+allow\s+filtering\s*$", "");
        }

        private string ToSqlite(string cql)
        {
            // CREATE TABLE ... WITH CLUSTERING ORDER BY (...): SQLite keeps rows in key order, the option is dropped.
            var create = Regex.Match(cql, @"^(create\s+table\s.*\))\s*with\s.*$", RegexOptions.Singleline);
            if (create.Success)
                return create.Groups[1].Value;

            // The schema table is a view over SQLite's own catalog of this keyspace; VARCHAR is reported as text.
            if (cql.Contains("system_schema.columns"))
                return cql.Replace("system_schema.columns",
                    $"(select '{_keyspace.ToLowerInvariant().Replace("'", "''")}' as keyspace_name, lower(m.name) as table_name, lower(p.name) as column_name, " +
                    "case lower(p.type) when 'varchar' then 'text' else lower(p.type) end as type " +
                    "from sqlite_master m join pragma_table_info(m.name) p where m.type = 'table')");

            // INSERT is an upsert: an existing row keeps the columns the statement does not name.
            var insert = Regex.Match(cql, @"^insert\s+into\s+(""[^""]+""|\w+)\s*\(([^)]*)\)", RegexOptions.Singleline);
            if (insert.Success)
            {
                var keys = TableColumns(insert.Groups[1].Value).Where(c => c.Key).Select(c => c.Name).ToList();
                if (keys.Count == 0)
                    return cql;
                var others = insert.Groups[2].Value.Split(',').Select(c => c.Trim())
                                   .Where(c => !keys.Contains(c.Trim('"'), StringComparer.OrdinalIgnoreCase)).ToList();
                return cql + $" on conflict({string.Join(",", keys.Select(k => "\"" + k + "\""))}) " +
                       (others.Count == 0 ? "do nothing" : "do update set " + string.Join(",", others.Select(c => $"{c}=excluded.{c}")));
            }

            // SELECT JSON gives each row as one JSON text column, "[json]".
            var json = Regex.Match(cql, @"^select\s+json\s+(.+?)\s+from\s+(""[^""]+""|\w+)(.*)$", RegexOptions.Singleline);
            if (json.Success)
            {
                var columns = json.Groups[1].Value.Trim() == "*"
                    ? TableColumns(json.Groups[2].Value).Select(c => "\"" + c.Name + "\"").ToList()
                    : json.Groups[1].Value.Split(',').Select(c => c.Trim()).ToList();
                var pairs = columns.Select(c => $"'{c.Trim('"').Replace("'", "''")}', {c}");
                return $"select json_object({string.Join(", ", pairs)}) as \"[json]\" from {json.Groups[2].Value}{json.Groups[3].Value}";
            }

            return cql;
        }

        private List<(string Name, bool Key)> TableColumns(string table)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "select name, pk from pragma_table_info(@table) order by cid";
            command.Parameters.AddWithValue("@table", table.Trim('"'));
            var columns = new List<(string, bool)>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
                columns.Add((reader.GetString(0), reader.GetInt64(1) > 0));
            if (columns.Count == 0)
                throw new InvalidQueryException($"unconfigured table {table}");
            // Key columns first, as Cassandra lists them.
            return columns.OrderBy(c => c.Item2 ? 0 : 1).ToList();
        }

        /// <summary>
        /// Timestamps are kept as UTC text in the form SELECT JSON gives them ("2024-03-05 09:07:00.000Z").
        /// </summary>
        private static object ToSqliteValue(object value)
        {
            // Read back, such a timestamp or Guid column comes as a string, where the driver gives
            // a DateTimeOffset or a Guid.
            return value switch
            {
                null => DBNull.Value,
                DateTime dt => dt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                DateTimeOffset dto => dto.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                Guid g => g.ToString(),
                _ => value
            };
        }
    }
}
