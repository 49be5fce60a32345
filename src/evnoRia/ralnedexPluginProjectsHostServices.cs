/*
 * Connects the host's measurement project database to an external bill-of-quantities (BOQ) source,
 * with per-operation settings fetched as plugin parameters by operation id. When OpType is
 * notMeasurementsOfAssembly, WBS trees and measurement links are built in memory from an
 * assembly's parameters and written back into those parameters. Otherwise BOQ items are cached in
 * m_BOQItems and mapped to alcPMWP rows through the added WPBOQItemId column. In that mode,
 * measurement saves, sheet deletions and bulk synchronization are passed outward through the
 * m_UpdateMsrmnt or updateMsrmnt callbacks. InitProject finds or creates the project by code, then
 * runs UpdateWPsTable to give every cached BOQ item a WPGID, then SetParents to copy parent
 * WPGIDs. LoadWBS, LoadWBSMeasurementsTree and SaveMeasurementWPs all match BOQ items to database
 * rows through those WPGIDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows.Forms;
using ILStandardLIB;
using ILVSLib;
using ILVSLib.Datastores;
using Extensions;
using HostServices;
using exnServerHost;
using ralnedexPluginDefinitions;

namespace evnoRia
{
	public class ralnedexPluginProjectsHostServices : exnServerProjectsHostServices
	{
		/// <summary>
		/// Cache of the last BOQ item list taken from the plugin parameters. WPGID and WPParentGID
		/// are written onto these objects, so they keep those values only while GetBOQItems decides
		/// the incoming list is unchanged and keeps the cache.
		/// </summary>
		private List<BOQItem> m_BOQItems = null;

		public ralnedexPluginProjectsHostServices(DatastoreSpec dsSpec) :
			base(dsSpec)
		{ }

		/// <summary>
		/// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. it's
		/// becomes it''s. A null input returns null, which string.Format renders as nothing.
		/// </summary>
		private static string EscapeSql(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}
		protected override ApplicationMode AppMode { get { return ApplicationMode.Measurements; } }
		/// <summary>
		/// The presence of alcDBStatus is taken to mean the schema was already built, and the
		/// method returns true either way.
		/// </summary>
		public override bool InitializeProjectsDatabase(Datastore dstr)
		{
			/*
			 * Creates measurement tables in the Measurement project database
			 */

			if (dstr.TableExists("alcDBStatus")) return true; //already exists

			dstr.ExecMultipleScripts(DBScript);
			// The foreign key to alcTMTrees is dropped only if it exists, so the script does not
			// fail on databases that lack it.
			dstr.ExecScript(@"IF EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID('FK_alcPMWP_alcTMTrees'))  ALTER TABLE [dbo].[alcPMWP] DROP CONSTRAINT [FK_alcPMWP_alcTMTrees]");
			dstr.ExecScript("ALTER TABLE alcPMWP Add [WPBOQItemId] [int]  NOT NULL");
			// The unique constraint on (WPProjGID, WPBOQItemId) allows at most one WP row per BOQ
			// item id within a project. UpdateWPsTable and GetBOQItems(string[], bool) rely on
			// this when they look up a WP by BOQ id and expect a single row.
			dstr.ExecScript("ALTER TABLE [alcPMWP] ADD  CONSTRAINT [alcPMWP_RalnedexPlugin_I01] UNIQUE ( [WPProjGID], [WPBOQItemId] )");
			// Runs after the column and constraint changes, so the datastore's schema tables are
			// dropped once the alcPMWP shape has changed.
			dstr.ClearSchemaTables();

			DBCreated(dstr);
			return true;
		}
		/// <summary>
		/// Left empty, so nothing happens here when measurement WP rows are updated.
		/// </summary>
		protected override void RowUpdatingMeasurementWPs(System.Data.Common.RowUpdatingEventArgs e, object txn)
		{
		}
		/// <summary>
		/// Strips everything up to and including the first dot from each project code, e.g. AB.1234
		/// becomes 1234. A code with no dot is unchanged, because IndexOf returns -1 and Remove(0,
		/// 0) removes nothing.
		/// </summary>
		protected void ralnedexDBVer1_006To1_007()
		{
			DataTable dt = Datastore.CreateAndLoadDatatable("temp", "Select ProjGID, ProjCode From alcPMProjects");
			foreach (DataRow dr in dt.Rows)
			{
				string projcode = dr["ProjCode"].ToString();
				projcode = projcode.Remove(0, projcode.IndexOf(".") + 1);
				Datastore.ExecScript(string.Format("Update alcPMProjects Set ProjCode = '{0}' Where ProjGID = '{1}'", EscapeSql(projcode), dr["ProjGID"].ToString()));
			}
		}
		protected override void SetDBUpdateInfo()
		{
			// Supplies the version list and the update delegates that DBUpdate works from. The
			// first update slot is null.
			DBVersions = new [] {"1.000", "1.001", "1.002", "1.003", "1.004", "1.005", "1.006", "1.007"};
			exnDBUpdateMethods = new HostServices.Service.exnDBUpdate[] { null, exnDBVer1_007To1_008, exnDBVer1_009To1_010, exnDBVer1_011To1_012, exnDBVer1_012To1_013, exnDBVer1_013To1_014, exnDBVer1_014To1_015,
				ralnedexDBVer1_006To1_007
			};
		}
		/// <summary>
		/// The CheckingDB flag blocks re-entry while an update is running. The finally block clears
		/// the flag even when DBUpdate throws, so later checks are not blocked forever.
		/// </summary>
		protected override void CheckDB()
		{
			/*
			 * This function is called before opening the project from exon.
			 * The DB is updated to the latest version.
			 */

			if (ProjectsService.CheckingDB) return;  //So there aren't nested timers
			try {
				ProjectsService.CheckingDB = true;
				// The schema tables are cleared only when DBUpdate reports that it changed
				// something.
				if (DBUpdate()) Datastore.ClearSchemaTables();
			} finally {
				ProjectsService.CheckingDB = false;
			}
		}
		/// <summary>
		/// Parses ProjGID on every read, so it throws if ProjGID does not hold GUID text.
		/// </summary>
		public override System.Guid MSRMNTOwnerGID { get { return new Guid(ProjGID); } }
		/// <summary>
		/// SetProjGID must run before the insert is built, because the insert reads ProjGID. Code
		/// and title are written as N'' Unicode literals with ProjType 0, and the first folder is
		/// added inside the same transaction.
		/// </summary>
		public override bool SetupNewProject(Guid projGID, string fname, string code, string title, Object txn)
		{
			/*
			 * Define a new empty project
			 */
			SetProjGID(projGID);
			string lcSQL = string.Format("Insert Into alcPMProjects (ProjGID,ProjCode,ProjTitle,ProjType) Values ('{0}',N'{1}',N'{2}',0)", ProjGID, EscapeSql(code), EscapeSql(title));
			Datastore.ExecMultipleScripts(lcSQL, txn);
			AddFirstFolder(txn);
			return true;
		}
		/// <summary>
		/// Throws through ThrowExceptionSNH when the operation has no data. The as cast gives null
		/// when the stored data is not a ralnedexPluginParams.
		/// </summary>
		private ralnedexPluginParams GetRalnedexPluginParams(Guid operationId, string calledFrom)
		{
			var opSpec = Operations.GetOperationData(operationId);
			if (opSpec == null) ilLIB.ThrowExceptionSNH(string.Format("{0} OperationSpec is null ({1})", calledFrom, operationId.ToString()));
			return opSpec.Data as ralnedexPluginParams;
		}
		/// <summary>
		/// Returns an empty string when no project has the code. If several rows match, the first
		/// row's ProjGID is used.
		/// </summary>
		private string GetProjectId(string projCode)
		{
			DataTable dt = Datastore.CreateAndLoadDatatable(DataItem.temp.ToString(), string.Format("Select * From alcPMProjects Where ProjCode = '{0}'", EscapeSql(projCode)));
			if (dt.Rows.Count == 0) return "";
			else return dt.Rows[0]["ProjGID"].ToString();
		}
		/// <summary>
		/// MSRMNTType 1 to 4 selects Qnts slot 0 to 3, which is overwritten with Quantity. For
		/// example, type 3 sets Qnts[2] = Quantity. Any other type leaves Qnts unchanged.
		/// </summary>
		public void SynchronizeMsrmntQuantity(ralnedexPluginDefinitions.MeasurementData md, DataRow dr)
		{
			int msrmntType = dr["MSRMNTType"].ToString().ToIntegerV2();
			if (msrmntType >= 1 && msrmntType <= 4) md.Qnts[msrmntType - 1] = md.Quantity;
		}
		public ralnedexPluginDefinitions.MeasurementData[] GetMeasurements(string projectCode, string measurementsIds)
		{
			/*
			 * measurementsIds: A list separated with ","
			 */
			string projGID = GetProjectId(projectCode);
			// Returns null, not an empty array, when the project code is unknown or no ids are
			// given.
			if (projGID == "" || measurementsIds == null || measurementsIds.Length == 0) return null;
			string msrmntIds = "";
			// Each StrUpToToken call takes the text up to the next comma and shortens
			// measurementsIds by ref, which is what ends the loop. For example, a,b becomes
			// 'a','b' for the IN clause.
			while (measurementsIds != "")
			{
				string msrmntId = ilStandardLIB.StrUpToToken(ref measurementsIds, ",");
				msrmntIds += (msrmntIds == "" ? "" : ",") + "'" + EscapeSql(msrmntId) + "'";
			}
			string lcSQL = string.Format(
				@"Select * From alcPMMeasurements Where (MSRMNTProjGID = '{0}') and (MSRMNTGID in ({1}))", projGID, msrmntIds);
			DataTable dt = Datastore.CreateAndLoadDatatable("temp", lcSQL);
			// Categories are loaded once per call and then looked up in memory for each
			// measurement. Category stays empty unless exactly one category row matches.
			DataTable dtmc = Datastore.CreateAndLoadDatatable(DataItem.q_alcPMMeasurementCategsMCDescr.ToString(), string.Format("Select * From alcPMMeasurementCategs Where MCProjGID = '{0}'", projGID));
			// One entry per matching row. Ids in the list that have no row are simply absent from
			// the result.
			var msrs = new ralnedexPluginDefinitions.MeasurementData[dt.Rows.Count];
			for (int i = 0; i < dt.Rows.Count; i++)
			{
				DataRow dr = dt.Rows[i];
				msrs[i] = new ralnedexPluginDefinitions.MeasurementData();
				msrs[i].Id = new Guid(dr["MSRMNTGID"].ToString());
				DataRow[] drs = dtmc.Select(string.Format("MCGID = '{0}'", dr["MSRMNTMCGID"].ToString()));
				msrs[i].Category = drs.Length == 1 ? drs[0]["MCDescr"].ToString() : "";
				msrs[i].Description = dr["MSRMNTDescr"].ToString();
				msrs[i].Notes = dr["MSRMNTComments"].ToString();
				msrs[i].ProjCode = projectCode;
				msrs[i].Quantity = ilLIB.s2d(dr["MSRMNTValue"].ToString());
				msrs[i].SetUnits(dr["MSRMNTUnit"].ToString());
				// The Count, Length, Area and Volume columns fill Qnts[0] to Qnts[3].
				// SynchronizeMsrmntQuantity then overwrites the slot for the measurement's type
				// with MSRMNTValue.
				for (int j = 0; j < 4; j++)
				{
					msrs[i].Qnts[j] = ilLIB.s2d(dr["MSRMNT" + (j == 0 ? "Count" : j == 1 ? "Length" : j == 2 ? "Area" : "Volume")].ToString());
				}
				SynchronizeMsrmntQuantity(msrs[i], dr);
			}
			return msrs;
		}
		/// <summary>
		/// Refreshes the description, unit and four quantities of each assembly measurement from
		/// the database. Measurements with no row, or an unknown project, are left as they are.
		/// </summary>
		public void UpdateMeasurementData(string projCode, AssemblySpec assembly)
		{
			string projGID = GetProjectId(projCode);
			if (projGID == "") return;
			// GetMeasurementsIds always puts the empty GUID first, so the IN list is never empty
			// even when the assembly has no measurements.
			string msrmntIds = GetMeasurementsIds(assembly);
				string lcSQL = string.Format(
					@"Select * From alcPMMeasurements Where (MSRMNTProjGID = '{0}') and (MSRMNTGID in ({1}))", projGID, msrmntIds);
			DataTable dt = Datastore.CreateAndLoadDatatable("temp", lcSQL);
			foreach (var prm in assembly.Parameters)
			{
				if (prm.Measurements == null) continue;
				foreach (var msrmnt in prm.Measurements)
				{
					DataRow[] drs = dt.Select(string.Format("MSRMNTGID = '{0}'", msrmnt.MeasurementId.ToString()));
					if (drs.Length == 1)
					{
						msrmnt.Description = drs[0]["MSRMNTDescr"].ToString();
						msrmnt.Unit = drs[0]["MSRMNTUnit"].ToString();
						// A new four-slot array replaces Qnts rather than being written into in
						// place.
						msrmnt.Qnts = new double[4];
						for (int i = 0; i < 4; i++)
						{
							msrmnt.Qnts[i] = ilLIB.s2d(drs[0][
								"MSRMNT" + (i == 0 ? "Count" : i == 1 ? "Length" : i == 2 ? "Area" : "Volume")].ToString());
						}
					}
				}
			}
		}
		/// <summary>
		/// Returns one item per (parameter, measurement) pair. When prms is given, it is GUID text
		/// that limits the result to that one measurement. Value comes from Qnts[QtyIndex - 1], so
		/// QtyIndex 3, for example, takes the area slot.
		/// </summary>
		private List<WBSMeasurementItem> GetAssemblyWBSMeasurement(Guid operationId, object prms)
		{
			var pluginParams = GetRalnedexPluginParams(operationId, "GetAssemblyItems");

			var items = new List<WBSMeasurementItem>();
			foreach (var prm in pluginParams.Assembly.Parameters)
				if (prm.Measurements != null)
				{
					foreach (var msrmnt in prm.Measurements)
						if (prms == null || msrmnt.MeasurementId == new Guid(prms.ToString()))
							items.Add(new WBSMeasurementItem() {
								MSRMNTGID = msrmnt.MeasurementId,
								WPGID = prm.Id,
								Value = msrmnt.Qnts[prm.QtyIndex - 1],
								Func = "",
								ConvertToWPUnit = 0
							});
				}
			return items;
		}
		public string AssemblyName(Guid operationId)
		{
			var pluginParams = GetRalnedexPluginParams(operationId, "GetAssemblyItems");
			return pluginParams.Assembly.Name;
		}
		/// <summary>
		/// With prms null, builds the whole tree: a root assembly node, one group node per distinct
		/// GroupName under it, and parameter nodes under their groups. Otherwise the WPGID token of
		/// the ;-separated prms selects one parameter, which is returned alone with an empty
		/// parent. The root gets a new GUID on every call, so tree ids differ between calls.
		/// </summary>
		private List<WBSTreeItem> GetAssemblyItems(Guid operationId, object prms)
		{
			bool isForWBS = prms == null;
			string pGuid = isForWBS ? Guid.Empty.ToString() : ilLIB.ReadToken("WPGID", prms.ToString(), ";");
			var pluginParams = GetRalnedexPluginParams(operationId, "GetAssemblyItems");

			var items = new List<WBSTreeItem>();

			Guid gassembly = Guid.NewGuid();
			if (isForWBS)
			{
				string assemblyDescr = pluginParams.Assembly.Description != "" ? pluginParams.Assembly.Description : pluginParams.Assembly.Name;
				items.Add(new WBSTreeItem()
				{
					Id = 0,
					WPGID = gassembly,
					WPDescr = assemblyDescr,
					ObjType = Module + "02",
					ObjParentGID = Guid.Empty
				});
			}
			foreach (var prm in pluginParams.Assembly.Parameters)
			{
				Guid gGroup = Guid.Empty;
				if (isForWBS)
				{
					// The search matches any Module+"02" node by description, the root included,
					// and reuses it. Otherwise a new group is created under the root.
					WBSTreeItem paramGrItem = items.Find(x => x.WPDescr == prm.GroupName && x.ObjType == Module + "02");
					if (paramGrItem == null)
					{
						paramGrItem = new WBSTreeItem() { Id = 0, WPGID = Guid.NewGuid(), WPDescr = prm.GroupName, ObjType = Module + "02", ObjParentGID = gassembly };
						items.Add(paramGrItem);
					}
					gGroup = paramGrItem.WPGID;
				}
				//
				if (isForWBS || (string.Compare(pGuid, prm.Id.ToString(), true) == 0))
					items.Add(new WBSTreeItem()
					{
						Id = 0,
						WPGID = prm.Id,
						WPDescr = prm.Description == "" ? prm.Label : prm.Description,
						ObjType = Module + "03",
						ObjParentGID = gGroup,
						WPCode = prm.Name,
						WPUnit = prm.Unit
					});
			}
			return items;
		}
		/// <summary>
		/// Builds a quoted, comma-separated id list for an IN clause. It starts with the empty
		/// GUID, so a parameter set with no measurements still gives a valid one-entry list.
		/// </summary>
		private string GetMeasurementsIds(AssemblySpec assembly)
		{
			string msrmntsIds = "'" + Guid.Empty.ToString() + "'";
			foreach (var prm in assembly.Parameters)
				if (prm.Measurements != null)
				{
					foreach (var msrmnt in prm.Measurements)
						msrmntsIds += ",'" + msrmnt.MeasurementId.ToString() + "'";
				}
			return msrmntsIds;
		}
		/// <summary>
		/// Loads the measurement rows as 00MM items with no parent. Each parameter's measurement
		/// link then claims an item by setting ObjParentGID. When one measurement is linked to two
		/// parameters, the second gets a clone with a new WPGID, so each parameter has its own
		/// child.
		/// </summary>
		private List<WBSTreeItem> GetAssemblyMeasurements(Guid operationId, object prms)
		{
			var pluginParams = GetRalnedexPluginParams(operationId, "GetAssemblyMeasurements");
			string msrmntsIds = prms == null ? GetMeasurementsIds(pluginParams.Assembly) : "'" + EscapeSql(prms.ToString()) + "'";
			string lcSQL = string.Format(
				@"Select * From alcPMMeasurements Where (MSRMNTProjGID = '{0}') and (MSRMNTGID in ({1}))", ProjGID, msrmntsIds);
			DataTable dt = Datastore.CreateAndLoadDatatable("temp", lcSQL);
			var wis = dt.AsEnumerable().Select(m => new WBSTreeItem()
			{
				ObjPos = m_MsrmntNoBase,
				Id = 0,
				WPGID = Guid.NewGuid(),
				WPCode = "",
				WPDescr = m["MSRMNTDescr"].ToString(),
				ObjParentGID = Guid.Empty,
				ObjType = "00MM",
				Qnt = ilLIB.IsNull(m["MSRMNTValue"]) ? 0 : Convert.ToDouble(m["MSRMNTValue"]),
				MSRMNTGID = new Guid(m["MSRMNTGID"].ToString()),
				SheetGID = new Guid(m["MSRMNTDRNGGID"].ToString()),
				MSRMNTMCGID = new Guid(m["MSRMNTMCGID"].ToString()),
				MSRMNTOwnerGID = new Guid(m["MSRMNTOwnerGID"].ToString()),
				MSRMNTColor = Convert.ToInt32(m["MSRMNTColor"].ToString()),
				MSRMNTType = Convert.ToInt32(m["MSRMNTType"].ToString()),
				WPUnit = m["MSRMNTUnit"].ToString(),
				MeasurementVisible = 1
			});
			var items = wis.ToList();
			foreach (var prm in pluginParams.Assembly.Parameters)
				if (prm.Measurements != null)
				{
					foreach (var apm in prm.Measurements)
					{
						var wi = items.Find(x => x.MSRMNTGID == apm.MeasurementId);
						if (wi == null) continue;
						if (wi.ObjParentGID != Guid.Empty)
						{
							wi = ilLIB.CloneObject(wi) as WBSTreeItem;
							wi.WPGID = Guid.NewGuid();
							items.Add(wi);
						}
						wi.ObjParentGID = prm.Id;
						DataRow[] drs = dt.Select(string.Format("MSRMNTGID = '{0}'", apm.MeasurementId));
						// Qnt is replaced by the column that the parameter's QtyIndex selects: 1
						// Count, 2 Length, 3 Area, any other value Volume.
						if (drs.Length == 1)
							wi.Qnt = ilLIB.s2d(drs[0]["MSRMNT" + (prm.QtyIndex == 1 ? "Count" : prm.QtyIndex == 2 ? "Length" : prm.QtyIndex == 3 ? "Area" : "Volume")].ToString());
					}
				}
			return items;
		}
		/// <summary>
		/// Returns the cached list, refreshed from the plugin parameters only when needed. In BOQ
		/// mode the result is never null: a null or empty incoming list leaves an empty cached
		/// list.
		/// </summary>
		private List<BOQItem> GetBOQItems(Guid operationId)
		{
			var pluginParams = GetRalnedexPluginParams(operationId, "GetBOQItems");
			if (pluginParams.OpType == ralnedexOperationType.notMeasurementsOfAssembly)
			{
				ilLIB.ThrowExceptionNIY("GetBOQItems");
				return null;
			}
			var boqItems = pluginParams.Items;
			if (boqItems != null && boqItems.Length > 0)
			{
				bool isItemsUpdated = false;
				if (m_BOQItems == null) isItemsUpdated = true;
				else
				{
					// The cache is kept only when the counts match and every position has the same
					// Id and ParentId. For example, cached ids [1,2] against incoming [1,2] keep
					// the old objects and their WPGIDs, while incoming [1,3] replaces them.
					isItemsUpdated = m_BOQItems.Count != boqItems.Length;
					if (!isItemsUpdated)
					{
						for (int i = 0; i < boqItems.Length; i++)
							if (boqItems[i].Id != m_BOQItems[i].Id || boqItems[i].ParentId != m_BOQItems[i].ParentId) { isItemsUpdated = true; break; }
					}
				}
				if (isItemsUpdated)
				{
					if (m_BOQItems != null)
					{
						m_BOQItems.Clear();
						m_BOQItems = null;
					}
					// The incoming item objects themselves become the cache, so the WPGIDs
					// assigned later are written onto the plugin's own items.
					m_BOQItems = boqItems.ToList();
				}
			}
			else
			{
				if (m_BOQItems == null) m_BOQItems = new List<BOQItem>();
				else if (m_BOQItems.Count > 0) m_BOQItems.Clear();
			}
			return m_BOQItems;
		}
		/// <summary>
		/// Gives every cached BOQ item a WPGID. Type 0 items get a new GUID on every call and are
		/// never stored. Other items reuse the WPGID of the alcPMWP row with the same WPBOQItemId,
		/// or get a new row and a new GUID.
		/// </summary>
		public override void UpdateWPsTable(Guid operationId)
		{
			/*
			 * Called from application.UpdateWPsTable()
			 */
			var pluginParams = GetRalnedexPluginParams(operationId, "UpdateWPsTable");
			if (pluginParams.OpType == ralnedexOperationType.notMeasurementsOfAssembly) return;
			var boqItems = GetBOQItems(operationId);
			if (boqItems.Count == 0) return;
			DataTable dt = Datastore.CreateAndLoadDatatable("WPs", string.Format("Select * From alcPMWP Where WPProjGID = '{0}'", ProjGID));
			foreach (var i in boqItems)
			{
				if (i.ItemType == 0)  //Not linking with measurement.
				{
					i.WPGID = Guid.NewGuid();
					continue;
				}
				// The integer id is compared as quoted text in the DataTable filter.
				DataRow[] drs = dt.Select(string.Format("WPBOQItemId = '{0}'", i.Id));
				if (drs.Length == 0)
				{
					DataRow dr = dt.NewRow();
					dr["WPProjGID"] = ProjGID;
					dr["WPBOQItemId"] = i.Id.ToString();
					i.WPGID = Guid.NewGuid();
					dr["WPGID"] = i.WPGID;
					dt.Rows.Add(dr);
				}
				else
				{
					//Assign wp gid
					i.WPGID = new Guid(drs[0]["WPGID"].ToString());
				}
			}
			// Only the rows added above are new, so the update writes those inserts, keyed on
			// WPGID.
			Datastore.UpdateDB(dt, "alcPMWP", Datastore.GetCommands(dt, "alcPMWP", "WPGID", ""));
		}
		/// <summary>
		/// Copies each parent's WPGID into WPParentGID by matching ParentId. It needs the WPGIDs
		/// set by UpdateWPsTable. Items whose parent is not in the list keep their previous
		/// WPParentGID.
		/// </summary>
		private void SetParents(Guid operationId)
		{
			var pluginParams = GetRalnedexPluginParams(operationId, "SetParents");
			if (pluginParams.OpType == ralnedexOperationType.notMeasurementsOfAssembly) return;
			var boqItems = GetBOQItems(operationId);
			foreach (var item in boqItems)
			{
				var parent = boqItems.Find(i => i.Id == item.ParentId);
				if (parent != null)
					item.WPParentGID = parent.WPGID;
			}
		}
		private string ProjCode(Guid operationId)
		{
			string projCode = GetRalnedexPluginParams(operationId, "ProjCode").ProjectCode;
			if (string.IsNullOrEmpty(projCode)) ilLIB.ThrowExceptionSNH("Project code not given-2");
			// A code of exactly 20 characters passes, and 21 characters throws.
			if (projCode.Length > 20)
				ilLIB.ThrowExceptionSNH(string.Format("Project code should be less than 20 characters long ({0})", projCode));
			return projCode;
		}
		/// <summary>
		/// Looks the project up by code, or creates it with the code as both code and title. Then
		/// assigns WPGIDs and parents under a wait message, which the finally block always closes.
		/// Returns the active ProjGID.
		/// </summary>
		public override Guid InitProject(Guid operationId, Guid projGID)
		{
			/*
			 * Called from application.InitProject()
			 */

			string projCode = ProjCode(operationId);
			DataTable dt = Datastore.CreateAndLoadDatatable(DataItem.temp.ToString(), string.Format("Select * From alcPMProjects Where ProjCode = '{0}'", EscapeSql(projCode)));
			if (dt.Rows.Count == 0)
			{
				SetupNewProject(Guid.NewGuid(), "", projCode, projCode, null);
			}
			else
				SetProjGID(new Guid(dt.Rows[0]["ProjGID"].ToString()));
			//
			ilWaitMessageFrm msgFrm = new ilWaitMessageFrm();
			try
			{
				msgFrm.ShowWait("", "");
				//
				UpdateWPsTable(operationId);
				// SetParents runs after UpdateWPsTable because it reads the WPGIDs that
				// UpdateWPsTable assigns.
				SetParents(operationId);
			}
			finally
			{
				msgFrm.CloseWait();
			}
			return new Guid(ProjGID);
		}
		private DataTable LoadAssemblyItems(Guid operationId, object prms)
		{
			var items = GetAssemblyItems(operationId, prms);
			var dt = ilLIB.ToDataTable(items, DataItem.WPLoadTree.ToString());
			// When ToDataTable gives null, an empty table shaped like WBSMeasurementItem is built,
			// so callers always receive a table.
			if (dt == null) dt = ilLIB.TableFromObject(typeof(WBSMeasurementItem), DataItem.WPLoadTree.ToString());
			return dt;
		}
		/// <summary>
		/// In BOQ mode there are three cases. Duplicating or exporting loads all WP rows as stored.
		/// A WPGID token loads that single row with the BOQ item's code, description, unit and
		/// price laid over it. A null prms builds the tree from the cached BOQ items.
		/// </summary>
		public override DataTable LoadWBS(Guid operationId, object prms, object txn = null)
		{
			/*
			 * Called from application layer
			 */
			var pluginParams = GetRalnedexPluginParams(operationId, "LoadWBS");
			if (pluginParams.OpType == ralnedexOperationType.notMeasurementsOfAssembly) return LoadAssemblyItems(operationId, prms);
			//
			DataTable dt = null;
			if (prms != null)
			{
				if (prms.ToString() == "DuplicatingProject" || prms.ToString() == "ExportingProject")
				{
					//To export/import the whole WBS, all rows must be included.
					dt = Datastore.CreateAndLoadDatatable(DataItem.WPLoadTree.ToString(), string.Format("Select * From alcPMWP Where WPProjGID = '{0}'", ProjGID), txn);
				}
				else
				{
					var wpGID = ilLIB.ReadToken("WPGID", prms.ToString(), ";");
					if (wpGID != "")
					{
						string lcSQL = string.Format("Select * From alcPMWP Where (WPGID = '{0}') and (WPProjGID = '{1}')", EscapeSql(wpGID), ProjGID);
						dt = Datastore.CreateAndLoadDatatable(DataItem.WPLoadTree.ToString(), lcSQL);
						if (dt.Rows.Count == 1)
						{
							// wpGID is parsed again for each item the lambda tests.
							var bItem = GetBOQItems(operationId).Find(i => i.WPGID == new Guid(wpGID));
							if (bItem != null)
							{
								DataRow dr = dt.Rows[0];
								dr["WPCode"] = bItem.Code;
								dr["WPDescr"] = bItem.Description;
								dr["WPUnit"] = bItem.Unit;
								dr["WPPrice"] = bItem.Price;
							}
						}
					}
				}
			}
			else
			{
				// GetWIs may add an IN filter on the cached WPGIDs, or add nothing, in which case
				// every WP of the project is loaded.
				string lcSQL = string.Format("Select WPGID From alcPMWP Where (alcPMWP.WPProjGID = '{0}') " + GetWIs(operationId, "WPGID"), ProjGID);
				dt = Datastore.CreateAndLoadDatatable(DataItem.WPLoadTree.ToString(), lcSQL, txn);
				var boqItems = GetBOQItems(operationId);
				// This is an inner join, so only BOQ items whose WPGID has an alcPMWP row become
				// Module+"03" nodes.
				var wis = boqItems.Join(dt.AsEnumerable(), i => i.WPGID, w => w.Field<Guid>("WPGID"), (i, w) => new WBSItem()
				{
					WPGID = i.WPGID,
					WPProjGID = new Guid(ProjGID),
					WPCode = i.Code,
					WPDescr = i.Description,
					WPUnit = i.Unit,
					WPPrice = i.Price,
					ObjParentGID = i.WPParentGID,
					ObjType = Module + "03",
					ObjPos = 1
				});
				// Type 0 items have no WP row, so they are added separately as Module+"02" group
				// nodes.
				var wiparents = boqItems.Where(i => i.ItemType == 0).Select(i => new WBSItem() {
					WPGID = i.WPGID,
					WPCode = i.Code,
					WPDescr = i.Description,
					WPProjGID = new Guid(ProjGID),
					ObjParentGID = i.WPParentGID,
					ObjType = Module + "02",
					ObjPos = 1
				});
				dt = ilLIB.ToDataTable(wis.Union(wiparents), DataItem.WPLoadTree.ToString());
			}
			if (dt == null) dt = ilLIB.TableFromObject(typeof(WBSItem), DataItem.WPLoadTree.ToString());
			return dt;
		}
		/// <summary>
		/// Writes WP rows only while duplicating or importing a project, keyed on WPProjGID and
		/// WPGID. All other calls, and assembly mode, return without saving.
		/// </summary>
		public override void SaveWBS(Guid operationId, DataTable dt, object prms, object txn)
		{
			var pluginParams = GetRalnedexPluginParams(operationId, "SaveWBS");
			if (pluginParams.OpType == ralnedexOperationType.notMeasurementsOfAssembly) return;
			if (prms == null || (prms.ToString() != "DuplicatingProject" && prms.ToString() != "ImportingProject")) return;
			//
			Datastore.UpdateDB(dt, "alcPMWP", Datastore.GetCommands(dt, "alcPMWP", "WPProjGID,WPGID", ""), txn);
		}
		/// <summary>
		/// Returns an empty string, meaning no filter, when there are no BOQ items or more than 50.
		/// Otherwise it returns an IN clause, e.g. two items give and (WPGID in ('g1','g2')).
		/// </summary>
		private string GetWIs(Guid operationId, string filterField)
		{
			/*
			 * WIs : WBS Items
			 * Returned string is to be appended on where
			 */
			var pluginParams = GetRalnedexPluginParams(operationId, "UpdateWPsTable");
			if (pluginParams.OpType == ralnedexOperationType.notMeasurementsOfAssembly)
			{
				ilLIB.ThrowExceptionNIY("GetWIs");
				return "";
			}
			var boqItems = GetBOQItems(operationId);
			if (boqItems.Count > 50 || boqItems.Count == 0) return "";
			string strIN = "";
			foreach (var bi in boqItems)
			{
				if (strIN != "") strIN += ",";
				strIN += "'" + bi.WPGID.ToString() + "'";
			}
			strIN = string.Format(" and ({0} in ({1})) ", filterField, strIN);
			return strIN;
		}
		/// <summary>
		/// With prms, returns only the measurement items. Without prms, merges the assembly tree
		/// with the measurements and sets each parameter node's Qnt to the sum of its children. For
		/// example, children of 2.5 and 4 give 6.5.
		/// </summary>
		private DataTable LoadAssemblyMeasurementsTree(Guid operationId, object prms)
		{
			DataTable dt = null;
			var items = GetAssemblyMeasurements(operationId, prms);
			if (prms != null)
				dt = ilLIB.ToDataTable(items, DataItem.WPLoadMsrmntTree.ToString());  //Called before wpDropeed()
			else
			{
				var wis = GetAssemblyItems(operationId, null);
				wis = wis.Union(items).ToList<WBSTreeItem>();
				foreach (var wi in wis)
					if (wi.ObjType == (Module + "03"))
						wi.Qnt = wis.FindAll(x => x.ObjParentGID == wi.WPGID).Sum(x => x.Qnt);
				dt = ilLIB.ToDataTable(wis, DataItem.WPLoadMsrmntTree.ToString());
			}
			if (dt == null)
			{
				dt = ilLIB.TableFromObject(typeof(WBSMeasurementItem), DataItem.WPLoadMsrmntTree.ToString());
				// The fallback table has the WBSMeasurementItem shape, which lacks the two columns
				// made editable below, so they are added here.
				dt.Columns.Add("MeasurementVisible", typeof(int));
				dt.Columns.Add("Qnt", typeof(double));
			}
			ilLIB.SetColumnsToEditable(dt, "MeasurementVisible;Qnt;WPDescr");
			return dt;
		}
		/// <summary>
		/// In BOQ mode there are three cases. A measurement GUID in prms returns one row per WP
		/// link of that measurement. An empty BOQ list returns an empty table. Otherwise the result
		/// merges WP nodes with summed link quantities, type 0 group nodes, and one 00MM child per
		/// measurement link.
		/// </summary>
		public override DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null)
		{
			var pluginParams = GetRalnedexPluginParams(operationId, "LoadWBSMeasurementsTree");
			if (pluginParams.OpType == ralnedexOperationType.notMeasurementsOfAssembly) return LoadAssemblyMeasurementsTree(operationId, prms);
			//
			string lcSQL;
			DataTable dt = null;
			var boqItems = GetBOQItems(operationId);
			if (prms != null)
			{
				/*
				 * Called before wpDropeed() for checking a measurement not to be dropped twice to the same WP
				 */
				lcSQL = string.Format(
					@"Select NEWID() as WPGID, cast(MSRMNTDescr as nvarchar(500)) as WPDescr, cast('' as nvarchar(10)) as WPUnit, cast('' as nvarchar(10)) as WPCode, cast (null as float) as WPPrice, WPGID as ObjParentGID, '00MM' as ObjType, {2} as ObjPos, Value as Qnt, alcPMMeasurements.MSRMNTGID, alcPMMeasurements.MSRMNTDRNGGID as SheetGID, alcPMMeasurements.MSRMNTMCGID, alcPMMeasurements.MSRMNTOwnerGID, alcPMMeasurements.MSRMNTColor, 0 as MeasurementVisible, alcPMMeasurements.MSRMNTType, 0 as Id " +
					" From alcPMMeasurementWPs Inner Join alcPMMeasurements On (alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID) and (alcPMMeasurementWPs.ProjGID = alcPMMeasurements.MSRMNTProjGID) " +
					" Where (alcPMMeasurements.MSRMNTGID = '{0}') and (alcPMMeasurementWPs.ProjGID = '{1}')",
					EscapeSql(prms.ToString()), ProjGID, m_MsrmntNoBase);
				dt = Datastore.CreateAndLoadDatatable(DataItem.WPLoadMsrmntTree.ToString(), lcSQL, txn);
			}
			else if (boqItems.Count == 0)  //First load
			{
				/*
				 * The load of the measurements tree is done inside wpDropped().
				 * wpToolEditor.wpDropped(): Dropp of measurement in WPs occurs only after loading measurements tree.
				 * This way, when wpDropped() is called, the tree has all the needed data.
				 */
				dt = ilLIB.TableFromObject(typeof(WBSTreeItem), DataItem.WPLoadMsrmntTree.ToString());
			} 
			else
			{
				string wis = GetWIs(operationId, "WPGID");
				// The subquery sums the link values with nulls counted as 0. A WP with no links
				// gets a null Qnt, which becomes 0 when it is read below.
				lcSQL = string.Format(
					@"Select WPGID, (Select Sum(IsNull(Value,0)) From alcPMMeasurementWPs Where (alcPMMeasurementWPs.WPGID = alcPMWP.WPGID) and (alcPMMeasurementWPs.ProjGID = '{0}')) as Qnt " +
					"From  alcPMWP Where (alcPMWP.WPProjGID = '{0}') " + wis, ProjGID);
				dt = Datastore.CreateAndLoadDatatable(DataItem.WPLoadMsrmntTree.ToString(), lcSQL, txn);
				var boqws = boqItems.Join(dt.AsEnumerable(), i => i.WPGID, w => w.Field<Guid>("WPGID"), (i, w) => new WBSTreeItem() {
					Id = i.Id,
					WPGID = i.WPGID,
					WPCode = i.Code,
					WPDescr = i.Description,
					WPUnit = i.Unit,
					WPPrice = i.Price,
					ObjParentGID = i.WPParentGID,
					ObjType = Module + "03",
					ObjPos = 1,
					Qnt = ilLIB.IsNull(w["Qnt"]) ? 0 : Convert.ToDouble(w["Qnt"])  //FillQntsForWp()
				});
				var parentswis = boqItems.Where(i => i.ItemType == 0).Select(i => new WBSTreeItem() {
					Id = i.Id,
					WPGID = i.WPGID,
					WPCode = i.Code,
					WPDescr = i.Description,
					ObjParentGID = i.WPParentGID,
					ObjType = Module + "02",
					ObjPos = 1,
				});
				// The literal columns are unnamed, so only the named columns MSRMNTDescr, WPGID,
				// Value and the MSRMNT fields are read from the result.
				lcSQL = "Select MSRMNTDescr, WPGID, '00MM',0, Value, alcPMMeasurements.MSRMNTGID, MSRMNTDRNGGID, " +
					"MSRMNTMCGID, MSRMNTOwnerGID, MSRMNTColor, MSRMNTType " +
					" From alcPMMeasurementWPs Inner Join alcPMMeasurements On (alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID) and " +
					"(alcPMMeasurements.MSRMNTProjGID = '{0}') Where (alcPMMeasurementWPs.ProjGID = '{0}') " + wis;
				dt = Datastore.CreateAndLoadDatatable("temp", string.Format(lcSQL, ProjGID), txn);
				// Joining against boqws drops links to WPs that are not among the cached BOQ
				// items. Each remaining link becomes a child of its WP with a new WPGID.
				var msrmntws = dt.AsEnumerable().Join(boqws, m => m.Field<Guid>("WPGID"), wi => wi.WPGID, (m, wi) => new WBSTreeItem() {
					ObjPos = m_MsrmntNoBase,
					Id = 0,
					WPGID = Guid.NewGuid(),
					WPCode = "",
					WPDescr = m["MSRMNTDescr"].ToString(),
					ObjParentGID = new Guid(m["WPGID"].ToString()),
					ObjType = "00MM",
					Qnt = ilLIB.IsNull(m["Value"]) ? 0 : Convert.ToDouble(m["Value"]),
					MSRMNTGID = new Guid(m["MSRMNTGID"].ToString()),
					SheetGID = new Guid(m["MSRMNTDRNGGID"].ToString()),
					MSRMNTMCGID = new Guid(m["MSRMNTMCGID"].ToString()),
					MSRMNTOwnerGID = new Guid(m["MSRMNTOwnerGID"].ToString()),
					MSRMNTColor = Convert.ToInt32(m["MSRMNTColor"].ToString()),
					MSRMNTType = Convert.ToInt32(m["MSRMNTType"].ToString())
				});
				var wis2 = boqws.Union(parentswis).Union(msrmntws);
				dt = ilLIB.ToDataTable(wis2,DataItem.WPLoadMsrmntTree.ToString());
				dt.TableName = DataItem.WPLoadMsrmntTree.ToString();
			}
			ilLIB.SetColumnsToEditable(dt, "MeasurementVisible;Qnt;WPDescr");
			return dt;
		}
		/// <summary>
		/// In assembly mode the links are built in memory from the assembly's measurement lists.
		/// Otherwise the base loads them from the database.
		/// </summary>
		public override DataTable LoadMeasurementWPs(Guid operationId, object prms, object txn = null)
		{
			/*
			 * This method loads the WBS items defining the measurents
			 */
			var pluginParams = GetRalnedexPluginParams(operationId, "LoadMeasurementWPs");
			if (pluginParams.OpType == ralnedexOperationType.notMeasurementsOfAssembly)
			{
				DataTable dt1 = ilLIB.ToDataTable(GetAssemblyWBSMeasurement(operationId, prms), DataItem.MG_GetMsrmntWPs.ToString());
				if (dt1 == null) dt1 = ilLIB.TableFromObject(typeof(WBSMeasurementItem), DataItem.MG_GetMsrmntWPs.ToString());
				return dt1;
			}
			else
				return base.LoadMeasurementWPs(operationId, prms, txn);
		}
		/// <summary>
		/// Copies values from the measurement row into msrmntDetails and returns true if any
		/// differed. Numbers count as different only when IsZero rejects their difference. Notes
		/// and Category are checked only when msrmnt is given, and MeasurementDataDiffer passes
		/// null.
		/// </summary>
		private bool PassMeasurementValues(ralnedexPluginDefinitions.MeasurementData msrmntDetails, DataRow mdr, HostServices.IMeasurement msrmnt)
		{
			/*
			 * Update calcDBQuantities.MeasurementData from DataRow of a measurement in DWGs. Returns true if Measurements are different false otherwise
			 * For syncing nrms3 and costos measurements
			 */
			bool differ = false;
			string sTmp;
			if ((sTmp = mdr["MSRMNTDescr"].ToString()) != msrmntDetails.Description)
			{
				differ = true;
				msrmntDetails.Description = sTmp;
			}
			double nTmp = 0;
			for (int i = 0; i < 4; i++)
			{
				nTmp = ilLIB.s2d(mdr["MSRMNT" + (i == 0 ? "Count" : i == 1 ? "Length" : i == 2 ? "Area" : "Volume")].ToString());
				if (!ilLIB.IsZero(msrmntDetails.Qnts[i] - nTmp))
				{
					differ = true;
					msrmntDetails.Qnts[i] = nTmp;
				}
			}
			// A null MSRMNTValue counts as 0.
			nTmp = (mdr["MSRMNTValue"] != DBNull.Value ? Convert.ToDouble(mdr["MSRMNTValue"].ToString()) : 0);
			if (!ilLIB.IsZero(msrmntDetails.Quantity - nTmp))
			{
				differ = true;
				msrmntDetails.Quantity = nTmp;
				// Runs after the four columns were copied, so the slot for the measurement's type
				// ends up equal to MSRMNTValue.
				SynchronizeMsrmntQuantity(msrmntDetails, mdr);
			}
			if ((sTmp = mdr["MSRMNTUnit"].ToString()) != msrmntDetails.Unit)
			{
				differ = true;
				msrmntDetails.SetUnits(sTmp);
			}
			if (msrmnt != null)
			{
				sTmp = (mdr["MSRMNTComments"] == DBNull.Value ? "" : mdr["MSRMNTComments"].ToString());
				if (sTmp != msrmntDetails.Notes)
				{
					differ = true;
					msrmntDetails.Notes = sTmp;
				}
				if ((sTmp = msrmnt.MeasurementCategDescr) != msrmntDetails.Category)
				{
					differ = true;
					msrmntDetails.Category = sTmp;
				}
			}
			return differ;
		}
		/// <summary>
		/// In assembly mode, passes the assembly to the plugin's callback after each measurement
		/// save so it can recompute parameter values.
		/// </summary>
		public override void AfterMeasurementSave(IProjectDomain projectDomain, HostServices.IMeasurement msrmnt, object txn)
		{
			var pluginParams = GetRalnedexPluginParams(projectDomain.OperationId, "AfterMeasurementSave");
			if (pluginParams.OpType == ralnedexOperationType.notMeasurementsOfAssembly)
			{
				pluginParams.m_UpdateAssemblyParametersValues.Invoke(pluginParams.Assembly);
			}
		}
		/// <summary>
		/// Each row of dt links the saved measurement to one assembly parameter, with WPGID holding
		/// the parameter id. Added rows append a link, Modified rows find the existing link, and
		/// Deleted rows remove the link by the measurement's original id. AcceptChanges at the end
		/// clears the row states.
		/// </summary>
		private void SaveMeasurementInAssembly(Guid operationId, DataTable dt, object prms)
		{
			HostServices.IMeasurement msrmnt = prms as IMeasurement;
			if (msrmnt == null) return;
			var pluginParams = GetRalnedexPluginParams(operationId, "SaveMeasurementInAssembly");

			foreach (DataRow dr in dt.Rows)
			{
				// A deleted row's current values cannot be read, so its WPGID comes from the
				// Original version.
				var prmId = (dr.RowState != DataRowState.Deleted
							? new Guid(dr["WPGID"].ToString())
							: new Guid(dr["WPGID", DataRowVersion.Original].ToString()));
				var prm = pluginParams.Assembly.Parameters.ToList().Find(x => x.Id == prmId);
				if (prm.Measurements == null)
					prm.Measurements = new AssemblyParameterMeasurement[] { };
				AssemblyParameterMeasurement apm = null;
				switch (dr.RowState)
				{
					case DataRowState.Added:
						apm = new AssemblyParameterMeasurement();
						apm.MeasurementId = msrmnt.MSRMNTGID;
						var apms = prm.Measurements.ToList<AssemblyParameterMeasurement>();
						apms.Add(apm);
						prm.Measurements = apms.ToArray();
						break;
					case DataRowState.Modified:
						// First throws if the parameter has no link for this measurement.
						apm = prm.Measurements.First(x => x.MeasurementId == msrmnt.MSRMNTGID);
						break;
					case DataRowState.Deleted:
						prm.Measurements = prm.Measurements.Where(x => x.MeasurementId != msrmnt.MsrmntIdOriginal).ToArray();
						break;
				}
				if (dr.RowState != DataRowState.Deleted)
				{
					apm.Description = msrmnt.MSRMNTDescr;
					apm.Unit = msrmnt.MSRMNTUnit;
					apm.Qnts[0] = msrmnt.MSRMNTCount;
					apm.Qnts[1] = msrmnt.MSRMNTLength;
					apm.Qnts[2] = msrmnt.MSRMNTArea;
					// The fourth slot holds MSRMNTValue only for type 4 and 0 for every other
					// type.
					apm.Qnts[3] = msrmnt.MSRMNTType == 4 ? msrmnt.MSRMNTValue : 0;
				}
			}
			dt.AcceptChanges();
		}
		/// <summary>
		/// In BOQ mode, builds a MeasurementData that describes the change: Delete with the
		/// original id, or Add or Update with values from the first MG_GetMsrmntData row. Each link
		/// row whose WP belongs to a cached BOQ item becomes a BOQItemData. The base saves to the
		/// database before the callback is invoked.
		/// </summary>
		public override void SaveMeasurementWPs(Guid operationId, DataTable dt, object prms, object txn)
		{
			/*
			 * This function is called after the save of a new measurement relation or modified measurement attributes
			 */

			var pluginParams = GetRalnedexPluginParams(operationId, "SaveMeasurementWPs");
			if (pluginParams.OpType == ralnedexOperationType.notMeasurementsOfAssembly)
			{
				SaveMeasurementInAssembly(operationId, dt, prms);
			}
			else
			{
				ralnedexPluginDefinitions.MeasurementData md = null;
				HostServices.IMeasurement msrmnt = prms as IMeasurement;
				if (msrmnt != null)
				{
					md = new ralnedexPluginDefinitions.MeasurementData();
					md.ProjCode = ProjCode(operationId);
					if (msrmnt.RootMsrmntRowState == DataRowState.Deleted)
					{
						md.Operation = OpType.Delete;
						md.Id = msrmnt.MsrmntIdOriginal;
					}
					else
					{
						DataTable msrmtDT = msrmnt.MsrmntDataset.Tables[DataItem.MG_GetMsrmntData.ToString()];
						DataRow msrmntDR = msrmtDT.Rows[0];
						md.Operation = msrmnt.RootMsrmntRowState == DataRowState.Added ? OpType.Add : OpType.Update;
						md.Id = new Guid(msrmntDR["MSRMNTGID"].ToString());
						PassMeasurementValues(md, msrmntDR, msrmnt);
					}
					var boqItems = GetBOQItems(operationId);
					foreach (DataRow dr in dt.Rows)
					{
						var wpGID = (dr.RowState != DataRowState.Deleted
							? new Guid( dr["WPGID"].ToString())
							: new Guid(dr["WPGID", DataRowVersion.Original].ToString()));
						var boqItem = boqItems.Find(i => i.WPGID == wpGID);
						// Links to WPs that have no cached BOQ item are not reported.
						if (boqItem == null) continue;
						switch (dr.RowState)
						{
							case DataRowState.Added:
								md.BOQItems.Add(new BOQItemData(boqItem.Id, Convert.ToDouble(dr["Value"].ToString()), OpType.Add));
								break;
							case DataRowState.Modified:
								md.BOQItems.Add(new BOQItemData(boqItem.Id, Convert.ToDouble(dr["Value"].ToString()), OpType.Update));
								break;
							case DataRowState.Deleted:
								md.BOQItems.Add(new BOQItemData(boqItem.Id, 0, OpType.Delete));
								break;
						}
					}
				}
				base.SaveMeasurementWPs(operationId, dt, prms, txn);
				if (md != null)
				{
					// The callback is sent when WPs are disabled, or when at least one BOQ item
					// changed. If the callback returns false, MessageException is raised.
					bool saveMeasurement = !ilLIB.AppFlags.EnableWPs || md.BOQItems.Count > 0;
					if (saveMeasurement)
					{
						if (pluginParams.m_UpdateMsrmnt != null && !pluginParams.m_UpdateMsrmnt.Invoke(md))
						{
							ilLIB.MessageException("");
						}
					}
				}
			}
		}
		/// <summary>
		/// In assembly mode, measurement instance links are not saved.
		/// </summary>
		public override void SaveMeasurementInstancesWPs(Guid operationId, DataTable dt, object prms, object txn)
		{
			var pluginParams = GetRalnedexPluginParams(operationId, "SaveMeasurementWPs");
			if (pluginParams.OpType == ralnedexOperationType.notMeasurementsOfAssembly) return;
			base.SaveMeasurementInstancesWPs(operationId, dt, prms, txn);
		}
		/// <summary>
		/// Ignores the txn passed in and opens its own transaction. The measurement ids and their
		/// BOQ links (WPBOQItemId &gt; 0) are read before the base deletes the sheet, because the
		/// rows are gone afterwards. Each measurement is then reported as a Delete, with a Delete
		/// entry for each linked BOQ item. Any exception, including a rejected callback, rolls back
		/// and rethrows.
		/// </summary>
		public override void DeleteSheet(Guid operationId, Guid sheetGID, object prms, object txn)
		{
			txn = Datastore.StartTransaction();
			Cursor oldCursor = Cursor.Current;
			try
			{
				Cursor.Current = Cursors.WaitCursor;

				const string query = @"Select alcPMMeasurements.MSRMNTGID, alcPMWP.WPBOQItemId From alcPMMeasurements " +
					"Inner join alcPMMeasurementWPs On (alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID) and (alcPMMeasurements.MSRMNTProjGID = alcPMMeasurementWPs.ProjGID) " +
					"Inner join alcPMWP On (alcPMWP.WPGID = alcPMMeasurementWPs.WPGID) and (alcPMWP.WPProjGID = alcPMMeasurementWPs.ProjGID) " +
					"Where (alcPMMeasurements.MSRMNTDRNGGID = '{0}') and (alcPMMeasurements.MSRMNTProjGID = '{1}') and (alcPMWP.WPBOQItemId > 0)";
				var query2 = string.Format(query, sheetGID.ToString(), ProjGID);
				// Only WPs with a positive BOQ id are collected, so measurements linked only to
				// other WPs are reported with an empty BOQ list.
				DataTable WPMsrmntsDT = Datastore.CreateAndLoadDatatable("temp", query2);
				query2 = string.Format(@"Select alcPMMeasurements.MSRMNTGID From alcPMMeasurements Where (alcPMMeasurements.MSRMNTDRNGGID = '{0}') and (alcPMMeasurements.MSRMNTProjGID = '{1}')", sheetGID.ToString(), ProjGID);
				DataTable dtMsrmnts = Datastore.CreateAndLoadDatatable("temp", query2);

				base.DeleteSheet(operationId, sheetGID, prms, txn);

				foreach (DataRow dr in dtMsrmnts.Rows)
				{
					ralnedexPluginDefinitions.MeasurementData md = new ralnedexPluginDefinitions.MeasurementData();
					md.ProjCode = ProjCode(operationId);
					md.Operation = OpType.Delete;
					md.Id = new Guid(dr["MSRMNTGID"].ToString());
					DataRow[] drs = WPMsrmntsDT.Select(string.Format("MSRMNTGID = '{0}'", md.Id.ToString()));
					foreach (var dr2 in drs)
						md.BOQItems.Add(new BOQItemData(Convert.ToInt32(dr2["WPBOQItemId"].ToString()), 0, OpType.Delete));
					UpdateMeasurementCallback updateMsrmnt = GetRalnedexPluginParams(operationId, "DeleteSheet").m_UpdateMsrmnt;
					if (updateMsrmnt != null && !updateMsrmnt.Invoke(md)) ilLIB.MessageException("");
				}
				// The commit comes after every callback, so a rejection on any measurement undoes
				// the whole sheet deletion.
				Datastore.CommitTransaction(txn);
			}
			catch
			{
				Datastore.RollbackTransaction(txn);
				throw;
			}
			finally
			{
				Cursor.Current = oldCursor;
			}
		}
		/// <summary>
		/// Each entry has the form id=rest. StrUpToToken takes the id and leaves the rest in
		/// boqItem. Ids of 0 or less are skipped. When adding relations, a BOQ id with no WP row
		/// gets a new alcPMWP row; when removing, it is skipped. The result maps WPGID to the rest
		/// text, and an id listed twice makes Dictionary.Add throw.
		/// </summary>
		private Dictionary<Guid, string> GetBOQItems(string[] boqItems, bool removeRelation)
		{
			var wpBOQs = new Dictionary<Guid, string>();
			foreach (var bi in boqItems)
			{
				string boqItem = bi;
				int boqItemId = Convert.ToInt32(ilStandardLIB.StrUpToToken(ref boqItem, "="));
				if (boqItemId <= 0) continue;
				string query = string.Format(@"Select WPGID From alcPMWP Where (WPProjGID = '{0}') and (WPBOQItemId = {1})", ProjGID, boqItemId);
				DataTable dt = Datastore.CreateAndLoadDatatable("Temp", query);
				string pWPGID = "";

				if (dt.Rows.Count == 1) pWPGID = dt.Rows[0]["WPGID"].ToString();
				else
				{
					if (!removeRelation)
					{
						pWPGID = Guid.NewGuid().ToString();
						Datastore.ExecScript(string.Format("Insert Into alcPMWP (WPProjGID, WPGID, WPBOQItemId) Values ('{0}', '{1}', {2})", ProjGID, pWPGID, boqItemId));
					}
				}

				if (pWPGID != "")
					wpBOQs.Add(new Guid(pWPGID), boqItem);
			}
			return wpBOQs;
		}
		/// <summary>
		/// Adding hands each measurement and the WP map to the application's UpdateMeasurementWPs.
		/// Removing deletes each measurement-to-WP link row inside the transaction. On success it
		/// commits and then sends the RefreshLocked notification; on failure it rolls back and
		/// rethrows.
		/// </summary>
		public void RelateMeasurementsToBOQItem(Guid operationId, object proj, Guid[] measurementsGIDs, string[] boqItems, bool removeRelation)
		{
			Object txn = Datastore.StartTransaction();
			Cursor oldCursor = Cursor.Current;
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				Dictionary<Guid, string> wpBOQs = GetBOQItems(boqItems, removeRelation);

				foreach (var msrmntId in measurementsGIDs)
				{
					if (!removeRelation) ilLIB.ApplicationGlobalObject.UpdateMeasurementWPs(operationId, proj, msrmntId, wpBOQs);
					else
					{
						foreach (KeyValuePair<Guid, string> kv in wpBOQs)
							Datastore.ExecScript(string.Format(@"Delete From alcPMMeasurementWPs Where (ProjGID = '{0}') and (MSRMNTGID = '{1}') and (WPGID = '{2}')",
							 ProjGID, msrmntId.ToString(), kv.Key.ToString()), null, null, txn);
					}
				}
				Datastore.CommitTransaction(txn);
				ilLIB.ApplicationGlobalObject.SendNotification("RefreshLocked");
			}
			catch
			{
				if (txn != null) Datastore.RollbackTransaction(txn);
				throw;
			}
			finally
			{
				Cursor.Current = oldCursor;
			}
		}

		/// <summary>
		/// A measurement with no database row is marked Delete. Otherwise each BOQ item is compared
		/// with its link row, and a differing quantity is replaced by the database value and marked
		/// Update. For example, source 3 against stored 2 becomes 2 with Update. An item with no
		/// link row is marked Delete.
		/// </summary>
		private bool MeasurementDataDiffer(ralnedexPluginDefinitions.MeasurementData md, DataTable Msrmnts, DataTable MsrmntWPs)
		{
			/* 
			 * For syncing nrms3 and costos measurements
			 * Update calcDBQuantities.MeasurementData from DataRow of a measurement in DWGs. Returns true if Measurements are different false otherwise
			 */
			bool differ = false;
			DataRow[] drs = Msrmnts.Select(string.Format("MSRMNTGID = '{0}'", md.Id.ToString()));
			if (drs.Length != 1)
			{
				md.Operation = OpType.Delete;
				return true;
			}
			differ = PassMeasurementValues(md, drs[0], null);

			double nTmp = 0;
			foreach (var boqItemData in md.BOQItems)
			{
				DataRow[] drs2 = MsrmntWPs.Select(string.Format("(MSRMNTGID = '{0}') and (WPBOQItemId = {1})", md.Id.ToString(), boqItemData.Id));
				if (drs2.Length == 1)
				{
					nTmp = (drs2[0]["Value"] != DBNull.Value ? Convert.ToDouble(drs2[0]["Value"].ToString()) : 0);
					if (!ilLIB.IsZero(boqItemData.Quantity - nTmp))
					{
						differ = true;
						boqItemData.Quantity = nTmp;
						boqItemData.Operation = OpType.Update;
					}
					// Marks the matched link row Deleted in the in-memory table only. What remains
					// after all measurements are the links that no incoming item matched.
					drs2[0].Delete();
				}
				else
				{
					boqItemData.Operation = OpType.Delete;
					differ = true;
				}
			}
			// Any difference turns the whole measurement into an Update, which is then passed to
			// the callback.
			if (differ) md.Operation = OpType.Update;
			return differ;
		} 
		/// <summary>
		/// Loads all links and measurements of the project, then rebuilds each incoming
		/// measurement's BOQItems from CostOSBOQItems with operation None. Each is compared and
		/// passed to updateMsrmnt only when it differs. lpEvent receives (total, index) before each
		/// item, and a rejected callback raises MessageException, which rolls back.
		/// </summary>
		public void SynchronizeMeasurements(ralnedexPluginDefinitions.MeasurementData[] msrmntData, bool ClearNonExistingRelations, UpdateMeasurementCallback updateMsrmnt, TrackSyncProgressCallback lpEvent)
		{
			//Synchronize measurements from costos. Called from ralnedexPluginEvCostos when measurements are stored in costos mdb
			string query = string.Format(@"Select alcPMMeasurementWPs.*, alcPMWP.WPBOQItemId From alcPMMeasurementWPs Inner Join alcPMWP On (WPProjGID = ProjGID) and (alcPMMeasurementWPs.WPGID = alcPMWP.WPGID) Where ProjGID = '{0}'", ProjGID);
			DataTable WPMsrmntsDT = Datastore.CreateAndLoadDatatable("MsrmntWPs", query);
			DataTable MsrmntsDT = Datastore.CreateAndLoadDatatable("Msrmnts", string.Format(@"Select * From alcPMMeasurements Where MSRMNTProjGID = '{0}'", ProjGID));
			// The reads above happen before the transaction starts. Only the deletes run inside
			// it.
			Object txn = Datastore.StartTransaction();
			try
			{
				for (int i = 0; i < msrmntData.Length; i++)
				{
					lpEvent(msrmntData.Length, i);
					ralnedexPluginDefinitions.MeasurementData md = msrmntData[i];
					if (md.BOQItems == null)
						md.BOQItems = new List<BOQItemData>();
					else
						md.BOQItems.Clear();
					foreach (var costosBOQItem in md.CostOSBOQItems)
						md.BOQItems.Add(new BOQItemData(costosBOQItem.Id, costosBOQItem.Quantity, OpType.None));

					if (MeasurementDataDiffer(md, MsrmntsDT, WPMsrmntsDT))
					{
						if (!updateMsrmnt(md)) ilLIB.MessageException("");
					}
				}

				//Remove relations between measurement and WPs

				if (ClearNonExistingRelations)
				{
					// AcceptChanges removes the rows that MeasurementDataDiffer marked Deleted.
					// The rows left are links the source did not list, including all links of
					// measurements absent from msrmntData. For example, with stored links (m1,5)
					// and (m1,7) and a source listing only item 5, the (m1,7) link is deleted.
					WPMsrmntsDT.AcceptChanges();
					foreach (DataRow dr in WPMsrmntsDT.Rows)
					{
						query = string.Format(@"Delete From alcPMMeasurementWPs Where (ProjGID = '{0}') and (MSRMNTGID = '{1}') and (WPGID = '{2}')",
							dr["ProjGID"].ToString(), dr["MSRMNTGID"].ToString(), dr["WPGID"].ToString());
						Datastore.ExecScript(query, null, "", txn);
					}
				}
				Datastore.CommitTransaction(txn);
			}
			catch
			{
				Datastore.RollbackTransaction(txn);
				throw;
			}
		}
		public override void AdjustTablesForExport(HostServices.Services svDestination)
		{
			// Adds WPBOQItemId to the destination's alcPMWP as a nullable column, so exported WP
			// rows keep their BOQ ids.
			svDestination.ProjectsHostServices.Datastore.ExecScript("ALTER TABLE alcPMWP Add [WPBOQItemId] [int]");
		}
		public override string AdjustProjCode(Guid operationId, DataSet sourceDs)
		{
			string projCode = base.AdjustProjCode(operationId, sourceDs);
			var pluginParams = GetRalnedexPluginParams(operationId, "AdjustProjCode");
			// Stores the adjusted code in the plugin parameters, so later ProjCode(operationId)
			// calls return it.
			pluginParams.ProjectCode = projCode;
			return projCode;
		}
		/// <summary>
		/// Returns false when the file has no tables. Otherwise it gives every project table a new
		/// project GUID through AlterProjGID, puts projectCode in the first project row, and saves
		/// with the ImportingProject tag, which is the tag SaveWBS needs before it writes alcPMWP.
		/// </summary>
		public override bool ImportProject(Guid operationId, string projectCode, string fileName)
		{
			DataSet ds = new DataSet();
			ds.ReadXml(fileName, XmlReadMode.ReadSchema);
			if (ds.Tables.Count == 0) return false;

			var pluginParams = GetRalnedexPluginParams(operationId, "AdjustProjCode");
			pluginParams.ProjectCode = projectCode;
			var oldCursor = Cursor.Current;
			try
			{
				var projGID = Guid.NewGuid();
				Cursor.Current = Cursors.WaitCursor;
				foreach (DBProjectTable t in ProjectsService.DBProjectInfo.DBTables)
				{
					var dt = ds.Tables[t.TblName];
					AlterProjGID(dt, t.ProjIdField, projGID, false);
				}
			}
			finally { Cursor.Current = oldCursor; }
			
			ds.Tables["alcPMProjects"].Rows[0]["ProjCode"] = pluginParams.ProjectCode;
			SaveProjectTables(operationId, ds, "ImportingProject", null);
			return true;
		}
		public override bool ExportProject(Guid operationId, Guid projGID, string fileName)
		{
			// The ExportingProject tag makes LoadWBS include every WP row rather than only the
			// cached BOQ items.
			DataSet ds = LoadProjectTables(operationId, projGID, Guid.Empty, "ExportingProject");
			if (ds == null) return false;
			ds.WriteXml(fileName, XmlWriteMode.WriteSchema);
			return true;
		}
		/// <summary>
		/// After the base preparation, stored is always reset to false. For alcPMWP, each row's
		/// WPBOQItemId is changed from an update's OldId to its NewId, and the first matching
		/// update wins. For example, OldId 12 with NewId 40 turns 12 into 40. Rows with no matching
		/// update are unchanged.
		/// </summary>
		public override void HandlePrepareTable(Guid operationId, DataTable dt, object prms, object extraPrms, object txn, ref bool stored)
		{
			base.HandlePrepareTable(operationId, dt, prms, extraPrms, txn, ref stored);
			stored = false;  //No more action shoul be done. // WBS load call is stored = false, and must be stored at caller
			if (string.Compare(dt.TableName, "alcPMWP", true) == 0)  //This should be called only in Prices import from app
			{
				var boqItemUpdates = extraPrms as BOQItemUpdate[];
				if (boqItemUpdates == null || boqItemUpdates.Length == 0) return;
				foreach (DataRow dr in dt.Rows)
				{
					var oldBOQItemId = ilLIB.ToInt(dr["WPBOQItemId"], 0);
					foreach (var item in boqItemUpdates)
						if (item.OldId == oldBOQItemId)
						{
							dr["WPBOQItemId"] = item.NewId;
							break;
						}
				}
			}
		}
	}
}
