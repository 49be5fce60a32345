/*
 * Runs a console demo of the plugin host. Start binds the projects, application-management and
 * library host services to one datastore in a folder and registers them as the global application
 * object. Main then opens an operation over a three-item BOQ and prints the two WBS tables the
 * projects services return for it.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using HostServices;
using ILVSLib;
using ILVSLib.Datastores;
using ralnedexPluginDefinitions;
using ralnedexPlgInHost;

namespace evnoRia
{
    // Does Exon's and ralnedex's part: the host services, the user, one operation on a small BOQ.
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Set before Start, so the user code is already assigned when Start calls Initialize.
            ralnedexPluginApplicationManagementHostServices.UserCode = Environment.UserName;
            // The first argument names the data folder; with no argument the relative folder data
            // is used.
            var services = Start(args.Length > 0 ? args[0] : "data");
            Console.WriteLine("User {0}: {1}", Environment.UserName, ilLIB.AppFlags.UserGID);

            // Item 1 is a heading (type 0) with no unit or price; items 2 and 3 hang under it
            // through ParentId 1.
            var items = new[]
            {
                new BOQItem { Id = 1, ItemType = 0, Code = "A", Description = "Substructure" },
                new BOQItem { Id = 2, ParentId = 1, ItemType = 1, Code = "A.1", Description = "Excavation", Unit = "M3", Price = 12.5 },
                new BOQItem { Id = 3, ParentId = 1, ItemType = 1, Code = "A.2", Description = "Blinding", Unit = "M2", Price = 8 }
            };
            // The callback prints each measurement with the id, operation and quantity of every
            // linked BOQ item, then always returns true.
            var prms = new ralnedexPluginParams("DEMO", ralnedexOperationType.notViewMeasurements, items, md =>
            {
                Console.WriteLine("Measurement {0} {1}: {2}", md.Operation, md.Description, string.Join(", ", md.BOQItems.Select(b => b.Id + " " + b.Operation + " " + b.Quantity)));
                return true;
            }, null, null);
            Guid operationId = Operations.NewOperation(prms);
            // The cast holds because Start always stores a ralnedexPluginProjectsHostServices in
            // this property.
            var projects = (ralnedexPluginProjectsHostServices)services.ProjectsHostServices;
            Console.WriteLine("Project {0}: {1}", prms.ProjectCode, projects.InitProject(operationId, Guid.Empty));
            Print(projects.LoadWBS(operationId, null));
            Print(projects.LoadWBSMeasurementsTree(operationId, null));
        }

        // The host services on the databases in folder, the application object, the user logged in.
        public static Services Start(string folder)
        {
            // A relative folder is resolved against the current directory; CreateDirectory leaves
            // an existing folder as it is.
            folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(folder);
            var dsSpec = new DatastoreSpec("Data Source=" + folder + ";Initial catalog=ralnedexProjects");
            // All three services share the one datastore spec, so they work on the same catalog.
            var services = new Services
            {
                ProjectsHostServices = new ralnedexPluginProjectsHostServices(dsSpec),
                ApplicationManagementHostServices = new ralnedexPluginApplicationManagementHostServices(dsSpec),
                LibHostServices = new ralnedexPluginLibHostServices(dsSpec)
            };
            // The global object is assigned before Initialize runs, so it already holds these
            // services by then.
            ilLIB.ApplicationGlobalObject = new ApplicationGlobalObject(services);
            services.ApplicationManagementHostServices.Initialize();
            return services;
        }

        /// <summary>
        /// Prints the table name and its column names, then one indented line per row with values
        /// joined by " | ".
        /// </summary>
        private static void Print(DataTable dt)
        {
            Console.WriteLine("{0}: {1}", dt.TableName, string.Join(" | ", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRow dr in dt.Rows)
                Console.WriteLine("  " + string.Join(" | ", dr.ItemArray));
        }
    }
}
