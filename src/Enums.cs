/*
 * Nests a RegistryEntry enumeration naming install, log and reports directory entries.
 */
namespace Torritix.Services.PHome.Common
{
    public class Enums
    {
        public enum RegistryEntry { OMEInstallDirectory, InstallDirectory, LogDirectory, ReportsDirectory };
    }
}
