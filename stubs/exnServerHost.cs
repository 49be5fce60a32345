// Stand-in for the Exon host framework: exnServerHost, the base host services that the plug-in derives from.
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using HostServices;
using ILVSLib;
using ILVSLib.Datastores;

namespace exnServerHost
{
	public class exnServerProjectsHostServices : Service
	{
		protected string[] DBVersions = { "1.000" };
		protected exnDBUpdate[] exnDBUpdateMethods = { null };
		protected int m_MsrmntNoBase = 100000;

		public exnServerProjectsHostServices(DatastoreSpec dsSpec) : base(dsSpec) { SetDBUpdateInfo(); }

		public override Datastore Datastore
		{
			get
			{
				if (m_Datastore == null)
				{
					InitializeProjectsDatabase(base.Datastore);
					CheckDB();
				}
				return m_Datastore;
			}
		}
		public string ProjGID { get; private set; }
		public void SetProjGID(Guid projGID) { ProjGID = projGID.ToString(); }
		protected string Module { get { return "PM"; } }
		protected virtual ApplicationMode AppMode { get { return ApplicationMode.Measurements; } }
		public virtual Guid MSRMNTOwnerGID { get { return Guid.Empty; } }

		protected string DBScript { get { return @"
Create Table alcDBStatus (DBVersion nvarchar(10));
Create Table alcPMProjects (ProjGID uniqueidentifier Primary Key, ProjCode nvarchar(20), ProjTitle nvarchar(255), ProjType int);
Create Table alcPMFolders (FolderGID uniqueidentifier, FolderProjGID uniqueidentifier, FolderDescr nvarchar(255), Primary Key (FolderProjGID, FolderGID));
Create Table alcPMDrawings (DRNGGID uniqueidentifier, DRNGProjGID uniqueidentifier, DRNGFolderGID uniqueidentifier, DRNGDescr nvarchar(255), Primary Key (DRNGProjGID, DRNGGID));
Create Table alcPMMeasurementCategs (MCGID uniqueidentifier, MCProjGID uniqueidentifier, MCDescr nvarchar(255), Primary Key (MCProjGID, MCGID));
Create Table alcPMMeasurements (MSRMNTGID uniqueidentifier, MSRMNTProjGID uniqueidentifier, MSRMNTDRNGGID uniqueidentifier, MSRMNTMCGID uniqueidentifier,
	MSRMNTOwnerGID uniqueidentifier, MSRMNTDescr nvarchar(500), MSRMNTComments ntext, MSRMNTUnit nvarchar(10), MSRMNTType int, MSRMNTColor int,
	MSRMNTValue float, MSRMNTCount float, MSRMNTLength float, MSRMNTArea float, MSRMNTVolume float, Primary Key (MSRMNTProjGID, MSRMNTGID));
Create Table alcPMWP (WPGID uniqueidentifier, WPProjGID uniqueidentifier, WPCode nvarchar(50), WPDescr nvarchar(500), WPUnit nvarchar(10), WPPrice float, Primary Key (WPProjGID, WPGID));
Create Table alcPMMeasurementWPs (ProjGID uniqueidentifier, MSRMNTGID uniqueidentifier, WPGID uniqueidentifier, Func nvarchar(255), Value float, Primary Key (ProjGID, MSRMNTGID, WPGID));"; } }

		// Exon's plain schema.
		public virtual bool InitializeProjectsDatabase(Datastore dstr)
		{
			if (dstr.TableExists("alcDBStatus")) return true;
			dstr.ExecMultipleScripts(DBScript);
			DBCreated(dstr);
			return true;
		}
		protected void DBCreated(Datastore dstr)
		{
			dstr.ExecScript("Insert Into alcDBStatus (DBVersion) Values ('" + DBVersions.Last() + "')");
		}
		protected virtual void SetDBUpdateInfo() { }
		protected virtual void CheckDB() { DBUpdate(); }
		// Runs the update method of each version after the recorded one; true when it ran any.
		protected bool DBUpdate()
		{
			string version = Datastore.CreateAndLoadDatatable("temp", "Select DBVersion From alcDBStatus").Rows[0][0].ToString();
			int first = Array.IndexOf(DBVersions, version) + 1;
			for (int i = first; i < DBVersions.Length; i++)
			{
				exnDBUpdateMethods[i]?.Invoke();
				Datastore.ExecScript("Update alcDBStatus Set DBVersion = '" + DBVersions[i] + "'");
			}
			return first < DBVersions.Length;
		}
		// Exon's own upgrade steps: nothing to change in the stand-in's schema.
		protected void exnDBVer1_007To1_008() { }
		protected void exnDBVer1_009To1_010() { }
		protected void exnDBVer1_011To1_012() { }
		protected void exnDBVer1_012To1_013() { }
		protected void exnDBVer1_013To1_014() { }
		protected void exnDBVer1_014To1_015() { }

		protected void AddFirstFolder(object txn)
		{
			Datastore.ExecScript(string.Format("Insert Into alcPMFolders (FolderGID, FolderProjGID, FolderDescr) Values ('{0}', '{1}', N'Drawings')", Guid.NewGuid(), ProjGID), null, null, txn);
		}
		public virtual bool SetupNewProject(Guid projGID, string fname, string code, string title, object txn) { return false; }
		public virtual Guid InitProject(Guid operationId, Guid projGID) { return projGID; }
		public virtual void UpdateWPsTable(Guid operationId) { }
		public virtual DataTable LoadWBS(Guid operationId, object prms, object txn = null) { return null; }
		public virtual void SaveWBS(Guid operationId, DataTable dt, object prms, object txn) { }
		public virtual DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null) { return null; }
		public virtual void AfterMeasurementSave(IProjectDomain projectDomain, IMeasurement msrmnt, object txn) { }
		public virtual void AdjustTablesForExport(Services svDestination) { }
		public virtual bool ImportProject(Guid operationId, string projectCode, string fileName) { return false; }
		public virtual bool ExportProject(Guid operationId, Guid projGID, string fileName) { return false; }
		public virtual void HandlePrepareTable(Guid operationId, DataTable dt, object prms, object extraPrms, object txn, ref bool stored) { }
		protected virtual void RowUpdatingMeasurementWPs(RowUpdatingEventArgs e, object txn) { }

		// prms: the measurement's GID
		public virtual DataTable LoadMeasurementWPs(Guid operationId, object prms, object txn = null)
		{
			return Datastore.CreateAndLoadDatatable(DataItem.MG_GetMsrmntWPs.ToString(),
				string.Format("Select * From alcPMMeasurementWPs Where (ProjGID = '{0}') and (MSRMNTGID = '{1}')", ProjGID, prms), txn);
		}
		public virtual void SaveMeasurementWPs(Guid operationId, DataTable dt, object prms, object txn) { StoreMeasurementWPs(dt, txn); }
		public virtual void SaveMeasurementInstancesWPs(Guid operationId, DataTable dt, object prms, object txn) { StoreMeasurementWPs(dt, txn); }
		private void StoreMeasurementWPs(DataTable dt, object txn)
		{
			var commands = Datastore.GetCommands(dt, "alcPMMeasurementWPs", "ProjGID,MSRMNTGID,WPGID", "");
			commands.RowUpdating += (s, e) => RowUpdatingMeasurementWPs(e, txn);
			Datastore.UpdateDB(dt, "alcPMMeasurementWPs", commands, txn);
		}
		// The sheet, its measurements and their WP rows.
		public virtual void DeleteSheet(Guid operationId, Guid sheetGID, object prms, object txn)
		{
			string msrmnts = string.Format("From alcPMMeasurements Where (MSRMNTDRNGGID = '{0}') and (MSRMNTProjGID = '{1}')", sheetGID, ProjGID);
			Datastore.ExecMultipleScripts(string.Format("Delete From alcPMMeasurementWPs Where (ProjGID = '{0}') and MSRMNTGID in (Select MSRMNTGID {1}); Delete {1}; " +
				"Delete From alcPMDrawings Where (DRNGGID = '{2}') and (DRNGProjGID = '{0}')", ProjGID, msrmnts, sheetGID), txn);
		}

		// Every project table of the project; the WP table through LoadWBS. Null when there is no such project.
		public DataSet LoadProjectTables(Guid operationId, Guid projGID, Guid folderGID, string reason)
		{
			SetProjGID(projGID);
			var ds = new DataSet();
			foreach (var t in ProjectsService.DBProjectInfo.DBTables)
			{
				DataTable dt = t.TblName == "alcPMWP" ? LoadWBS(operationId, reason)
					: Datastore.CreateAndLoadDatatable(t.TblName, string.Format("Select * From {0} Where {1} = '{2}'", t.TblName, t.ProjIdField, ProjGID));
				dt.TableName = t.TblName;
				ds.Tables.Add(dt);
			}
			return ds.Tables["alcPMProjects"].Rows.Count == 0 ? null : ds;
		}
		// In one transaction: each table through HandlePrepareTable, then the WP table through SaveWBS, the others through UpdateDB.
		public void SaveProjectTables(Guid operationId, DataSet ds, string reason, object extraPrms)
		{
			object txn = Datastore.StartTransaction();
			try
			{
				foreach (var t in ProjectsService.DBProjectInfo.DBTables)
				{
					DataTable dt = ds.Tables[t.TblName];
					bool stored = false;
					HandlePrepareTable(operationId, dt, reason, extraPrms, txn, ref stored);
					if (stored) continue;
					if (t.TblName == "alcPMWP") SaveWBS(operationId, dt, reason, txn);
					else Datastore.UpdateDB(dt, t.TblName, Datastore.GetCommands(dt, t.TblName, t.ProjIdField, ""), txn);
				}
				Datastore.CommitTransaction(txn);
			}
			catch
			{
				Datastore.RollbackTransaction(txn);
				throw;
			}
		}
		public void AlterProjGID(DataTable dt, string field, Guid projGID, bool setAdded)
		{
			foreach (DataRow dr in dt.Rows)
			{
				dr[field] = projGID;
				if (!setAdded) continue;
				dr.AcceptChanges();
				dr.SetAdded();
			}
		}
		// Gives the copy in sourceDs a code that no project uses yet.
		public virtual string AdjustProjCode(Guid operationId, DataSet sourceDs)
		{
			DataRow dr = sourceDs.Tables["alcPMProjects"].Rows[0];
			string code = dr["ProjCode"].ToString(), newCode = code;
			for (int i = 1; Datastore.CreateAndLoadDatatable("temp", string.Format("Select ProjGID From alcPMProjects Where ProjCode = '{0}'", newCode.Replace("'", "''"))).Rows.Count > 0; i++)
				newCode = code + "_" + i;
			dr["ProjCode"] = newCode;
			return newCode;
		}
	}

	public class exnServerApplicationManagementHostServices : Service
	{
		public exnServerApplicationManagementHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }
		protected virtual string UsersDataStoreName { get { return "exnUsers"; } }
		public virtual void Initialize() { }
		protected void PrepareDB()
		{
			if (!Datastore.TableExists("alcUsers")) Datastore.ExecScript("Create Table alcUsers (UserGID uniqueidentifier Primary Key, UserCode nvarchar(50))");
		}
		// Logs in the user with that code, adding it on first use.
		protected void AutoUserLogIn(string code)
		{
			code = code.Replace("'", "''");
			DataTable dt = Datastore.CreateAndLoadDatatable("temp", string.Format("Select UserGID From alcUsers Where UserCode = N'{0}'", code));
			string userGID = dt.Rows.Count > 0 ? dt.Rows[0]["UserGID"].ToString() : Guid.NewGuid().ToString();
			if (dt.Rows.Count == 0) Datastore.ExecScript(string.Format("Insert Into alcUsers (UserGID, UserCode) Values ('{0}', N'{1}')", userGID, code));
			ilLIB.AppFlags.UserGID = userGID;
		}
	}

	public class exnServerLibHostServices : Service
	{
		public exnServerLibHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }
		protected virtual string LibraryDBName { get { return "exnLibrary"; } }
		public override Datastore Datastore
		{
			get { return m_Datastore ?? (m_Datastore = Datastores.CreateDatastore(ilLIB.WriteToken("Initial catalog", ConStr, LibraryDBName, ";"), ConnectionType.AdoNet)); }
		}
	}
}
