/*
 * Checks the plug-in's start-up against the folder of a new Host. It covers the projects database
 * version and its WPBOQItemId column, the one-time upgrade from 1.006, the flags and automatic
 * login set by initialisation, and how opening a project creates and reuses its folder and WP
 * rows. Program.Start is called again on the same folder to imitate a restart, so later steps rely
 * on what earlier starts left in the files.
 */
using System;
using System.Linq;
using evnoRia;
using ILVSLib;
using Xunit;

namespace ralnedexPlgInHost.Tests
{
	public class FoundationTests
	{
		[Fact]
		public void ProjectsDatabase_IsCreatedAt1007_AndUpgradedFrom1006Once()
		{
			// A new Host is expected to create the database already at version 1.007, with
			// WPBOQItemId in alcPMWP.
			var host = new Host();
			Assert.Equal("1.007", host.Db.CreateAndLoadDatatable("temp", "Select DBVersion From alcDBStatus").Rows[0][0]);
			Assert.Contains("WPBOQItemId", host.Db.CreateAndLoadDatatable("temp", "Select * From alcPMWP").Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
			host.Db.ExecScript("Insert Into alcPMWP (WPGID, WPProjGID, WPBOQItemId) Values ('" + Guid.NewGuid() + "', '" + Guid.Empty + "', 7)");
			// Both inserts get a new WPGID, so the expected failure comes from repeating item 7 in
			// the same project.
			Assert.ThrowsAny<Exception>(() => host.Db.ExecScript("Insert Into alcPMWP (WPGID, WPProjGID, WPBOQItemId) Values ('" + Guid.NewGuid() + "', '" + Guid.Empty + "', 7)"));
			// A second catalog in the same folder checks that a database built from nothing by
			// InitializeProjectsDatabase also gets the column.
			var other = ILVSLib.Datastores.Datastores.CreateDatastore("Data Source=" + host.Folder + ";Initial catalog=other", ILVSLib.Datastores.ConnectionType.AdoNet);
			Assert.True(host.Projects.InitializeProjectsDatabase(other));
			Assert.Contains("WPBOQItemId", other.CreateAndLoadDatatable("temp", "Select * From alcPMWP").Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));

			// Setting the recorded version back to 1.006 makes the next start run the 1.007 step,
			// which is expected to cut the code ABC.P1 down to P1.
			host.Db.ExecScript("Insert Into alcPMProjects (ProjGID, ProjCode) Values ('" + Guid.NewGuid() + "', 'ABC.P1'); Update alcDBStatus Set DBVersion = '1.006'");
			host.Services = Program.Start(host.Folder);
			Assert.Equal("P1", host.Db.CreateAndLoadDatatable("temp", "Select ProjCode From alcPMProjects").Rows[0][0]);
			Assert.Equal("1.007", host.Db.CreateAndLoadDatatable("temp", "Select DBVersion From alcDBStatus").Rows[0][0]);

			// With 1.007 recorded, no step runs again, so X.P2 keeps its prefix.
			host.Db.ExecScript("Insert Into alcPMProjects (ProjGID, ProjCode) Values ('" + Guid.NewGuid() + "', 'X.P2')");
			host.Services = Program.Start(host.Folder);
			Assert.Equal(1, host.Count("From alcPMProjects Where ProjCode = 'X.P2'"));
		}

		[Fact]
		public void Initialize_SetsFlagsAndLogsTheSameUserIn()
		{
			var host = new Host();
			string userGID = ilLIB.AppFlags.UserGID;
			Assert.True(ilLIB.AppFlags.FilterWPNodes && ilLIB.AppFlags.DisableUserLogin && ilLIB.AppFlags.DisableImportProject);
			Assert.False(ilLIB.AppFlags.IsStandAlone || ilLIB.AppFlags.EnableExit || ilLIB.AppFlags.ShowServerName);
			Assert.NotEqual(Guid.Empty, new Guid(userGID));
			// Users are kept in the library database, which the lib services reach by replacing
			// Initial catalog with exnLibrary.
			Assert.True(host.Services.LibHostServices.Datastore.TableExists("alcUsers"));

			// The same user code on a new start finds its alcUsers row and keeps the GID; a
			// different code adds a new user.
			Program.Start(host.Folder);
			Assert.Equal(userGID, ilLIB.AppFlags.UserGID);
			ralnedexPluginApplicationManagementHostServices.UserCode = "other";
			Program.Start(host.Folder);
			Assert.NotEqual(userGID, ilLIB.AppFlags.UserGID);
		}

		[Fact]
		public void InitProject_CreatesTheProjectAndAWPForEachItem_AndReusesThem()
		{
			var host = new Host();
			var items = Host.Items();
			var operationId = host.Open("P1", items);
			// Opening a new project adds its first folder.
			Assert.Equal(1, host.Count("From alcPMFolders"));
			foreach (var item in items.Skip(1))
				Assert.Equal(1, host.Count(string.Format("From alcPMWP Where WPBOQItemId = {0} and WPGID = '{1}'", item.Id, item.WPGID)));
			// InitProject writes the WP GIDs back into the items, and the first item's GID becomes
			// the parent of the second.
			Assert.NotEqual(Guid.Empty, items[0].WPGID);
			Assert.Equal(items[0].WPGID, items[1].WPParentGID);

			var gids = items.Select(i => i.WPGID).ToArray();
			// Item 4 under item 1 is the only new item. Reopening must not add a project or
			// rebuild existing WPs, so the third item keeps its GID.
			items = Host.Items().Concat(new[] { new ralnedexPluginDefinitions.BOQItem { Id = 4, ParentId = 1, ItemType = 1, Code = "A.3" } }).ToArray();
			host.Open("P1", items);
			Assert.Equal(1, host.Count("From alcPMProjects"));
			Assert.Equal(3, host.Count("From alcPMWP"));
			Assert.Equal(gids[2], items[2].WPGID);
			Assert.Equal(1, host.Count("From alcPMWP Where WPBOQItemId = 4"));
		}

		[Theory]
		[InlineData("")]
		[InlineData("CODE-LONGER-THAN-20-C")]
		public void InitProject_RefusesAnEmptyOrLongCode(string code)
		{
			Assert.ThrowsAny<Exception>(() => new Host().Open(code, Host.Items()));
		}
	}
}
