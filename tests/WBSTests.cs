/*
 * Tests loading the WBS, linking measurements to BOQ items through the host application, building
 * the WBS measurement tree, saving a measurement's WP rows, and deleting a sheet. host.Received
 * collects every MeasurementData passed to the application, and host.Accept decides whether the
 * application accepts it. Each test opens "P1" on a fresh Host and checks link rows through
 * host.Links().
 */
using System;
using System.Data;
using System.Linq;
using evnoRia;
using HostServices;
using ILVSLib;
using ralnedexPluginDefinitions;
using Xunit;

namespace ralnedexPlgInHost.Tests
{
	public class WBSTests
	{
		/// <summary>
		/// Area quantities put 10 in the third slot, the slot the tests read as the M2 quantity.
		/// </summary>
		private static readonly double[] Area = { 0, 0, 10, 0 };

		[Fact]
		public void LoadWBS_GivesTheBOQ_OneWP_OrAllRows()
		{
			var host = new Host();
			var items = Host.Items();
			var operationId = host.Open("P1", items);
			// Rows are keyed by WPCode, so a duplicate code would throw. A is expected as type
			// PM02, A.1 as PM03 priced 12.5, and A.2 as a child of items[0].
			var wbs = host.Projects.LoadWBS(operationId, null).AsEnumerable().ToDictionary(r => r["WPCode"].ToString());
			Assert.Equal(new[] { "A", "A.1", "A.2" }, wbs.Keys.OrderBy(k => k));
			Assert.Equal("PM02", wbs["A"]["ObjType"]);
			Assert.Equal("PM03", wbs["A.1"]["ObjType"]);
			Assert.Equal(12.5, wbs["A.1"]["WPPrice"]);
			Assert.Equal(items[0].WPGID, wbs["A.2"]["ObjParentGID"]);

			// A "WPGID=" filter returns the single matching row. The "ExportingProject" argument
			// returns two rows instead of all three.
			var wp = host.Projects.LoadWBS(operationId, "WPGID=" + items[2].WPGID);
			Assert.Equal("Blinding", wp.Rows.Cast<DataRow>().Single()["WPDescr"]);
			Assert.Equal(2, host.Projects.LoadWBS(operationId, "ExportingProject").Rows.Count);
		}

		[Fact]
		public void Relate_LinksMeasurementsThroughTheApplication_AndTheTreeSumsThem()
		{
			var host = new Host();
			string notice = null;
			// The handler is attached to a static event and stays subscribed after the test ends.
			ilLIB.ApplicationGlobalObject.Notified += n => notice = n;
			// With no BOQ items the tree has no rows but still carries the MSRMNTGID column.
			var empty = host.Projects.LoadWBSMeasurementsTree(host.Open("P1", new BOQItem[0]), null);
			Assert.Equal(0, empty.Rows.Count);
			Assert.Contains("MSRMNTGID", empty.Columns.Cast<DataColumn>().Select(c => c.ColumnName));

			var operationId = host.Open("P1", Host.Items());
			var sheet = Guid.NewGuid();
			var m1 = host.Measurement("Slab", "M2", 3, 10, Area, sheet);
			var m2 = host.Measurement("Ramp", "M2", 3, 5, Area, sheet);
			// This call raises the "RefreshLocked" notice and stores two links. The tree later
			// sums both measurements under A.2: 10 + 5 = 15.
			host.Projects.RelateMeasurementsToBOQItem(operationId, null, new[] { m1, m2 }, new[] { "3=", "0=" }, false);
			Assert.Equal("RefreshLocked", notice);
			Assert.Equal(2, host.Links().Rows.Count);
			// The first data sent to the application describes m1 and carries an Add for item 3
			// with quantity 10.
			var md = host.Received[0];
			Assert.Equal(new object[] { m1, "Slab", "M2", 10.0, "M2" }, new object[] { md.Id, md.Description, md.Unit, md.Qnts[2], md.QntsUnits[2] });
			Assert.Equal(3, md.BOQItems.Single(b => b.Operation == OpType.Add && b.Quantity == 10).Id);

			var tree = host.Projects.LoadWBSMeasurementsTree(operationId, null);
			Assert.Equal(15.0, tree.Select("WPCode = 'A.2'")[0]["Qnt"]);
			Assert.Equal(2, tree.Select("ObjType = '00MM'").Length);
			// Only WPDescr, Qnt and MeasurementVisible are editable. Every other tree column is
			// read-only.
			Assert.Equal(new[] { "WPDescr", "Qnt", "MeasurementVisible" }.OrderBy(c => c), tree.Columns.Cast<DataColumn>().Where(c => !c.ReadOnly).Select(c => c.ColumnName).OrderBy(c => c));
			// Filtering the tree by m1's id leaves one row with m1's 10.
			Assert.Equal(10.0, host.Projects.LoadWBSMeasurementsTree(operationId, m1.ToString()).Rows.Cast<DataRow>().Single()["Qnt"]);

			// Relating m1 again with the final flag true removes m1's link and leaves only m2's.
			host.Projects.RelateMeasurementsToBOQItem(operationId, null, new[] { m1 }, new[] { "3=" }, true);
			Assert.Equal(m2, host.Links().Rows.Cast<DataRow>().Single()["MSRMNTGID"]);
		}

		[Fact]
		public void Relate_WhenTheCallbackRefuses_StoresNothingAndThrows()
		{
			var host = new Host();
			var operationId = host.Open("P1", Host.Items());
			var m1 = host.Measurement("Slab", "M2", 3, 10, Area, Guid.NewGuid());
			// When the application refuses, the relate call throws and stores no link.
			host.Accept = false;
			Assert.ThrowsAny<Exception>(() => host.Projects.RelateMeasurementsToBOQItem(operationId, null, new[] { m1 }, new[] { "3=" }, false));
			Assert.Equal(0, host.Links().Rows.Count);
		}

		[Fact]
		public void SaveMeasurementWPs_PassesAChangedOrDeletedMeasurement()
		{
			var host = new Host();
			var operationId = host.Open("P1", Host.Items());
			var m1 = host.Measurement("Slab", "M2", 3, 10, Area, Guid.NewGuid());
			host.Projects.RelateMeasurementsToBOQItem(operationId, null, new[] { m1 }, new[] { "3=" }, false);

			// Changing the loaded row's Value to 12 and saving with a Modified measurement sends
			// an Update whose BOQ item Update carries 12.
			var dt = host.Projects.LoadMeasurementWPs(operationId, m1);
			dt.Rows[0]["Value"] = 12.0;
			host.Projects.SaveMeasurementWPs(operationId, dt, new Measurement(host.Projects, m1, DataRowState.Modified), null);
			var md = host.Received.Last();
			Assert.Equal(OpType.Update, md.Operation);
			Assert.Equal(12.0, md.BOQItems.Single(b => b.Operation == OpType.Update).Quantity);

			// Saving after deleting the row with a Deleted measurement sends Delete for m1 and for
			// item 3, and removes the stored link.
			var msrmnt = new Measurement(host.Projects, m1, DataRowState.Deleted);
			dt.Rows[0].Delete();
			host.Projects.SaveMeasurementWPs(operationId, dt, msrmnt, null);
			md = host.Received.Last();
			Assert.Equal(new object[] { OpType.Delete, m1, 3, OpType.Delete }, new object[] { md.Operation, md.Id, md.BOQItems[0].Id, md.BOQItems[0].Operation });
			Assert.Equal(0, host.Links().Rows.Count);
		}

		[Fact]
		public void DeleteSheet_RemovesItsMeasurements_AndNotifiesEachWithItsOwnItems()
		{
			var host = new Host();
			var operationId = host.Open("P1", Host.Items());
			var sheet = Guid.NewGuid();
			var m1 = host.Measurement("Slab", "M2", 3, 10, Area, sheet);
			var m2 = host.Measurement("Pit", "M3", 4, 2, new double[] { 0, 0, 0, 2 }, sheet);
			var m3 = host.Measurement("Note", "M", 2, 1, new double[] { 0, 1, 0, 0 }, sheet);
			var other = host.Measurement("Other", "M2", 3, 1, Area, Guid.NewGuid());
			// m1 and other are linked to item 3, m2 to item 2, and m3 stays unlinked. Received is
			// cleared so that only the notices from the delete are checked.
			host.Projects.RelateMeasurementsToBOQItem(operationId, null, new[] { m1, other }, new[] { "3=" }, false);
			host.Projects.RelateMeasurementsToBOQItem(operationId, null, new[] { m2 }, new[] { "2=" }, false);
			host.Received.Clear();

			// Each measurement on the sheet is reported as deleted with only its own items, so
			// m3's list is empty. The measurement on the other sheet keeps both its row and its
			// link.
			host.Projects.DeleteSheet(operationId, sheet, null, null);
			var notices = host.Received.ToDictionary(md => md.Id);
			Assert.Equal(3, notices[m1].BOQItems.Single().Id);
			Assert.Equal(2, notices[m2].BOQItems.Single().Id);
			Assert.Empty(notices[m3].BOQItems);
			Assert.True(notices.Values.All(md => md.Operation == OpType.Delete));
			Assert.Equal(1, host.Count("From alcPMMeasurements"));
			Assert.Equal(other, host.Links().Rows.Cast<DataRow>().Single()["MSRMNTGID"]);
		}
	}
}
