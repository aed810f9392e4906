using System;
using Microsoft.Win32;

namespace Melvevio.IIS7ConifgUitlRegistry
{
    /// <summary>
    /// Registry helpers for HKEY_LOCAL_MACHINE that report failures to the event log and return
    /// false instead of throwing.
    /// </summary>
    public class RegistryUtil
    {
        public System.Diagnostics.EventLog eLog;
        public string m_sErrorStr;
        public RegistryUtil()
        {
            String source = "P80InstallUtil";
            eLog = new System.Diagnostics.EventLog();
            // The source is set whether or not it exists yet, so WriteEntry in the catch blocks
            // always has one.
            eLog.Source = source;

        }

        /// <summary>
        /// RemoveRegKey - Deletes a registry subkey, recursively if requested.
        /// </summary>
        /// <param name="sRootValue">is the folder we specifying</param>
        /// <param name="sDelSubkey">is the subkey to delete</param>
        /// <param name="sDelSub">True to recursively delete subkey, otherwise the subkey is deleted only when it has no subkeys.</param>
        /// <returns></returns>
        public bool RemoveRegKey(String sRootValue, String sDelSubkey, String sDelSub)
        {
            Microsoft.Win32.RegistryKey rootKey = null;

            try
            {
                if ((rootKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sRootValue, true)) == null)
                {
                    return false;
                }
                // sDelSub is a string flag compared case-insensitively with "true"; any other
                // value means delete only when the key has no subkeys.
                if (string.Compare(sDelSub, "true",StringComparison.OrdinalIgnoreCase) == 0)
                {
                    Microsoft.Win32.RegistryKey tmpKey;
                    // A missing subkey returns false here instead of letting DeleteSubKeyTree
                    // throw.
                    if ((tmpKey = rootKey.OpenSubKey(sDelSubkey)) == null)
                    {
                        return false;
                    }
                    tmpKey.Close();

                    rootKey.DeleteSubKeyTree(sDelSubkey);
                }
                else
                {
                    Microsoft.Win32.RegistryKey key1 = rootKey.OpenSubKey(sDelSubkey);
                    // Throws when the subkey is missing; the catch logs it and returns false.
                    string[] subkeynames = key1.GetSubKeyNames();
                    key1.Close();
                    if (subkeynames.Length == 0)
                    {
                        rootKey.DeleteSubKey(sDelSubkey);
                    }
                }
            }
            catch (Exception es)
            {
                eLog.WriteEntry(es.Message, System.Diagnostics.EventLogEntryType.Warning);
                return false;
            }
            finally
            {
                if (rootKey != null)
                    rootKey.Close();
            }
            return true;
        }

        /// <summary>
        /// CpyRegfolderFrmTo - Recursively copy registry values
        /// </summary>
        /// <param name="sFromValue">is the folder which we are copying from</param>
        /// <param name="sToValue">is the folder which we are copying to</param>
        /// <returns></returns>
        public bool CpyRegfolderFrmTo(String sFromValue, String sToValue)
        {
            RegistryKey registrykeyfrom = null;
            RegistryKey registrykeyto = null;
            try
            {
                // The source is opened writable even though it is only read; a missing source
                // gives null, and RecurseCreate then logs the error and the copy returns false.
                registrykeyfrom = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sFromValue, true);
                // CreateSubKey opens the target if it exists. Copied values overwrite others, and
                // extra target values or keys are kept.
                registrykeyto = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(sToValue);
                if (!this.RecurseCreate(registrykeyfrom, registrykeyto))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                eLog.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Warning);
                return false;
            }
            finally
            {
                if (registrykeyfrom != null)
                    registrykeyfrom.Close();
                if (registrykeyto != null)
                    registrykeyto.Close();
            }
            return true;
        }

        /// <summary>
        /// RecurseCreate - Recursively look into different folders and drill down to the folder to copy the reg values
        /// </summary>
        /// <param name="Frmkey">folder to copy from</param>
        /// <param name="Tokey">folder to copy to</param>
        /// <returns></returns>
        public bool RecurseCreate(RegistryKey Frmkey, RegistryKey Tokey)
        {
            bool bcopied = true;
            try
            {
                string[] valuenames = Frmkey.GetValueNames();
                foreach (string valuename in valuenames)
                {
                    // Values are copied by name with their data unexpanded and their own type.
                    Tokey.SetValue(valuename, Frmkey.GetValue(valuename, null, RegistryValueOptions.DoNotExpandEnvironmentNames), Frmkey.GetValueKind(valuename));
                }

                string[] subkeynames = Frmkey.GetSubKeyNames();
                foreach (string subkey in subkeynames)
                {
                    RegistryKey registrykeyfrom, registrykeyto;
                    // Subkeys are created at the target before descending, so the tree shape is
                    // kept at any depth.
                    registrykeyto = Tokey.CreateSubKey(subkey);
                    registrykeyfrom = Frmkey.OpenSubKey(subkey);
                    // A failure in a subtree does not stop its siblings from being copied, but the
                    // copy then returns false.
                    bcopied = this.RecurseCreate(registrykeyfrom, registrykeyto) && bcopied;
                    registrykeyto.Close();
                    if (registrykeyfrom != null)
                        registrykeyfrom.Close();
                }
            }
            catch (Exception ex)
            {
                eLog.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Warning);
                return false;
            }          
            return bcopied;
        }
    }
}
