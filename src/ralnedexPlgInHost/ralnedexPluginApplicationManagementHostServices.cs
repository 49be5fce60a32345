/*
 * Sets up an application-management host for the plug-in. It points the datastore at the plug-in
 * database, fixes the application flags and logs in automatically as the static UserCode. The
 * datastore is created the first time it is read, and PrepareDB runs only on that creation.
 * UserCode must be set before Initialize runs.
 */
using System;

using ILVSLib.Datastores;
using ILVSLib;
using HostServices;

namespace evnoRia
{
    public class ralnedexPluginApplicationManagementHostServices : exnServerHost.exnServerApplicationManagementHostServices
    {
        /// <summary>
        /// This is static, so every instance shares it. Initialize passes it to AutoUserLogIn.
        /// </summary>
        public static string UserCode { get; set; }
        public ralnedexPluginApplicationManagementHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }

        public override ILVSLib.Datastores.Datastore Datastore
        {
            get
            {
                if (m_Datastore == null)
                {
                    // The catalog in ConStr is replaced with UsersDataStoreName, so the database
                    // comes from the override below.
                    m_Datastore = Datastores.CreateDatastore(ilLIB.WriteToken("Initial catalog", ConStr, UsersDataStoreName, ";"), ConnectionType.AdoNet);
                    PrepareDB();
                }
                return m_Datastore;
            }
        }

        protected override string UsersDataStoreName => CommonInfo.ralnedexPluginExnDB;

        public override void Initialize()
        {
            base.Initialize();
            ilLIB.AppFlags.FilterWPNodes = true;
            ilLIB.AppFlags.UserGID = Guid.Empty.ToString();
            ilLIB.AppFlags.IsStandAlone = false;
            ilLIB.AppFlags.DisableDeleteProject = true;
            ilLIB.AppFlags.DisableUserLogin = true;
            ilLIB.AppFlags.DisableUserIsAlive = false;
            ilLIB.AppFlags.ShowWPCode = true;
            ilLIB.AppFlags.ShowWPId = false;
            ilLIB.AppFlags.DisableUsersEdit = true;
            ilLIB.AppFlags.DisableExportProject = true;
            ilLIB.AppFlags.DisableImportProject = true;
            ilLIB.AppFlags.ShowAboutForm = false;
            ilLIB.AppFlags.EnableExit = false;
            ilLIB.AppFlags.ShowAutoHideButton = false;
            ilLIB.AppFlags.ShowServerName = false;        
            // This runs last, after base.Initialize and all flag settings, so the login sees the
            // final configuration.
            AutoUserLogIn(UserCode);

        }
    }
}
