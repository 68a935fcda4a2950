// Stand-in for the client classes of Microsoft.Data.SqlClient that this project and the Mercator stand-in use.
// Only a SQL Server opens a real SqlConnection, and none can be had here: these classes keep the names and the members
// called, over the SQLite database that stands in for SQL Server (Microsoft.Data.Sqlite); MercatorApi.Api runs their
// commands. The package Microsoft.Data.SqlClient is not referenced.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        internal SqlConnection(SqliteConnection sqlite) => Sqlite = sqlite;
        internal SqliteConnection Sqlite { get; }
        /// <summary>The transaction begun on this connection and not yet ended, which every command on it joins.</summary>
        internal SqlTransaction Transaction { get; set; }
        public SqlTransaction BeginTransaction() => Transaction = new SqlTransaction(this);
        public void Dispose() => Sqlite.Dispose();
    }

    public class SqlTransaction : IDisposable
    {
        private readonly SqlConnection connection;
        internal SqlTransaction(SqlConnection connection)
        {
            this.connection = connection;
            Sqlite = connection.Sqlite.BeginTransaction();
        }
        internal SqliteTransaction Sqlite { get; }
        public void Commit() { Sqlite.Commit(); end(); }
        public void Rollback() { Sqlite.Rollback(); end(); }
        public void Dispose() { Sqlite.Dispose(); end(); }
        private void end()
        {
            if (connection.Transaction == this) connection.Transaction = null;
        }
    }

    public class SqlCommand : IDisposable
    {
        public SqlCommand(string commandText = null, SqlConnection connection = null, SqlTransaction transaction = null)
        {
            CommandText = commandText;
            Connection = connection;
            Transaction = transaction;
        }
        public string CommandText { get; set; }
        public SqlConnection Connection { get; set; }
        public SqlTransaction Transaction { get; set; }
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();
        public event EventHandler Disposed;
        public void Dispose() => Disposed?.Invoke(this, EventArgs.Empty);
    }

    public class SqlParameter
    {
        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }
        public string ParameterName { get; }
        public object Value { get; }
        public SqlDbType SqlDbType { get; set; }
    }

    public class SqlParameterCollection : IEnumerable<SqlParameter>
    {
        private readonly List<SqlParameter> parameters = new List<SqlParameter>();
        public SqlParameter Add(SqlParameter parameter)
        {
            parameters.Add(parameter);
            return parameter;
        }
        public SqlParameter AddWithValue(string parameterName, object value) => Add(new SqlParameter(parameterName, value));
        public void Clear() => parameters.Clear();
        public IEnumerator<SqlParameter> GetEnumerator() => parameters.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
