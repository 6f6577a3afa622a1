using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Zenlatro.PeopleSync.Core.Implementation;

namespace Zenlatro.PeopleSync.Core.Implementation
{
    /// <summary>
    /// Runs queries against the SQL store of the people data.
    /// </summary>
    public class SqlAccessor
    {
        private readonly string _connectionString;
        private readonly int _commandTimeout;

        public SqlAccessor(string connectionString, int commandTimeout)
        {
            _connectionString = connectionString;
            _commandTimeout = commandTimeout;
        }

        /// <summary>
        /// The reader owns the connection and closes it when disposed.
        /// </summary>
        public async Task<DbDataReader> ExecuteReader(SqlCommandRequest request)
        {
            var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            var command = new SqlCommand(request.CommandText, connection) { CommandTimeout = _commandTimeout };
            return await command.ExecuteReaderAsync(CommandBehavior.CloseConnection);
        }
    }

    /// <summary>
    /// A WHERE clause built from raw SQL parts joined by spaces; default(WhereCondition) is empty.
    /// </summary>
    public readonly struct WhereCondition
    {
        private readonly string _text;

        private WhereCondition(string text)
        {
            _text = text;
        }

        public WhereCondition AppendRaw(string condition)
        {
            return new WhereCondition(string.IsNullOrEmpty(_text) ? condition : _text + " " + condition);
        }

        public override string ToString()
        {
            return _text ?? string.Empty;
        }
    }

    public class SqlCommandRequest
    {
        public string CommandText { get; set; }
    }
}

namespace Zenlatro.PeopleSync.Core
{
    /// <summary>
    /// Builds "SELECT columns FROM source() WHERE condition" over a table-valued function. The
    /// condition comes from the Where member of the parameters; a leading AND is dropped.
    /// </summary>
    public class SqlQueryRequestBuilder
    {
        private string _source;
        private string _columns;
        private string _where;

        public SqlQueryRequestBuilder Select(string source, string columns)
        {
            _source = source;
            _columns = columns;
            return this;
        }

        public SqlQueryRequestBuilder WhereRaw(object parameters)
        {
            _where = parameters?.GetType().GetProperty("Where")?.GetValue(parameters)?.ToString().Trim();
            if (_where != null && _where.StartsWith("AND ", StringComparison.OrdinalIgnoreCase))
                _where = _where.Substring(4);
            return this;
        }

        public SqlCommandRequest Build()
        {
            return new SqlCommandRequest
            {
                CommandText = $"SELECT {_columns} FROM {_source}()" + (string.IsNullOrEmpty(_where) ? string.Empty : " WHERE " + _where)
            };
        }
    }
}
