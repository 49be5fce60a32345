/*
 * Each test opens project P1 for an assembly with three parameters in two groups, then either
 * reads the WP tree or drops a measurement on parameters. Drop calls
 * ApplicationGlobalObject.UpdateMeasurementWPs with the parameter's Id as the WP GID, so the tree
 * nodes and links are matched on parameter Ids. Quantities come in the order count, length, area,
 * volume. A parameter's QtyIndex picks one of them, counting from 1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using HostServices;
using ILVSLib;
using ralnedexPluginDefinitions;
using Xunit;

namespace ralnedexPlgInHost.Tests
{
	public class AssemblyTests
	{
		private readonly Host m_Host = new Host();
		private readonly AssemblyParameter m_Area = new AssemblyParameter { Id = Guid.NewGuid(), Name = "WA", Label = "Wall area", Description = "", GroupName = "Walls", Unit = "M2", QtyIndex = 3 };
		private readonly AssemblyParameter m_Length = new AssemblyParameter { Id = Guid.NewGuid(), Name = "WL", Label = "L", Description = "Wall length", GroupName = "Walls", Unit = "M", QtyIndex = 2 };
		private readonly AssemblyParameter m_Doors = new AssemblyParameter { Id = Guid.NewGuid(), Name = "DN", Label = "Doors", Description = "", GroupName = "Openings", Unit = "EACH", QtyIndex = 1 };
		private readonly AssemblySpec m_Assembly;
		private readonly Guid m_OperationId;

		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own Host and new
		/// parameter Ids.
		/// </summary>
		public AssemblyTests()
		{
			m_Assembly = new AssemblySpec { Name = "ASM1", Description = "", Parameters = new[] { m_Area, m_Length, m_Doors } };
			m_OperationId = m_Host.Open("P1", null, evnoRia.ralnedexOperationType.notMeasurementsOfAssembly, m_Assembly);
		}
		private void Drop(Guid msrmnt, AssemblyParameter prm)
		{
			// The function text is left empty. Only the key matters, because UpdateMeasurementWPs
			// writes it into WPGID of the new link row.
			ilLIB.ApplicationGlobalObject.UpdateMeasurementWPs(m_OperationId, null, msrmnt, new Dictionary<Guid, string> { { prm.Id, "" } });
		}

		[Fact]
		public void LoadWBS_GivesTheAssemblyTree_AndOneParameter()
		{
			// No WP rows are stored for the assembly, yet LoadWBS is expected to build all six
			// nodes from the AssemblySpec.
			Assert.Equal(0, m_Host.Count("From alcPMWP"));
			var wbs = m_Host.Projects.LoadWBS(m_OperationId, null).AsEnumerable().ToDictionary(r => r["WPDescr"].ToString());
			// A node's text is its Description when that is not empty, else its Label. WL gives
			// "Wall length", while WA and DN have empty descriptions and give their labels.
			Assert.Equal(new[] { "ASM1", "Doors", "Openings", "Wall area", "Wall length", "Walls" }, wbs.Keys.OrderBy(k => k));
			Assert.Equal(wbs["ASM1"]["WPGID"], wbs["Walls"]["ObjParentGID"]);
			// A parameter node carries ObjType PM03, the parameter Name as its code, its unit, and
			// its group's node as parent.
			Assert.Equal(new object[] { "PM03", "WA", "M2", wbs["Walls"]["WPGID"] }, new[] { "ObjType", "WPCode", "WPUnit", "ObjParentGID" }.Select(c => wbs["Wall area"][c]));
			// A "WPGID=..." argument narrows the result to that one node.
			Assert.Equal("Wall length", m_Host.Projects.LoadWBS(m_OperationId, "WPGID=" + m_Length.Id).Rows.Cast<DataRow>().Single()["WPDescr"]);
		}

		[Fact]
		public void MeasuringParameters_FillsTheAssembly_TheTreeAndTheRefresh()
		{
			// The quantities are count 2, length 14, area 30 and volume 0. The area parameter
			// (QtyIndex 3) should take 30 and the length parameter (QtyIndex 2) should take 14.
			var m1 = m_Host.Measurement("Wall 1", "M2", 3, 30, new double[] { 2, 14, 30, 0 }, Guid.NewGuid());
			Drop(m1, m_Area);
			Drop(m1, m_Length);
			var apm = m_Area.Measurements.Single();
			Assert.Equal(new object[] { m1, "Wall 1", "M2" }, new object[] { apm.MeasurementId, apm.Description, apm.Unit });
			Assert.Equal(new double[] { 2, 14, 30, 0 }, apm.Qnts);
			Assert.Equal(m1, m_Length.Measurements.Single().MeasurementId);
			// The drops are expected to leave alcPMMeasurementWPs empty, yet LoadMeasurementWPs
			// below still gives both links.
			Assert.Equal(0, m_Host.Count("From alcPMMeasurementWPs"));
			// The last entry the host recorded must be this very AssemblySpec instance.
			Assert.Same(m_Assembly, m_Host.Assemblies.Last());

			var tree = m_Host.Projects.LoadWBSMeasurementsTree(m_OperationId, null);
			Assert.Equal(30.0, tree.Select(string.Format("ObjType = '00MM' and ObjParentGID = '{0}'", m_Area.Id))[0]["Qnt"]);
			Assert.Equal(14.0, tree.Select(string.Format("ObjType = '00MM' and ObjParentGID = '{0}'", m_Length.Id))[0]["Qnt"]);
			Assert.Equal(30.0, tree.Select(string.Format("WPGID = '{0}'", m_Area.Id))[0]["Qnt"]);
			var links = m_Host.Projects.LoadMeasurementWPs(m_OperationId, m1);
			Assert.Equal(new[] { 14.0, 30 }, links.AsEnumerable().Select(r => (double)r["Value"]).OrderBy(v => v));

			// This changes the stored measurement directly. UpdateMeasurementData must then copy
			// the new text, and the area into Qnts[2], which is area's zero-based place.
			m_Host.Db.ExecScript("Update alcPMMeasurements Set MSRMNTDescr = 'Wall 1b', MSRMNTArea = 40");
			m_Host.Projects.UpdateMeasurementData("P1", m_Assembly);
			Assert.Equal("Wall 1b", m_Length.Measurements[0].Description);
			Assert.Equal(40, m_Area.Measurements[0].Qnts[2]);
			Assert.Equal("ASM1", m_Host.Projects.AssemblyName(m_OperationId));

			// A root row state of Deleted, with every link row deleted, is expected to remove the
			// measurement from both parameters.
			var msrmnt = new Measurement(m_Host.Projects, m1, DataRowState.Deleted);
			foreach (DataRow dr in links.Rows) dr.Delete();
			m_Host.Projects.SaveMeasurementWPs(m_OperationId, links, msrmnt, null);
			Assert.Empty(m_Area.Measurements.Concat(m_Length.Measurements));
		}
	}
}
