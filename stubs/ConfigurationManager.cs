// Stand-in for the maker's Minotia.Configuration library, which no registry serves: it hands on
// to System.Configuration for the running program's own configuration file.
using System.Configuration;

namespace Minotia.Configuration
{
    /// <summary>
    /// The configuration of the service that is running.
    /// </summary>
    public static class ConfigurationManager
    {
        /// <summary>
        /// Opens the running program's own configuration file, beside its entry assembly.
        /// </summary>
        public static System.Configuration.Configuration GetCurrentServiceConfiguration()
        {
            return System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        }
    }
}
