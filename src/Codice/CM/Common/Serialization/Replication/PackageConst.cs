/*
 * Version marker that BasePackageReader requires as a package's first string.
 */
namespace Codice.CM.Common.Serialization.Replication
{
    public class PackageConst
    {
        public static string PLASTIC_PACKAGE_VERSION = "PLASTICSCM-5.4.8-package";
    }
}
