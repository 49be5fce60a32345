// Stand-in for the Exon host framework: HostServices, the base of the host services and the objects they pass.
using System;
using System.Collections.Generic;
using System.Data;
using ILVSLib;
using ILVSLib.Datastores;
using exnServerHost;

namespace HostServices
{
	public class Service
	{
		public delegate void exnDBUpdate();
		protected Datastore m_Datastore;

		public Service(DatastoreSpec dsSpec) { ConStr = dsSpec.ConnectionString; }
		public string ConStr { get; }
		public virtual Datastore Datastore
		{
			get { return m_Datastore ?? (m_Datastore = Datastores.CreateDatastore(ConStr, ConnectionType.AdoNet)); }
		}
	}

	public class Services
	{
		public exnServerProjectsHostServices ProjectsHostServices { get; set; }
		public exnServerApplicationManagementHostServices ApplicationManagementHostServices { get; set; }
		public exnServerLibHostServices LibHostServices { get; set; }
	}

	public static class CommonInfo
	{
		public const string ralnedexPluginExnDB = "ralnedexPluginExn";
	}

	public enum DataItem { temp, q_alcPMMeasurementCategsMCDescr, WPLoadTree, WPLoadMsrmntTree, MG_GetMsrmntWPs, MG_GetMsrmntData }
	public enum ApplicationMode { Measurements }

	public class OperationSpec
	{
		public object Data { get; set; }
	}

	public static class Operations
	{
		private static readonly Dictionary<Guid, OperationSpec> m_Operations = new Dictionary<Guid, OperationSpec>();
		public static Guid NewOperation(object data)
		{
			var id = Guid.NewGuid();
			m_Operations[id] = new OperationSpec { Data = data };
			return id;
		}
		public static OperationSpec GetOperationData(Guid id)
		{
			OperationSpec op;
			return m_Operations.TryGetValue(id, out op) ? op : null;
		}
	}

	public interface IProjectDomain
	{
		Guid OperationId { get; }
	}

	public class ProjectDomain : IProjectDomain
	{
		public ProjectDomain(Guid operationId) { OperationId = operationId; }
		public Guid OperationId { get; }
	}

	public interface IMeasurement
	{
		DataSet MsrmntDataset { get; }
		DataRowState RootMsrmntRowState { get; }
		Guid MsrmntIdOriginal { get; }
		Guid MSRMNTGID { get; }
		string MSRMNTDescr { get; }
		string MSRMNTUnit { get; }
		int MSRMNTType { get; }
		double MSRMNTValue { get; }
		double MSRMNTCount { get; }
		double MSRMNTLength { get; }
		double MSRMNTArea { get; }
		string MeasurementCategDescr { get; }
	}

	// The host's measurement object: its row as table MG_GetMsrmntData, and the state the host gives its root row.
	public class Measurement : IMeasurement
	{
		public Measurement(exnServerProjectsHostServices ps, Guid msrmntGID, DataRowState rootState)
		{
			MsrmntIdOriginal = msrmntGID;
			RootMsrmntRowState = rootState;
			MsrmntDataset.Tables.Add(ps.Datastore.CreateAndLoadDatatable(DataItem.MG_GetMsrmntData.ToString(), string.Format(
				"Select alcPMMeasurements.*, MCDescr From alcPMMeasurements Left Join alcPMMeasurementCategs On (MCGID = MSRMNTMCGID) and (MCProjGID = MSRMNTProjGID) " +
				"Where (MSRMNTGID = '{0}') and (MSRMNTProjGID = '{1}')", msrmntGID, ps.ProjGID)));
		}
		private DataRow Row { get { return MsrmntDataset.Tables[0].Rows[0]; } }
		public DataSet MsrmntDataset { get; } = new DataSet();
		public DataRowState RootMsrmntRowState { get; }
		public Guid MsrmntIdOriginal { get; }
		public Guid MSRMNTGID { get { return (Guid)Row["MSRMNTGID"]; } }
		public string MSRMNTDescr { get { return Row["MSRMNTDescr"].ToString(); } }
		public string MSRMNTUnit { get { return Row["MSRMNTUnit"].ToString(); } }
		public int MSRMNTType { get { return ilLIB.ToInt(Row["MSRMNTType"], 0); } }
		public double MSRMNTValue { get { return ilLIB.s2d(Row["MSRMNTValue"].ToString()); } }
		public double MSRMNTCount { get { return ilLIB.s2d(Row["MSRMNTCount"].ToString()); } }
		public double MSRMNTLength { get { return ilLIB.s2d(Row["MSRMNTLength"].ToString()); } }
		public double MSRMNTArea { get { return ilLIB.s2d(Row["MSRMNTArea"].ToString()); } }
		public string MeasurementCategDescr { get { return Row["MCDescr"].ToString(); } }
	}

	public class DBProjectTable
	{
		public DBProjectTable(string tblName, string projIdField) { TblName = tblName; ProjIdField = projIdField; }
		public string TblName { get; }
		public string ProjIdField { get; }
	}

	public static class ProjectsService
	{
		public static bool CheckingDB { get; set; }
		public static class DBProjectInfo
		{
			public static readonly DBProjectTable[] DBTables = {
				new DBProjectTable("alcPMProjects", "ProjGID"), new DBProjectTable("alcPMFolders", "FolderProjGID"), new DBProjectTable("alcPMDrawings", "DRNGProjGID"),
				new DBProjectTable("alcPMMeasurementCategs", "MCProjGID"), new DBProjectTable("alcPMMeasurements", "MSRMNTProjGID"),
				new DBProjectTable("alcPMWP", "WPProjGID"), new DBProjectTable("alcPMMeasurementWPs", "ProjGID") };
		}
	}
}
