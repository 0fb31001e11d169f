/*
 * Runs SQL and stored procedures against the database of the DMS connection string, making every
 * connection, command and adapter through the provider factory of its providerName. Execute and
 * ExecuteNonQuery each open and dispose their own connection and report a failure in error instead
 * of throwing. The stored-procedure path shares con, tran and cmd across calls and needs this
 * order: StartTransaction, NewCommand, the AddParmeters methods, ExecuteStored, then Commit only
 * if error came back empty, since ExecuteStored rolls back by itself otherwise.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace OBTETIX.CoreSIE
{
    /// <summary>
    /// The DMS database (connection string "DMS"), through the ADO.NET provider its providerName names
    /// </summary>
    public class Connection
    {
        private DbProviderFactory factory;
        private string connection_string;
        /// <summary>
        /// Set by StartTransaction and NewCommand; con stays open until Commit or Rollback closes
        /// it.
        /// </summary>
        private DbConnection con;
        private DbTransaction tran;
        private DbCommand cmd;

        public Connection()
        {
            // Without a DMS entry this is null and the next line throws NullReferenceException.
            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["DMS"];
            factory = DbProviderFactories.GetFactory(setting.ProviderName);
            connection_string = setting.ConnectionString;
        }

        private DbConnection Open()
        {
            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = connection_string;
            connection.Open();
            return connection;
        }

        private DbCommand CreateCommand(DbConnection connection, string sql)
        {
            DbCommand command = factory.CreateCommand();
            command.Connection = connection;
            command.CommandText = sql;
            return command;
        }

        private DataTable Fill(DbCommand command)
        {
            DataTable dt = new DataTable();
            using (DbDataAdapter adapter = factory.CreateDataAdapter())
            {
                adapter.SelectCommand = command;
                adapter.Fill(dt);
            }
            return dt;
        }

        /// <summary>
        /// On any failure this returns null with the exception's message in error; the filled table
        /// stays usable after the connection closes.
        /// </summary>
        public DataTable Execute(string sql, out string error)
        {
            error = "";
            try
            {
                using (DbConnection connection = Open())
                {
                    return Fill(CreateCommand(connection, sql));
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// finished turns true in the finally block whether or not the statement threw; the
        /// affected-row count is dropped.
        /// </summary>
        public bool ExecuteNonQuery(string sql, out string error, ref bool finished)
        {
            error = "";
            try
            {
                using (DbConnection connection = Open())
                {
                    CreateCommand(connection, sql).ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                finished = true;
            }
        }

        public void StartTransaction()
        {
            con = Open();
            tran = con.BeginTransaction();
        }

        public void NewCommand()
        {
            // Needs StartTransaction first; ExecuteStored replaces the empty text with the
            // procedure name, and each call starts with no parameters.
            cmd = CreateCommand(con, "");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Transaction = tran;
        }

        private void AddParameter(string name, DbType type, object value, bool output)
        {
            DbParameter parameter = cmd.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Value = value;
            if (output)
            {
                parameter.Direction = ParameterDirection.Output;
                parameter.Size = 4000;
            }
            cmd.Parameters.Add(parameter);
        }

        public void AddParmetersVarChar(string name, string value, bool output)
        {
            AddParameter(name, DbType.String, value, output);
        }

        public void AddParmetersDateTime(string name, string value, bool output)
        {
            // Only exact yyyy-MM-dd text parses; anything else throws FormatException here,
            // outside ExecuteStored's try block.
            AddParameter(name, DbType.DateTime, DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture), output);
        }

        public void AddParmetersDecimal(string name, string value, bool output)
        {
            // Invariant culture makes the dot the decimal separator on any machine, so "70000.00"
            // gives 70000.00.
            AddParameter(name, DbType.Decimal, decimal.Parse(value, CultureInfo.InvariantCulture), output);
        }

        public void AddParmetersInt(string name, string value, bool output)
        {
            AddParameter(name, DbType.Int32, int.Parse(value, CultureInfo.InvariantCulture), output);
        }

        /// <summary>
        /// Runs the stored procedure in the transaction; error is the exception's message or the procedure's output text
        /// </summary>
        public DataTable ExecuteStored(string name, out string error)
        {
            error = "";
            DataTable dt = new DataTable();
            try
            {
                cmd.CommandText = name;
                dt = Fill(cmd);
                // The last output parameter wins; Convert.ToString turns null or DBNull into an
                // empty string, so an unset output counts as success.
                foreach (DbParameter parameter in cmd.Parameters)
                {
                    if (parameter.Direction == ParameterDirection.Output)
                    {
                        error = Convert.ToString(parameter.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            // Any error text rolls back and closes con, so the caller must not Commit then; dt
            // stays an empty table if Fill threw.
            if (error != "")
            {
                Rollback();
            }
            return dt;
        }

        /// <summary>
        /// Rolls back the transaction of StartTransaction and closes its connection, unless that is done already
        /// </summary>
        public void Rollback()
        {
            // The state check makes a second call, or one after Commit closed con, do nothing.
            if (tran != null && con.State == ConnectionState.Open)
            {
                tran.Rollback();
                con.Close();
            }
        }

        public void Commit()
        {
            tran.Commit();
            con.Close();
        }
    }
}
