// Stand-in for the Exon host framework: ILVSLib.Datastores on SQLite (Mono.Data.Sqlite) in place of SQL Server.
// A connection string keeps SQL Server's form: Data Source is the folder of the databases, Initial catalog the database.
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace ILVSLib.Datastores
{
	public enum ConnectionType { AdoNet }

	public class DatastoreSpec
	{
		public DatastoreSpec(string connectionString) { ConnectionString = connectionString; }
		public string ConnectionString { get; }
	}

	public static class Datastores
	{
		public static Datastore CreateDatastore(string conStr, ConnectionType type)
		{
			return new Datastore(conStr);
		}
	}

	[SqliteFunction(Name = "NEWID", Arguments = 0, FuncType = FunctionType.Scalar)]
	public class NewIdFunction : SqliteFunction
	{
		public override object Invoke(object[] args) { return Guid.NewGuid().ToString(); }
	}

	public class Datastore
	{
		private readonly SqliteConnection m_Con;
		private SqliteTransaction m_Txn;  //while open, every statement runs in it

		static Datastore() { SqliteFunction.RegisterFunction(typeof(NewIdFunction)); }

		public Datastore(string conStr)
		{
			string file = Path.Combine(ilLIB.ReadToken("Data Source", conStr, ";"), ilLIB.ReadToken("Initial catalog", conStr, ";") + ".sqlite");
			m_Con = new SqliteConnection("Data Source=" + file + ";BinaryGUID=False");
			m_Con.Open();
		}

		// Rewrites the T-SQL forms that the code uses and SQLite lacks; null when the statement must not run.
		private string ToSQLite(string sql)
		{
			var m = Regex.Match(sql, @"^\s*IF EXISTS \(SELECT \* FROM dbo\.sysobjects WHERE id = OBJECT_ID\('([^']*)'\)\)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (m.Success)
			{
				if (!ObjectExists(m.Groups[1].Value, "name")) return null;
				sql = m.Groups[2].Value;
			}
			sql = Regex.Replace(sql, @"ALTER TABLE\s+(\S+)\s+ADD\s+CONSTRAINT\s+(\S+)\s+UNIQUE\s*\(", "CREATE UNIQUE INDEX $2 ON $1 (", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"\[dbo\]\.", "", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
			return Regex.Replace(sql, @"\bIsNull\(", "IfNull(", RegexOptions.IgnoreCase);
		}
		private SqliteCommand Command(string sql)
		{
			return new SqliteCommand(sql, m_Con, m_Txn);
		}
		private bool ObjectExists(string name, string field)
		{
			var cmd = Command("Select Count(*) From sqlite_master Where " + field + " = @n");
			cmd.Parameters.AddWithValue("@n", name);
			return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
		}
		public bool TableExists(string name)
		{
			return ObjectExists(name, "type = 'table' and name");
		}
		public void ExecScript(string sql, object prms = null, string p3 = null, object txn = null)
		{
			sql = ToSQLite(sql);
			if (sql != null) Command(sql).ExecuteNonQuery();
		}
		public void ExecMultipleScripts(string script, object txn = null)
		{
			ExecScript(script, null, null, txn);
		}
		public void ClearSchemaTables()
		{
			//Nothing of the schema is cached here: SQLite reads it anew.
		}
		public DataTable CreateAndLoadDatatable(string name, string sql, object txn = null)
		{
			var dt = new DataTable(name);
			new SqliteDataAdapter(Command(ToSQLite(sql))).Fill(dt);
			return dt;
		}
		public object StartTransaction()
		{
			return m_Txn = m_Con.BeginTransaction();
		}
		public void CommitTransaction(object txn)
		{
			m_Txn.Commit();
			m_Txn = null;
		}
		public void RollbackTransaction(object txn)
		{
			m_Txn.Rollback();
			m_Txn = null;
		}
		// Insert, update and delete commands for the columns of dt, keyed on the comma-separated keyFields.
		public SqliteDataAdapter GetCommands(DataTable dt, string table, string keyFields, string p4)
		{
			var cols = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
			var keys = keyFields.Split(',');
			string where = " Where " + string.Join(" and ", keys.Select(k => k + " = @o_" + k));
			return new SqliteDataAdapter
			{
				InsertCommand = Command(string.Format("Insert Into {0} ({1}) Values ({2})", table, string.Join(",", cols), string.Join(",", cols.Select(c => "@" + c))), cols, new string[0]),
				UpdateCommand = Command("Update " + table + " Set " + string.Join(",", cols.Select(c => c + " = @" + c)) + where, cols, keys),
				DeleteCommand = Command("Delete From " + table + where, new string[0], keys)
			};
		}
		private SqliteCommand Command(string sql, string[] cols, string[] keys)
		{
			var cmd = Command(sql);
			foreach (var c in cols) cmd.Parameters.Add(new SqliteParameter("@" + c) { SourceColumn = c });
			foreach (var k in keys) cmd.Parameters.Add(new SqliteParameter("@o_" + k) { SourceColumn = k, SourceVersion = DataRowVersion.Original });
			return cmd;
		}
		public void UpdateDB(DataTable dt, string table, SqliteDataAdapter commands, object txn = null)
		{
			commands.InsertCommand.Transaction = commands.UpdateCommand.Transaction = commands.DeleteCommand.Transaction = m_Txn;
			commands.Update(dt);
		}
	}
}
