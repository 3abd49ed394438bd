/*
 * Reads and writes string values in named sections under a fixed key below
 * HKEY_LOCAL_MACHINE\SOFTWARE, fills in missing values from the loaded INI configuration, and
 * renames a section by copying it recursively and then deleting the old one. GetValue, SetValue
 * and CreateRegistryEntries each open the product key themselves and do nothing when it is absent,
 * so calls share no state beyond ConfigurationINI.INIConfig. Most failures are caught and written
 * with Log.WriteLine instead of being thrown. CopyKey is the exception: its errors reach the
 * caller, and RenameSubKey catches them.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using IniParser.Model;
using PridaNor.ConfigFileManagement;

namespace PridaNor.Helpers
{
    public class RegistryUtils
    {
        /// <summary>
        /// Returns the value's ToString text, or "" when the product key, the section or the value
        /// name is missing. Logname picks the log file that both catch blocks write to, with level
        /// 5 for the inner one and 0 for the outer.
        /// </summary>
        public static string GetValue(string key, string item, string Logname = "PridaNor.log")

        {
            string sReturn = "";

            try

            {

                // The key is opened writable. If the open is refused, it throws, the outer catch
                // logs the error, and the empty result is returned.
                using (RegistryKey parentKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\GarleVan", true))

                {

                    if (parentKey != null)

                    {

                        using (RegistryKey subKey = parentKey.OpenSubKey(key, true))

                        {
                            if (subKey == null)
                            {

                                return "";
                            }

                            try

                            {

                                string[] x = subKey.GetValueNames();

                                // LINQ Contains compares names case-sensitively, so the item must
                                // match the stored name's case exactly.
                                if (x.Contains(item))

                                {

                                    sReturn = subKey.GetValue(item).ToString();

                                }

                            }

                            catch (Exception ex)

                            {
                                Log.WriteLine("Failed RegistryUtils GetValue : " + ex.Message, true, 5, Logname);

                            }

                        }


                    }

                }

            }

            catch (Exception ex)

            {
                Log.WriteLine("Error GetValue" + ex.Message, true, 0, Logname);


            }

            return sReturn;
        }

        /// <summary>
        /// Creates the section when it is absent and stores NewValue as a string value. Messages go
        /// to the default log file. With LogChange, each successful write is also logged.
        /// </summary>
        public static void SetValue(string Key, string item, string NewValue, bool LogChange = false)

        {

            try

            {

                using (RegistryKey parentKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\GarleVan", true))

                {

                    if (parentKey != null)

                    {

                        // The same case-sensitive check applies here. CreateSubKey on an existing
                        // section just opens it, so a case mismatch does not create a duplicate.
                        string[] x = parentKey.GetSubKeyNames();

                        if (!x.Contains(Key))
                        {
                            parentKey.CreateSubKey(Key)?.Close();

                        }

                        // CreateSubKey's returned handle is closed at once, so the section is
                        // opened again here with write access.
                        using (RegistryKey subKey = parentKey.OpenSubKey(Key, true))

                        {

                            // A null NewValue makes SetValue throw ArgumentNullException, which
                            // the catch below logs.
                            subKey.SetValue(item, NewValue);
                            if (LogChange)
                                Log.WriteLine("Registry changed: " + Key + "\\" + item + " = " + NewValue, false, 5);

                        }

                    }

                }

            }

            catch (Exception ex)

            {
                Log.WriteLine("Failed RegistryUtils SetValue : " + ex.Message, true, 5);

            }

        }
        /// <summary>
        /// Writes each key of each section of ConfigurationINI.INIConfig under the product key
        /// where the registry has no value of that name yet; values already there stay.
        /// </summary>
        public static void CreateRegistryEntries()
        {
            try
            {
                // Returns quietly when no configuration has been loaded yet.
                if (ConfigurationINI.INIConfig == null)
                    return;
                using (RegistryKey parentKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\GarleVan", true))
                {
                    if (parentKey == null)
                        return;
                    foreach (SectionData section in ConfigurationINI.INIConfig.Sections)
                    {
                        // CreateSubKey opens or creates the section, so every INI section exists
                        // afterwards, even one with no keys.
                        using (RegistryKey subKey = parentKey.CreateSubKey(section.SectionName))
                        {
                            foreach (KeyData keyData in section.Keys)
                            {
                                // For example, if the INI has Port=80 and the registry already
                                // holds Port=8080, 8080 stays. A missing Timeout is written with
                                // its INI value. A null INI value is stored as "".
                                if (subKey.GetValue(keyData.KeyName) == null)
                                    subKey.SetValue(keyData.KeyName, keyData.Value ?? "");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Failed RegistryUtils CreateRegistryEntries : " + ex.Message, true, 5);
            }
        }

        /// <summary>
        /// Copies the section to the new name, then deletes the old tree. The delete runs only
        /// after the copy finishes, so a failed copy leaves the source in place. Returns false
        /// when an exception was caught.
        /// </summary>
        public static bool RenameSubKey(RegistryKey parentKey,

        string subKeyName, string newSubKeyName)
        {
            try
            {
                CopyKey(parentKey, subKeyName, newSubKeyName);
                // If the source section does not exist, CopyKey still creates an empty
                // destination. DeleteSubKeyTree then throws, and false is returned while that new
                // key remains.
                parentKey.DeleteSubKeyTree(subKeyName);
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLine("Failed RegistryUtils RenameSubKey : " + ex.Message, true, 5);
                return false;
            }
        }

        //
        // Copy a registry key. The parentKey variable should be writeable.
        // 
        public static bool CopyKey(RegistryKey parentKey,
            string keyNameToCopy, string newKeyName)
        {
            //Create new key
            using (RegistryKey destinationKey = parentKey.CreateSubKey(newKeyName))

            //Open the sourceKey we are copying from
            using (RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy))
            {
                RecurseCopyKey(sourceKey, destinationKey);
            }
            // Returns true whenever no exception occurred. Exceptions from opening, creating or
            // copying are not caught here.
            return true;
        }

        private static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            // A null source means the key to copy could not be opened, so the destination is left
            // with nothing copied into it.
            if (sourceKey == null)
            {
                return;
            }
            //copy all the values
            foreach (string valueName in sourceKey.GetValueNames())
            {
                object objValue = sourceKey.GetValue(valueName);
                // Passing the stored kind keeps DWORD, binary and multi-string values in their
                // original type.
                RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, objValue, valKind);
            }

            //For Each subKey 
            //Create a new subKey on destinationKey 
            //Call myself 
            foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames())
            {
                // The walk is depth-first. Each child is opened read-only, created under the
                // destination, copied, and both handles are disposed before the next child.
                using (RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName))
                using (RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName))
                {
                    RecurseCopyKey(sourceSubKey, destSubKey);
                }
            }
        }

    }
}
