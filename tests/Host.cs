using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using evnoRia;
using HostServices;
using ILVSLib.Datastores;
using ralnedexPluginDefinitions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ralnedexPlgInHost.Tests
{
	// The host's part: the services as the start joins them, an operation, and the rows that Exon draws.
	public class Host
	{
		/// <summary>
		/// A new GUID per instance keeps every Host's folder apart from every other Host's folder.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "ralnedexTests", Guid.NewGuid().ToString());
		public Services Services;
		public readonly List<MeasurementData> Received = new List<MeasurementData>();
		public readonly List<AssemblySpec> Assemblies = new List<AssemblySpec>();
		/// <summary>
		/// The callback registered in Open returns this for every measurement, so setting it false
		/// makes the plugin's callback refuse.
		/// </summary>
		public bool Accept = true;
		public readonly Guid CategoryGID = Guid.NewGuid();

		public Host()
		{
			// A static, so it is set before the start and holds for every Host in the run.
			ralnedexPluginApplicationManagementHostServices.UserCode = "tester";
			Services = Program.Start(Folder);
		}
		public ralnedexPluginProjectsHostServices Projects { get { return (ralnedexPluginProjectsHostServices)Services.ProjectsHostServices; } }
		public Datastore Db { get { return Projects.Datastore; } }

		public static BOQItem[] Items()
		{
			return new[]
			{
				new BOQItem { Id = 1, ItemType = 0, Code = "A", Description = "Substructure" },
				new BOQItem { Id = 2, ParentId = 1, ItemType = 1, Code = "A.1", Description = "Excavation", Unit = "M3", Price = 12.5 },
				new BOQItem { Id = 3, ParentId = 1, ItemType = 1, Code = "A.2", Description = "Blinding", Unit = "M2", Price = 8 }
			};
		}
		public ralnedexPluginParams Params(Guid operationId)
		{
			// The cast holds only for operations registered with ralnedexPluginParams, as Open and
			// the tests register them; other data throws InvalidCastException.
			return (ralnedexPluginParams)Operations.GetOperationData(operationId).Data;
		}
		public Guid Open(string code, BOQItem[] items, ralnedexOperationType op = ralnedexOperationType.notViewMeasurements, AssemblySpec assembly = null)
		{
			// Each passed measurement is kept in Received, and each assembly passed back is kept
			// in Assemblies.
			var operationId = Operations.NewOperation(new ralnedexPluginParams(code, op, items, md => { Received.Add(md); return Accept; }, assembly, a => Assemblies.Add(a)));
			Projects.InitProject(operationId, Guid.Empty);
			return operationId;
		}
		public Guid Measurement(string descr, string unit, int type, double value, double[] qnts, Guid sheet)
		{
			var id = Guid.NewGuid();
			// Insert Or Ignore lets every call repeat this, so all measurements of a Host share
			// the one "Walls" category row.
			Db.ExecScript(string.Format("Insert Or Ignore Into alcPMMeasurementCategs (MCGID, MCProjGID, MCDescr) Values ('{0}', '{1}', 'Walls')", CategoryGID, Projects.ProjGID));
			// InvariantCulture keeps '.' as the decimal point; a comma culture would turn 12.5
			// into "12,5" and split the value list. qnts needs four entries: count, length, area,
			// volume.
			Db.ExecScript(string.Format(System.Globalization.CultureInfo.InvariantCulture,
				"Insert Into alcPMMeasurements (MSRMNTGID, MSRMNTProjGID, MSRMNTDRNGGID, MSRMNTMCGID, MSRMNTOwnerGID, MSRMNTDescr, MSRMNTComments, MSRMNTUnit, MSRMNTType, MSRMNTColor, " +
				"MSRMNTValue, MSRMNTCount, MSRMNTLength, MSRMNTArea, MSRMNTVolume) Values ('{0}', '{1}', '{2}', '{3}', '{1}', '{4}', 'note', '{5}', {6}, 255, {7}, {8}, {9}, {10}, {11})",
				id, Projects.ProjGID, sheet, CategoryGID, descr, unit, type, value, qnts[0], qnts[1], qnts[2], qnts[3]));
			return id;
		}
		public int Count(string sql)
		{
			// sql is appended after "Select Count(*) ", so it must begin with "From".
			return Convert.ToInt32(Db.CreateAndLoadDatatable("temp", "Select Count(*) " + sql).Rows[0][0]);
		}
		public DataTable Links()
		{
			// The join keeps only links whose WP belongs to the same project, and adds that WP's
			// BOQ item id to each row.
			return Db.CreateAndLoadDatatable("temp", "Select alcPMMeasurementWPs.*, WPBOQItemId From alcPMMeasurementWPs Inner Join alcPMWP On (alcPMWP.WPGID = alcPMMeasurementWPs.WPGID) and (WPProjGID = ProjGID)");
		}
	}
}
