using System;
using PridaNor.Helpers;

namespace PridaNor
{
    public static class BasicInfo
    {
        /// <summary>
        /// The install folder, by the same rule as ConfigurationINI.GetConfig, which sets it again.
        /// </summary>
        public static string RDPath = Environment.Is64BitOperatingSystem ? "C:\\Program Files (x86)\\GarleVan\\" : "C:\\Program Files\\GarleVan\\";

        public static string GetToken()
        {
            return RegistryUtils.GetValue("Clinic-1", "BearerToken");
        }

        public static string GetPMS()
        {
            return RegistryUtils.GetValue("Clinic-1", "SoftwareName");
        }
    }
}
