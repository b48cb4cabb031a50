// Stand-in for ODP.NET (Oracle.DataAccess.Client), which cannot run here: the members that DataRun calls,
// over Npgsql against the PostgreSQL server that stands in for the Oracle server (see oracle-compat.sql).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace Oracle.DataAccess.Client
{
    public enum OracleDbType
    {
        Clob
    }

    public enum OracleBulkCopyOptions
    {
        Default,
        UseInternalTransaction
    }

    public class OracleParameter
    {
        private readonly bool isClob;

        public OracleParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public OracleParameter(string parameterName, OracleDbType type)
        {
            ParameterName = parameterName;
            isClob = type == OracleDbType.Clob;
        }

        public string ParameterName { get; set; }

        public object Value { get; set; }

        // Oracle stores '' as NULL; text and numbers go untyped, so the server converts them as Oracle does
        internal NpgsqlParameter ToNpgsql(string name)
        {
            object value = Value;
            if (value == null || (value is string && (string)value == string.Empty))
            {
                value = DBNull.Value;
            }
            if (value is DateTime)
            {
                return new NpgsqlParameter(name, NpgsqlDbType.Timestamp) { Value = value };
            }
            if (!(value is DBNull))
            {
                value = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return new NpgsqlParameter(name, isClob ? NpgsqlDbType.Text : NpgsqlDbType.Unknown) { Value = value };
        }
    }

    public class OracleConnection : IDisposable
    {
        internal readonly NpgsqlConnection Connection;

        public OracleConnection(string connectionString)
        {
            Connection = new NpgsqlConnection(ToNpgsql(connectionString));
        }

        // (HOST = h)(PORT = p)(SERVICE_NAME = s);User Id=u;Password=w;  ->  the PostgreSQL database s on h:p
        internal static string ToNpgsql(string descriptor)
        {
            Func<string, string> part = pattern => Regex.Match(descriptor, pattern, RegexOptions.IgnoreCase).Groups[1].Value.Trim();
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
            builder.Host = part(@"\(\s*HOST\s*=\s*([^)]*)\)");
            builder.Port = int.Parse(part(@"\(\s*PORT\s*=\s*([^)]*)\)"));
            builder.Database = part(@"\(\s*SERVICE_NAME\s*=\s*([^)]*)\)");
            builder.Username = part(@"User\s*Id\s*=\s*([^;]*)");
            builder.Password = part(@"Password\s*=\s*([^;]*)");
            return builder.ConnectionString;
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Close()
        {
            Connection.Close();
        }

        public OracleTransaction BeginTransaction()
        {
            return new OracleTransaction(Connection.BeginTransaction());
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }

    public class OracleTransaction : IDisposable
    {
        private readonly NpgsqlTransaction transaction;

        internal OracleTransaction(NpgsqlTransaction transaction)
        {
            this.transaction = transaction;
        }

        public void Commit()
        {
            transaction.Commit();
        }

        public void Rollback()
        {
            transaction.Rollback();
        }

        public void Dispose()
        {
            transaction.Dispose();
        }
    }

    public class OracleCommand : IDisposable
    {
        private readonly OracleConnection connection;

        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            this.connection = connection;
        }

        public string CommandText { get; set; }

        // false (ODP.NET's default): parameters are bound in the order their placeholders appear
        public bool BindByName { get; set; }

        public List<OracleParameter> Parameters { get; } = new List<OracleParameter>();

        public int ExecuteNonQuery()
        {
            using (NpgsqlCommand command = ToNpgsql())
            {
                return command.ExecuteNonQuery();
            }
        }

        public object ExecuteScalar()
        {
            using (NpgsqlCommand command = ToNpgsql())
            {
                return command.ExecuteScalar();
            }
        }

        internal NpgsqlCommand ToNpgsql()
        {
            List<string> placeholders;
            NpgsqlCommand command = new NpgsqlCommand(OracleSql.Translate(CommandText, out placeholders), connection.Connection);
            for (int i = 0; i < Parameters.Count; i++)
            {
                string name = BindByName ? Parameters[i].ParameterName.TrimStart(':') : placeholders[i];
                command.Parameters.Add(Parameters[i].ToNpgsql(name));
            }
            return command;
        }

        // holds nothing between calls: each call makes and disposes its own NpgsqlCommand
        public void Dispose()
        {
        }
    }

    public class OracleDataAdapter : IDisposable
    {
        private readonly OracleCommand command;

        public OracleDataAdapter(OracleCommand command)
        {
            this.command = command;
        }

        // Oracle names unquoted identifiers in upper case
        public int Fill(DataTable dataTable)
        {
            using (NpgsqlCommand npgsqlCommand = command.ToNpgsql())
            using (NpgsqlDataReader reader = npgsqlCommand.ExecuteReader())
            {
                dataTable.Load(reader);
            }
            foreach (DataColumn column in dataTable.Columns)
            {
                column.ColumnName = column.ColumnName.ToUpperInvariant();
            }
            return dataTable.Rows.Count;
        }

        // holds nothing between calls: Fill makes and disposes its own NpgsqlCommand
        public void Dispose()
        {
        }
    }

    public class OracleBulkCopyColumnMappingCollection : List<KeyValuePair<string, string>>
    {
        public void Add(string sourceColumn, string destinationColumn)
        {
            Add(new KeyValuePair<string, string>(sourceColumn, destinationColumn));
        }
    }

    public class OracleBulkCopy
    {
        private readonly OracleConnection connection;
        private readonly OracleBulkCopyOptions options;

        public OracleBulkCopy(string connectionString, OracleBulkCopyOptions options)
        {
            connection = new OracleConnection(connectionString);
            this.options = options;
        }

        /// <summary>
        /// Here the timeout applies to each single-row insert. In ODP.NET it is the number of
        /// seconds allowed for the whole bulk copy.
        /// </summary>
        public int BulkCopyTimeout { get; set; }

        public string DestinationTableName { get; set; }

        /// <summary>
        /// Never read in this stub: every row is sent as its own insert command. ODP.NET sends the
        /// rows in batches of this size.
        /// </summary>
        public int BatchSize { get; set; }

        public OracleBulkCopyColumnMappingCollection ColumnMappings { get; } = new OracleBulkCopyColumnMappingCollection();

        public void WriteToServer(DataTable table)
        {
            connection.Open();
            NpgsqlTransaction transaction = options == OracleBulkCopyOptions.UseInternalTransaction ? connection.Connection.BeginTransaction() : null;
            string sql = string.Format("insert into {0} ({1}) values ({2})", DestinationTableName,
                string.Join(",", ColumnMappings.Select(m => m.Value)), string.Join(",", ColumnMappings.Select((m, i) => "@p" + i)));
            foreach (DataRow row in table.Rows)
            {
                using (NpgsqlCommand command = new NpgsqlCommand(sql, connection.Connection))
                {
                    command.CommandTimeout = BulkCopyTimeout;
                    for (int i = 0; i < ColumnMappings.Count; i++)
                    {
                        command.Parameters.Add(new OracleParameter(":p" + i, row[ColumnMappings[i].Key]).ToNpgsql("p" + i));
                    }
                    command.ExecuteNonQuery();
                }
            }
            if (transaction != null)
            {
                transaction.Commit();
            }
        }

        public void Close()
        {
            connection.Dispose();
        }
    }

    // The Oracle SQL that DataRun writes and PostgreSQL reads otherwise; the rest is in oracle-compat.sql
    internal static class OracleSql
    {
        public static string Translate(string sql, out List<string> placeholders)
        {
            List<string> literals = new List<string>();
            string code = Regex.Replace(sql, "'(?:[^']|'')*'", m =>
            {
                literals.Add(m.Value);
                return "\u0001" + (literals.Count - 1) + "\u0001";
            });
            code = Regex.Replace(code, @"\bSYSDATE\b", "LOCALTIMESTAMP(0)", RegexOptions.IgnoreCase);
            List<string> names = new List<string>();
            code = Regex.Replace(code, @"(?<![:\w]):(\w+)", m =>
            {
                if (!names.Contains(m.Groups[1].Value))
                {
                    names.Add(m.Groups[1].Value);
                }
                return "@" + m.Groups[1].Value;
            });
            placeholders = names;
            code = AliasDerivedTables(code);
            code = Regex.Replace(code, @"\bwhere\s+rownum\s*=\s*1\s*$", "limit 1", RegexOptions.IgnoreCase);
            return Regex.Replace(code, "\u0001(\\d+)\u0001", m => literals[int.Parse(m.Groups[1].Value)]);
        }

        // Oracle takes "from (select ...) where ..." without an alias; PostgreSQL 15 needs one
        private static string AliasDerivedTables(string code)
        {
            int alias = 0;
            Regex fromParen = new Regex(@"\bfrom\s*\(", RegexOptions.IgnoreCase);
            Match from = fromParen.Match(code);
            while (from.Success)
            {
                int depth = 0;
                int end = from.Index + from.Length - 1;
                for (; end < code.Length; end++)
                {
                    depth += code[end] == '(' ? 1 : code[end] == ')' ? -1 : 0;
                    if (depth == 0)
                    {
                        break;
                    }
                }
                if (end < code.Length && Regex.IsMatch(code.Substring(end + 1), @"^\s*(where\b|group\b|order\b|union\b|\)|$)", RegexOptions.IgnoreCase))
                {
                    code = code.Insert(end + 1, " oracle_from_" + alias++);
                }
                from = fromParen.Match(code, from.Index + from.Length);
            }
            return code;
        }
    }
}
