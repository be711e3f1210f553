using System.Collections.Generic;

namespace evritra.mivenor.service.common.utilities
{
    /// <summary>
    /// These are static, so every component in the process shares the same values.
    /// </summary>
    public static class Configurations
    {
        // FileType to local folder, filled by the caller
        public static Dictionary<string, string> FileSaveLocalPath { get; private set; } = new Dictionary<string, string>();

        // address of the resource service, set by the caller
        public static string ResourceServiceUrl { get; set; }
    }
}
