/*
 * Tests reading stored measurements into MeasurementData and synchronizing caller-supplied
 * MeasurementData against the stored measurements and their BOQ item links. Each test builds its
 * own Host, opens project "P1" with Host.Items(), inserts measurements through host.Measurement,
 * then calls host.Projects and checks the returned objects, what reached the callback, and the
 * link rows from host.Links().
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ralnedexPluginDefinitions;
using Xunit;

namespace ralnedexPlgInHost.Tests
{
	public class MeasurementDataTests
	{
		[Fact]
		public void GetMeasurements_ReadsEachFound_WithRalnedexUnits()
		{
			var host = new Host();
			host.Open("P1", Host.Items());
			var sheet = Guid.NewGuid();
			var m1 = host.Measurement("Slab", "M2", 3, 10, new double[] { 1, 14, 9, 0 }, sheet);
			var m2 = host.Measurement("Deck", "SQ FT", 3, 20, new double[] { 0, 0, 20, 0 }, sheet);
			var m3 = host.Measurement("Bolts", "BOX", 1, 6, new double[] { 6, 0, 0, 0 }, sheet);
			// Clearing m3's stored value tests the read path for a missing value: the test expects
			// Unit "EACH", Quantity 0 and "EACH" for every quantity unit.
			host.Db.ExecScript("Update alcPMMeasurements Set MSRMNTValue = Null Where MSRMNTGID = '" + m3 + "'");
			// Four ids are joined with commas, one of them never stored; only three results come
			// back, so an unknown id is skipped. ToDictionary would throw if two results shared an
			// Id.
			var mds = host.Projects.GetMeasurements("P1", string.Join(",", m1, m2, m3, Guid.NewGuid())).ToDictionary(md => md.Id);

			Assert.Equal(3, mds.Count);
			var md1 = mds[m1];
			Assert.Equal(new object[] { "Walls", "Slab", "note", "P1", 10.0, "M2" }, new object[] { md1.Category, md1.Description, md1.Notes, md1.ProjCode, md1.Quantity, md1.Unit });
			// The third slot reads 10, the measurement's quantity, not the 9 that was passed in,
			// while the other slots keep their inputs.
			Assert.Equal(new[] { 1, 14, 10.0, 0 }, md1.Qnts);
			Assert.Equal(new[] { "EACH", "LM", "M2", "M3" }, md1.QntsUnits);
			// A measurement stored with "SQ FT" reads back as "SF", and its quantity units switch
			// to the imperial set.
			Assert.Equal("SF", mds[m2].Unit);
			Assert.Equal(new[] { "EACH", "LF", "SF", "CF" }, mds[m2].QntsUnits);
			Assert.Equal(new object[] { "EACH", 0.0 }, new object[] { mds[m3].Unit, mds[m3].Quantity });
			Assert.All(mds[m3].QntsUnits, u => Assert.Equal("EACH", u));

			// An unknown project code and an empty id list both give null, not an empty sequence.
			Assert.Null(host.Projects.GetMeasurements("NONE", m1.ToString()));
			Assert.Null(host.Projects.GetMeasurements("P1", ""));
		}

		/// <summary>
		/// Builds a measurement as a caller would send it: unit M2, the value in the third quantity
		/// slot, and one BOQ item link with OpType.None.
		/// </summary>
		private static MeasurementData Sent(Guid id, string descr, double value, int boqItemId)
		{
			var md = new MeasurementData { Id = id, Description = descr, Quantity = value, Unit = "M2", Qnts = new double[] { 0, 0, value, 0 } };
			md.CostOSBOQItems.Add(new BOQItemData(boqItemId, value, OpType.None));
			return md;
		}

		[Fact]
		public void SynchronizeMeasurements_PassesWhatDiffers_AndClearsLinksOnlyWhenAsked()
		{
			var host = new Host();
			var operationId = host.Open("P1", Host.Items());
			var area = new double[] { 0, 0, 10, 0 };
			var m1 = host.Measurement("Slab", "M2", 3, 10, area, Guid.NewGuid());
			var m2 = host.Measurement("Ramp", "M2", 3, 5, new double[] { 0, 0, 5, 0 }, Guid.NewGuid());
			// m1 is linked to items 2 and 3 and m2 to item 3, which makes three stored links;
			// "unlinked" gets none.
			host.Projects.RelateMeasurementsToBOQItem(operationId, null, new[] { m1 }, new[] { "2=", "3=" }, false);
			host.Projects.RelateMeasurementsToBOQItem(operationId, null, new[] { m2 }, new[] { "3=" }, false);
			var unlinked = host.Measurement("Wall", "M2", 3, 7, new double[] { 0, 0, 7, 0 }, Guid.NewGuid());
			var gone = Guid.NewGuid();
			// A factory is used so each SynchronizeMeasurements call gets fresh objects, because
			// the objects passed to the callback come back with their Operation fields set.
			Func<MeasurementData[]> sent = () => new[] { Sent(m1, "Slab", 10, 3), Sent(m2, "Ramp", 4, 3), Sent(unlinked, "Wall", 7, 2), Sent(gone, "Gone", 1, 3) };

			var passed = new List<MeasurementData>();
			var indexes = new List<int>();
			// The progress callback is expected to receive indexes 0 to 3, one for each sent item.
			host.Projects.SynchronizeMeasurements(sent(), false, md => { passed.Add(md); return true; }, (total, i) => indexes.Add(i));
			Assert.Equal(new[] { 0, 1, 2, 3 }, indexes);
			// m1 matches what is stored, so it is not passed on. m2 differs (4 sent against 5
			// stored) and comes back as Update carrying the stored 5. unlinked is sent with item
			// 2, which has no stored link. gone was never stored.
			Assert.Equal(new[] { m2, unlinked, gone }, passed.Select(md => md.Id));
			Assert.Equal(new object[] { OpType.Update, 5.0, OpType.Update, 5.0 }, new object[] { passed[0].Operation, passed[0].Quantity, passed[0].BOQItems[0].Operation, passed[0].BOQItems[0].Quantity });
			Assert.Equal(new object[] { OpType.Update, OpType.Delete }, new object[] { passed[1].Operation, passed[1].BOQItems[0].Operation });
			Assert.Equal(OpType.Delete, passed[2].Operation);
			// With the clearing flag false, no link is changed, even m1's link to item 2, which
			// the sender left out.
			Assert.Equal(3, host.Links().Rows.Count);

			// When clearing is asked for but the callback refuses, the call throws and all three
			// links stay.
			Assert.ThrowsAny<Exception>(() => host.Projects.SynchronizeMeasurements(sent(), true, md => false, (total, i) => { }));
			Assert.Equal(3, host.Links().Rows.Count);
			// With clearing accepted, m1's stored link to item 2, which was missing from the sent
			// data, is removed. That leaves two links.
			host.Projects.SynchronizeMeasurements(sent(), true, md => true, (total, i) => { });
			Assert.Empty(host.Links().Select("WPBOQItemId = 2"));
			Assert.Equal(2, host.Links().Rows.Count);
		}
	}
}
