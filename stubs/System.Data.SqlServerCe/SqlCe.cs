// Replacement for SQL Server Compact (System.Data.SqlServerCe), which is not served and runs only on
// Windows. It keeps the names that the plug-in and LINQ to SQL look up in this assembly and hands the
// work on to SQLite (Mono.Data.Sqlite), translating the statements that SQLite writes otherwise.
using System.Collections;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private string connectionString;

        public SqlCeConnection(string connectionString)
        {
            Inner = new SqliteConnection();
            ConnectionString = connectionString;
        }

        internal SqliteConnection Inner { get; }

        /// <summary>The SQL Server Compact connection string, as given; SQLite gets its "Data Source".</summary>
        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                connectionString = value;
                // Only the "Data Source" value reaches SQLite. Other SQL Server Compact keywords
                // in the string, such as a password, are dropped here, whereas SQL Server Compact
                // applies them.
                Inner.ConnectionString = new SqliteConnectionStringBuilder { DataSource = DataSourceOf(value) }.ConnectionString;
            }
        }

        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
        public override void Open() => Inner.Open();
        public override void Close() => Inner.Close();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => new SqlCeTransaction(this, Inner.BeginTransaction());

        protected override DbCommand CreateDbCommand() => new SqlCeCommand(this);

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }

        internal static string DataSourceOf(string connectionString)
        {
            return (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];
        }
    }

    public sealed class SqlCeEngine
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString) => this.connectionString = connectionString;

        /// <summary>
        /// Creates an empty SQLite file at the data source path. SQL Server Compact builds a
        /// database file of its own format and throws if the file already exists; this stub has no
        /// such check of its own.
        /// </summary>
        public void CreateDatabase() => SqliteConnection.CreateFile(SqlCeConnection.DataSourceOf(connectionString));
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection connection;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        internal SqliteTransaction Inner { get; }

        protected override DbConnection DbConnection => connection;
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

        public override void Commit() => Inner.Commit();
        public override void Rollback() => Inner.Rollback();

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeCommand : DbCommand
    {
        private static readonly Regex Top = new Regex(@"^\s*SELECT TOP \((\d+)\) (.*)$", RegexOptions.Singleline);
        private static readonly Regex SchemaColumns = new Regex(
            @"SELECT COUNT\(COLUMN_NAME\) FROM INFORMATION_SCHEMA\.COLUMNS WHERE TABLE_NAME = '(\w+)' AND COLUMN_NAME =");

        private readonly SqliteCommand inner = new SqliteCommand();
        private SqlCeConnection connection;
        private SqlCeTransaction transaction;

        /// <summary>
        /// The constructor is internal and needs a connection, so commands come only from
        /// CreateCommand on a connection, unlike SqlCeCommand, which has public constructors.
        /// </summary>
        internal SqlCeCommand(SqlCeConnection connection) => DbConnection = connection;

        public override string CommandText { get; set; }

        public override int CommandTimeout
        {
            get => inner.CommandTimeout;
            set => inner.CommandTimeout = value;
        }

        public override CommandType CommandType
        {
            get => inner.CommandType;
            set => inner.CommandType = value;
        }

        public override bool DesignTimeVisible
        {
            get => inner.DesignTimeVisible;
            set => inner.DesignTimeVisible = value;
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get => inner.UpdatedRowSource;
            set => inner.UpdatedRowSource = value;
        }

        protected override DbConnection DbConnection
        {
            get => connection;
            set
            {
                connection = (SqlCeConnection)value;
                inner.Connection = connection?.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set
            {
                transaction = (SqlCeTransaction)value;
                inner.Transaction = transaction?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => inner.Parameters;

        public override void Cancel() => inner.Cancel();
        public override void Prepare() => inner.Prepare();
        protected override DbParameter CreateDbParameter() => inner.CreateParameter();

        public override int ExecuteNonQuery() => Translated().ExecuteNonQuery();
        public override object ExecuteScalar() => Translated().ExecuteScalar();

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new SqlCeDataReader(Translated().ExecuteReader(behavior));

        private SqliteCommand Translated()
        {
            var text = Top.Replace(CommandText, "SELECT $2 LIMIT $1");
            inner.CommandText = SchemaColumns.Replace(text, "SELECT COUNT(*) FROM pragma_table_info('$1') WHERE name =");
            return inner;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteDataReader inner;

        internal SqlCeDataReader(SqliteDataReader inner) => this.inner = inner;

        public override object this[int ordinal] => inner[ordinal];
        public override object this[string name] => inner[name];
        public override int Depth => inner.Depth;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;

        public override bool GetBoolean(int ordinal) => inner.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => inner.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => inner.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => inner.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => inner.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => inner.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => inner.GetEnumerator();
        public override Type GetFieldType(int ordinal) => inner.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => inner.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => inner.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => inner.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => inner.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => inner.GetInt64(ordinal);
        public override string GetName(int ordinal) => inner.GetName(ordinal);
        public override int GetOrdinal(string name) => inner.GetOrdinal(name);
        public override string GetString(int ordinal) => inner.GetString(ordinal);
        public override object GetValue(int ordinal) => inner.GetValue(ordinal);
        public override int GetValues(object[] values) => inner.GetValues(values);
        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);
        public override bool NextResult() => inner.NextResult();
        public override bool Read() => inner.Read();
        public override void Close() => inner.Close();

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
