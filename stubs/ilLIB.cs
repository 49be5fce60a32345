// Stand-in for the Exon host framework: ILVSLib, ILStandardLIB and Extensions, the members that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using HostServices;
using ILStandardLIB;

namespace ILVSLib
{
	public class ilAppFlags
	{
		public bool FilterWPNodes, IsStandAlone = true, DisableDeleteProject, DisableUserLogin, DisableUserIsAlive = true, ShowWPCode, ShowWPId = true,
			DisableUsersEdit, DisableExportProject, DisableImportProject, ShowAboutForm = true, EnableExit = true, ShowAutoHideButton = true, ShowServerName = true, EnableWPs = true;
		public string UserGID;
	}

	public static class ilLIB
	{
		public static ilAppFlags AppFlags = new ilAppFlags();
		public static ApplicationGlobalObject ApplicationGlobalObject { get; set; }

		public static void ThrowExceptionSNH(string msg) { throw new Exception("Should not happen: " + msg); }
		public static void ThrowExceptionNIY(string msg) { throw new NotImplementedException(msg); }
		public static void MessageException(string msg) { throw new Exception(msg); }
		public static double s2d(string s)
		{
			double d;
			return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out d) ? d : 0;
		}
		public static bool IsZero(double d) { return Math.Abs(d) < 1e-9; }
		public static bool IsNull(object o) { return o == null || o == DBNull.Value; }
		public static int ToInt(object o, int def)
		{
			int i;
			return !IsNull(o) && int.TryParse(o.ToString(), out i) ? i : def;
		}
		// Reads key's value from "k1=v1;k2=v2"; "" when missing.
		public static string ReadToken(string key, string src, string sep)
		{
			var kv = src.Split(new[] { sep }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2))
				.FirstOrDefault(p => p.Length == 2 && string.Compare(p[0].Trim(), key, true) == 0);
			return kv == null ? "" : kv[1].Trim();
		}
		public static string WriteToken(string key, string src, string value, string sep)
		{
			var parts = src.Split(new[] { sep }, StringSplitOptions.RemoveEmptyEntries).Where(p => string.Compare(p.Split('=')[0].Trim(), key, true) != 0);
			return string.Join(sep, parts.Concat(new[] { key + "=" + value }));
		}
		public static object CloneObject(object o)
		{
			var bf = new BinaryFormatter();
			var ms = new MemoryStream();
			bf.Serialize(ms, o);
			ms.Position = 0;
			return bf.Deserialize(ms);
		}
		// A row for each item, unchanged as if loaded; null when there are no items.
		public static DataTable ToDataTable<T>(IEnumerable<T> items, string name)
		{
			if (!items.Any()) return null;
			var dt = TableFromObject(typeof(T), name);
			foreach (var i in items) dt.Rows.Add(typeof(T).GetProperties().Select(p => p.GetValue(i) ?? DBNull.Value).ToArray());
			dt.AcceptChanges();
			return dt;
		}
		public static DataTable TableFromObject(Type type, string name)
		{
			var dt = new DataTable(name);
			foreach (var p in type.GetProperties()) dt.Columns.Add(p.Name, p.PropertyType);
			return dt;
		}
		public static void SetColumnsToEditable(DataTable dt, string columns)
		{
			var editable = columns.Split(';');
			foreach (DataColumn c in dt.Columns) c.ReadOnly = !editable.Contains(c.ColumnName);
		}
	}

	public class ilWaitMessageFrm : Form
	{
		public void ShowWait(string caption, string text)
		{
			Text = caption;
			Show();
		}
		public void CloseWait()
		{
			Close();
		}
	}

	// The running Exon application.
	public class ApplicationGlobalObject
	{
		private readonly Services m_Services;
		private static readonly string[][] m_UnitAliases = {
			new[] { "EACH", "M", "M2", "M3" }, new[] { "EACH", "CM", "CM2", "CM3" }, new[] { "EACH", "MM", "MM2", "MM3" },
			new[] { "EACH", "FT", "SQ FT", "CU FT" }, new[] { "EACH", "YD", "SQ YD", "CU YD" }, new[] { "EACH", "INCH", "SQ IN", "CU IN" } };

		public ApplicationGlobalObject(Services services) { m_Services = services; }
		public event Action<string> Notified;

		// The units of each unit system, by dimension: count, length, area, volume.
		public string[][] UnitAliases() { return m_UnitAliases; }
		public void SendNotification(string name) { Notified?.Invoke(name); }
		// What Exon does when a measurement is dropped on work packages.
		public void UpdateMeasurementWPs(Guid operationId, object proj, Guid msrmntGID, Dictionary<Guid, string> wpFuncs)
		{
			var ps = m_Services.ProjectsHostServices;
			var msrmnt = new Measurement(ps, msrmntGID, DataRowState.Unchanged);
			DataTable dt = ps.LoadMeasurementWPs(operationId, msrmntGID);
			foreach (var wp in wpFuncs)
			{
				if (dt.Select(string.Format("WPGID = '{0}'", wp.Key)).Length > 0) continue;
				DataRow dr = dt.NewRow();
				if (dt.Columns.Contains("ProjGID")) dr["ProjGID"] = new Guid(ps.ProjGID);
				dr["MSRMNTGID"] = msrmntGID;
				dr["WPGID"] = wp.Key;
				dr["Func"] = wp.Value;
				dr["Value"] = msrmnt.MSRMNTValue;
				dt.Rows.Add(dr);
			}
			ps.SaveMeasurementWPs(operationId, dt.GetChanges() ?? dt.Clone(), msrmnt, null);  //the new rows
			ps.AfterMeasurementSave(new ProjectDomain(operationId), msrmnt, null);
		}
	}
}

namespace ILStandardLIB
{
	public static class ilStandardLIB
	{
		// Returns the text before token and leaves the rest in s.
		public static string StrUpToToken(ref string s, string token)
		{
			int i = s.IndexOf(token);
			string res = i < 0 ? s : s.Substring(0, i);
			s = i < 0 ? "" : s.Substring(i + token.Length);
			return res;
		}
	}

	public static class UnitsLIB
	{
		// The unit of dimension type (1..4) in the unit system of unit.
		public static string UnitOfType(string[][] aliases, string unit, int type)
		{
			var units = aliases.FirstOrDefault(u => Array.IndexOf(u, unit, 1) > 0);
			return units == null ? "EACH" : units[type - 1];
		}
	}
}

namespace Extensions
{
	public static class StringExtensions
	{
		public static int ToIntegerV2(this string s)
		{
			int i;
			return int.TryParse(s, out i) ? i : 0;
		}
	}
}
