/*
 * Reuses the exnServer library host and changes only the library database, to the plug-in database
 * the application-management host also uses.
 */
using ILVSLib.Datastores;

namespace ralnedexPlgInHost
{
    public class ralnedexPluginLibHostServices : exnServerHost.exnServerLibHostServices
    {
        public ralnedexPluginLibHostServices(DatastoreSpec dsSpec) : base(dsSpec)
        {
        }
        protected override string LibraryDBName
        {
            get { return HostServices.CommonInfo.ralnedexPluginExnDB; }
        }
    }
}
