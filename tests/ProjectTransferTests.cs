/*
 * Tests exporting a project to an XML file and importing it under a new code, duplicating a
 * project through the load/adjust/re-key/save steps, and adding the BOQ item column to a plain
 * exon database. xUnit creates a new instance for each test, so the constructor gives every test a
 * fresh Host with project "P1" and one measurement linked to BOQ item 3, and stores that project's
 * GID.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using evnoRia;
using exnServerHost;
using HostServices;
using ILVSLib.Datastores;
using ralnedexPluginDefinitions;
using Xunit;

namespace ralnedexPlgInHost.Tests
{
	public class ProjectTransferTests
	{
		private readonly Host m_Host = new Host();
		private readonly Guid m_ProjGID;

		public ProjectTransferTests()
		{
			var operationId = m_Host.Open("P1", Host.Items());
			var m1 = m_Host.Measurement("Slab", "M2", 3, 10, new double[] { 0, 0, 10, 0 }, Guid.NewGuid());
			m_Host.Projects.RelateMeasurementsToBOQItem(operationId, null, new[] { m1 }, new[] { "3=" }, false);
			m_ProjGID = new Guid(m_Host.Projects.ProjGID);
		}
		/// <summary>
		/// Registers a new operation of the given type for "P1" and returns its id. The methods
		/// under test take this id.
		/// </summary>
		private Guid Operation(ralnedexOperationType op)
		{
			return Operations.NewOperation(new ralnedexPluginParams("P1", op, Host.Items(), null, null, null));
		}
		/// <summary>
		/// Returns the project's WP BOQ item ids, ordered and joined with commas, for example
		/// "2,3", so two projects can be compared as strings.
		/// </summary>
		private string BOQItemIds(object projGID)
		{
			return string.Join(",", m_Host.Db.CreateAndLoadDatatable("temp", string.Format("Select WPBOQItemId From alcPMWP Where WPProjGID = '{0}' Order By 1", projGID)).AsEnumerable().Select(r => r[0]));
		}

		[Fact]
		public void ExportAndImport_StoreTheProjectUnderANewCodeAndGID()
		{
			string file = Path.Combine(m_Host.Folder, "P1.xml");
			// The export writes the data and its schema. The test expects seven tables and WP rows
			// carrying BOQ item ids 2 and 3.
			Assert.True(m_Host.Projects.ExportProject(Operation(ralnedexOperationType.notExportProject), m_ProjGID, file));
			var ds = new DataSet();
			ds.ReadXml(file, XmlReadMode.ReadSchema);
			Assert.Equal(7, ds.Tables.Count);
			Assert.Equal(new[] { 2, 3 }, ds.Tables["alcPMWP"].AsEnumerable().Select(r => Convert.ToInt32(r["WPBOQItemId"])).OrderBy(i => i));

			var operationId = Operation(ralnedexOperationType.notImportProject);
			// The import takes the new code "P1COPY", writes it into the operation's parameters,
			// and gives the project a new GID. It copies the WP rows and the single measurement,
			// and the link count rises from 1 to 2.
			Assert.True(m_Host.Projects.ImportProject(operationId, "P1COPY", file));
			Assert.Equal("P1COPY", m_Host.Params(operationId).ProjectCode);
			var copyGID = m_Host.Db.CreateAndLoadDatatable("temp", "Select ProjGID From alcPMProjects Where ProjCode = 'P1COPY'").Rows.Cast<DataRow>().Single()[0];
			Assert.NotEqual(m_ProjGID, copyGID);
			Assert.Equal("2,3", BOQItemIds(copyGID));
			Assert.Equal(1, m_Host.Count(string.Format("From alcPMMeasurements Where MSRMNTProjGID = '{0}'", copyGID)));
			Assert.Equal(2, m_Host.Links().Rows.Count);

			// An empty dataset file makes the import return false without adding a project, so the
			// count stays at two.
			File.WriteAllText(file, "<NewDataSet />");
			Assert.False(m_Host.Projects.ImportProject(operationId, "P2", file));
			Assert.Equal(2, m_Host.Count("From alcPMProjects"));
		}

		[Fact]
		public void Duplicate_CopiesTheProject_MappingItsBOQItems()
		{
			var operationId = Operation(ralnedexOperationType.notDuplicateProject);
			// Duplication runs in this order: load the tables, let AdjustProjCode pick a code
			// other than "P1" and record it in the operation, re-key every project table to the
			// new GID, then save with BOQ item 3 mapped to 30.
			var ds = m_Host.Projects.LoadProjectTables(operationId, m_ProjGID, Guid.Empty, "DuplicatingProject");
			string code = m_Host.Projects.AdjustProjCode(operationId, ds);
			var copyGID = Guid.NewGuid();
			foreach (DBProjectTable t in ProjectsService.DBProjectInfo.DBTables)
				m_Host.Projects.AlterProjGID(ds.Tables[t.TblName], t.ProjIdField, copyGID, true);
			m_Host.Projects.SaveProjectTables(operationId, ds, "DuplicatingProject", new[] { new BOQItemUpdate { OldId = 3, NewId = 30 } });

			Assert.NotEqual("P1", code);
			Assert.Equal(code, m_Host.Params(operationId).ProjectCode);
			Assert.Equal(1, m_Host.Count(string.Format("From alcPMProjects Where ProjGID = '{0}' and ProjCode = '{1}'", copyGID, code)));
			// The copy holds 2 and 30 while the original keeps 2 and 3. A second link row shows
			// that the measurement link was copied too.
			Assert.Equal("2,30", BOQItemIds(copyGID));
			Assert.Equal("2,3", BOQItemIds(m_ProjGID));
			Assert.Equal(2, m_Host.Links().Rows.Count);
		}

		[Fact]
		public void AdjustTablesForExport_GivesAPlainExonDatabaseTheBOQItemColumn()
		{
			// The destination is a plain exon datastore in the host folder whose WP table starts
			// without WPBOQItemId. AdjustTablesForExport is expected to add that column.
			var destination = new Services { ProjectsHostServices = new exnServerProjectsHostServices(new DatastoreSpec("Data Source=" + m_Host.Folder + ";Initial catalog=exon")) };
			Func<bool> hasColumn = () => destination.ProjectsHostServices.Datastore.CreateAndLoadDatatable("temp", "Select * From alcPMWP").Columns.Contains("WPBOQItemId");
			Assert.False(hasColumn());
			m_Host.Projects.AdjustTablesForExport(destination);
			Assert.True(hasColumn());
		}
	}
}
