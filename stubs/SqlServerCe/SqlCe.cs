// Stand-in for SQL Server, where the wbMaster database lives: a small ADO.NET provider that LINQ to
// SQL loads through its SQL CE seam (a database name ending in .sdf, and this factory registered as
// System.Data.SqlServerCe.3.5 in the program's app.config). It hands every command on to MariaDB
// through MySqlConnector, in sql_mode=MSSQL, and rewrites only what MariaDB does not take.
using System.Collections;
using System.Data.Common;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        public override DbConnection CreateConnection()
        {
            return new SqlCeConnection();
        }
    }

    /// <summary>
    /// Takes MySqlConnector's connection string, with ".sdf" after the database name.
    /// </summary>
    public class SqlCeConnection : DbConnection
    {
        internal readonly MySqlConnection Inner = new MySqlConnection();
        string connectionString;

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value;
                var builder = new MySqlConnectionStringBuilder(value);
                builder.Database = Regex.Replace(builder.Database, @"\.sdf$", "", RegexOptions.IgnoreCase);
                Inner.ConnectionString = builder.ConnectionString;
            }
        }

        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Close() { Inner.Close(); }

        public override void Open()
        {
            Inner.Open();
            new MySqlCommand("SET sql_mode = 'MSSQL'", Inner).ExecuteNonQuery();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new SqlCeTransaction(this, Inner.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand { Connection = this };
        }
    }

    public class SqlCeTransaction : DbTransaction
    {
        readonly SqlCeConnection connection;
        internal readonly MySqlTransaction Inner;

        public SqlCeTransaction(SqlCeConnection connection, MySqlTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        protected override DbConnection DbConnection { get { return connection; } }
        public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }
        public override void Commit() { Inner.Commit(); }
        public override void Rollback() { Inner.Rollback(); }
    }

    public class SqlCeCommand : DbCommand
    {
        static readonly Regex Exec = new Regex(@"^EXEC @RETURN_VALUE = \[(\w+)\]\.\[(\w+)\](.*)$", RegexOptions.Singleline);
        static readonly Regex ExecArgument = new Regex(@"@(\w+) = (@\w+)( OUTPUT)?");
        static readonly Regex Top = new Regex(@"^SELECT TOP \((\d+)\) (.*)$", RegexOptions.Singleline);

        readonly MySqlCommand inner = new MySqlCommand();
        SqlCeConnection connection;
        SqlCeTransaction transaction;

        public override string CommandText { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get { return connection; } set { connection = (SqlCeConnection)value; } }
        protected override DbTransaction DbTransaction { get { return transaction; } set { transaction = (SqlCeTransaction)value; } }
        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }
        protected override DbParameter CreateDbParameter() { return inner.CreateParameter(); }
        public override void Cancel() { inner.Cancel(); }
        /// <summary>
        /// Prepare does nothing in this stub, so commands always run unprepared, while
        /// SqlCeCommand.Prepare creates a prepared version of the command on the data source.
        /// </summary>
        public override void Prepare() { }

        public override int ExecuteNonQuery()
        {
            MySqlCommand command = Rewritten();
            Match exec = Exec.Match(CommandText);
            if (!exec.Success)
                return command.ExecuteNonQuery();

            // EXEC @RETURN_VALUE = [dbo].[Name] @A = @p0, @B = @p1 OUTPUT: the procedure is called
            // with its arguments matched by name, and its output values are handed back.
            var call = new MySqlCommand(exec.Groups[1].Value + "." + exec.Groups[2].Value, command.Connection, command.Transaction);
            call.CommandType = CommandType.StoredProcedure;
            MatchCollection arguments = ExecArgument.Matches(exec.Groups[3].Value);
            foreach (Match argument in arguments)
                call.Parameters.Add(new MySqlParameter(argument.Groups[1].Value, inner.Parameters[argument.Groups[2].Value].Value)
                {
                    Direction = argument.Groups[3].Success ? ParameterDirection.InputOutput : ParameterDirection.Input
                });
            int result = call.ExecuteNonQuery();
            foreach (Match argument in arguments)
                if (argument.Groups[3].Success)
                    inner.Parameters[argument.Groups[2].Value].Value = call.Parameters[argument.Groups[1].Value].Value;
            // The return value is set to 0 whatever the procedure did, whereas SQL Server hands
            // back the value of the procedure's RETURN statement.
            inner.Parameters["@RETURN_VALUE"].Value = 0;
            return result;
        }

        public override object ExecuteScalar()
        {
            return Rewritten().ExecuteScalar();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new SqlCeDataReader(Rewritten().ExecuteReader(behavior));
        }

        MySqlCommand Rewritten()
        {
            inner.Connection = connection.Inner;
            inner.Transaction = transaction == null ? null : transaction.Inner;
            inner.CommandType = CommandType;
            inner.CommandText = Top.Replace(CommandText, "SELECT $2 LIMIT $1").Replace("CONVERT(Int,@@IDENTITY)", "@@IDENTITY");
            return inner;
        }
    }

    /// <summary>
    /// LINQ to SQL wants every reader of this type. Values are converted to the type asked for.
    /// </summary>
    public class SqlCeDataReader : DbDataReader
    {
        readonly MySqlDataReader inner;

        public SqlCeDataReader(MySqlDataReader inner)
        {
            this.inner = inner;
        }

        public override int Depth { get { return inner.Depth; } }
        public override int FieldCount { get { return inner.FieldCount; } }
        public override bool HasRows { get { return inner.HasRows; } }
        public override bool IsClosed { get { return inner.IsClosed; } }
        public override int RecordsAffected { get { return inner.RecordsAffected; } }
        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
        public override void Close() { inner.Close(); }
        public override bool Read() { return inner.Read(); }
        public override bool NextResult() { return inner.NextResult(); }
        public override DataTable GetSchemaTable() { return inner.GetSchemaTable(); }
        public override IEnumerator GetEnumerator() { return inner.GetEnumerator(); }
        public override string GetName(int ordinal) { return inner.GetName(ordinal); }
        public override int GetOrdinal(string name) { return inner.GetOrdinal(name); }
        public override string GetDataTypeName(int ordinal) { return inner.GetDataTypeName(ordinal); }
        public override Type GetFieldType(int ordinal) { return inner.GetFieldType(ordinal); }
        public override object GetValue(int ordinal) { return inner.GetValue(ordinal); }
        public override int GetValues(object[] values) { return inner.GetValues(values); }
        public override bool IsDBNull(int ordinal) { return inner.IsDBNull(ordinal); }
        /// <summary>
        /// These getters convert the stored value with Convert, so a tinyint column read by
        /// GetBoolean gives true for 1; SqlCeDataReader, like ADO.NET readers generally, throws
        /// InvalidCastException when the column's type differs from the one asked for.
        /// </summary>
        public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(GetValue(ordinal)); }
        public override byte GetByte(int ordinal) { return Convert.ToByte(GetValue(ordinal)); }
        public override char GetChar(int ordinal) { return Convert.ToChar(GetValue(ordinal)); }
        public override DateTime GetDateTime(int ordinal) { return Convert.ToDateTime(GetValue(ordinal)); }
        public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(GetValue(ordinal)); }
        public override double GetDouble(int ordinal) { return Convert.ToDouble(GetValue(ordinal)); }
        public override float GetFloat(int ordinal) { return Convert.ToSingle(GetValue(ordinal)); }
        public override Guid GetGuid(int ordinal) { return inner.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return Convert.ToInt16(GetValue(ordinal)); }
        public override int GetInt32(int ordinal) { return Convert.ToInt32(GetValue(ordinal)); }
        public override long GetInt64(int ordinal) { return Convert.ToInt64(GetValue(ordinal)); }
        public override string GetString(int ordinal) { return Convert.ToString(GetValue(ordinal)); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
    }
}
