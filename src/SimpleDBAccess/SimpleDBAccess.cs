/*
 * Builds SQL text from a table name, field names and a where clause, and runs it over connections
 * from LinqDBAccess.OpenConnection. SimpleDBReader returns the rows of a SELECT as a DataTable.
 * SimpleDBWriter runs its queued commands on one connection inside one transaction, and commits
 * only after every command succeeds. Values are passed as parameters, while names and where
 * formats are pasted into the text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace DORDARIO.DzIMAGE.DzImageViewer.SimpleDBAccess
{
	public class WhereClause
	{
		public string format;
		public Dictionary<string, object> args = new Dictionary<string, object>();

		public static void AddParameters(DbCommand command, IDictionary<string, object> args)
		{
			// Each key must already carry its prefix, as in "@id"; a null value is sent as DBNull,
			// so the column receives NULL.
			foreach (var arg in args) {
				var p = command.CreateParameter();
				p.ParameterName = arg.Key;
				p.Value = arg.Value ?? DBNull.Value;
				command.Parameters.Add(p);
			}
		}
	}

	public class SimpleDBReader
	{
		public string tablename;
		public List<string> fields = new List<string>();
		public WhereClause @where = new WhereClause();

		public DataTable DoRead()
		{
			using (var connection = LinqDBAccess.OpenConnection())
			using (var command = connection.CreateCommand()) {
				// Fields are joined in list order: fields id and col_code on table t with format
				// "x = @x" give SELECT id, col_code FROM t WHERE x = @x.
				command.CommandText = "SELECT " + string.Join(", ", fields) + " FROM " + tablename + " WHERE " + @where.format;
				WhereClause.AddParameters(command, @where.args);
				var table = new DataTable();
				using (var reader = command.ExecuteReader()) table.Load(reader);
				return table;
			}
		}
	}

	public class SimpleDBWriter
	{
		public enum CommandKind { INSERT, UPDATE, UPDATE_SEVERAL }

		public class Command
		{
			public CommandKind kind;
			// The table name, or for UPDATE_SEVERAL the whole batch of statements.
			public string tablename;
			public Dictionary<string, object> fields = new Dictionary<string, object>();
			public WhereClause @where = new WhereClause();
		}

		public List<Command> CommandList = new List<Command>();

		public Command NewCommand()
		{
			return new Command();
		}

		public void DoWrite()
		{
			using (var connection = LinqDBAccess.OpenConnection())
			using (var transaction = connection.BeginTransaction()) {
				foreach (var o in CommandList) {
					using (var command = connection.CreateCommand()) {
						command.Transaction = transaction;
						var names = o.fields.Keys;
						// With fields a and b, INSERT gives INSERT INTO t (a, b) VALUES (@a, @b)
						// and UPDATE gives UPDATE t SET a = @a, b = @b WHERE followed by the where
						// format; UPDATE_SEVERAL runs tablename itself as SQL.
						if (o.kind == CommandKind.INSERT) command.CommandText = "INSERT INTO " + o.tablename + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", names.Select(k => "@" + k)) + ")";
						else if (o.kind == CommandKind.UPDATE) command.CommandText = "UPDATE " + o.tablename + " SET " + string.Join(", ", names.Select(k => k + " = @" + k)) + " WHERE " + o.@where.format;
						else command.CommandText = o.tablename;
						// Field values are bound under "@" plus the field name to match the
						// placeholders built above, and the where arguments are bound after them.
						WhereClause.AddParameters(command, o.fields.ToDictionary(f => "@" + f.Key, f => f.Value));
						WhereClause.AddParameters(command, o.@where.args);
						command.ExecuteNonQuery();
					}
				}
				// If any command throws, disposing the transaction without a commit rolls back
				// every earlier command in the list.
				transaction.Commit();
			}
		}
	}
}
