// Stands in for Microsoft SQL Server, which can't be had here: a DbProviderFactory that hands on to MySqlConnector
// and MariaDB (stubs/dms.sql), turning the T-SQL forms that DataSystem sends into MariaDB's.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace SqlServerStandIn
{
    public sealed class SqlServerStandInFactory : DbProviderFactory
    {
        public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();

        public override DbConnection CreateConnection() => new MySqlConnection();

        public override DbCommand CreateCommand() => new StandInCommand();

        // MySqlConnector's own adapter takes only its own command type
        public override DbDataAdapter CreateDataAdapter() => new StandInDataAdapter();
    }

    public sealed class StandInDataAdapter : DbDataAdapter
    {
    }

    public sealed class StandInCommand : DbCommand
    {
        private readonly MySqlCommand inner = new MySqlCommand();

        private static string Translate(string sql)
        {
            const RegexOptions ic = RegexOptions.IgnoreCase;
            sql = Regex.Replace(sql, @"\s*WITH\s*\(\s*NOLOCK\s*\)", "", ic);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", ic);
            sql = Regex.Replace(sql, @"\bGetDate\s*\(\s*\)", "NOW()", ic);
            sql = Regex.Replace(sql, @"\bLEN\s*\(", "CHAR_LENGTH(", ic);
            sql = Regex.Replace(sql, @"\bCONVERT\s*\(\s*CHAR\s*\(\s*(\d+)\s*\)\s*,\s*([^,]+?)\s*,\s*120\s*\)", "CAST($2 AS CHAR($1))", ic);
            Match top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s", ic);
            if (top.Success)
            {
                sql = "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            }
            return sql;
        }

        /// <summary>
        /// Unlike SqlCommand, which sends CommandText to the server as set, this setter rewrites it
        /// first (dropping WITH (NOLOCK), ISNULL to IFNULL, GetDate() to NOW(), LEN to CHAR_LENGTH,
        /// CONVERT(CHAR(n), x, 120) to CAST, a leading SELECT TOP n to LIMIT n), and the getter
        /// returns the rewritten text.
        /// </summary>
        public override string CommandText { get => inner.CommandText; set => inner.CommandText = Translate(value); }
        public override int CommandTimeout { get => inner.CommandTimeout; set => inner.CommandTimeout = value; }
        public override CommandType CommandType { get => inner.CommandType; set => inner.CommandType = value; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get => inner.UpdatedRowSource; set => inner.UpdatedRowSource = value; }
        protected override DbConnection DbConnection { get => inner.Connection; set => inner.Connection = (MySqlConnection)value; }
        protected override DbParameterCollection DbParameterCollection => inner.Parameters;
        protected override DbTransaction DbTransaction { get => inner.Transaction; set => inner.Transaction = (MySqlTransaction)value; }

        public override void Cancel() => inner.Cancel();
        public override int ExecuteNonQuery() => inner.ExecuteNonQuery();
        public override object ExecuteScalar() => inner.ExecuteScalar();
        public override void Prepare() => inner.Prepare();
        protected override DbParameter CreateDbParameter() => inner.CreateParameter();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => inner.ExecuteReader(behavior);
    }
}
