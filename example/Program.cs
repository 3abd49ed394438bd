using System;
using PridaNor.ConfigFileManagement;

namespace PridaNor.Example
{
    /// <summary>
    /// Validates the settings file of the install folder, then lists the enabled offices.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            ConfigurationINI.ValidateConfig();
            foreach (var office in ConfigurationINI.GetOffices())
            {
                Console.WriteLine("Office " + office.id + ": ReferenceId " + office.ReferenceId + ", BearerToken " + (string.IsNullOrEmpty(office.BearerToken) ? "none" : "set"));
            }
        }
    }
}
