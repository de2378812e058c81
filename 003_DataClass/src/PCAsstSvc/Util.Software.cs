/*
 * Walks the native Uninstall key and its WOW6432Node counterpart under HKEY_LOCAL_MACHINE. Each
 * subkey with a non-empty DisplayName becomes one SWInfo, logged through EventHandler. A program
 * registered under both paths appears twice, once per path. Any exception drops the whole list and
 * returns null, with the message logged between Exception markers; the End marker is logged either
 * way.
 */
using System;
using System.Collections.Generic;
using DataClass;

namespace PCAsstSvc
{
    /// <summary>
    /// Lists the installed programs from the Uninstall keys of HKEY_LOCAL_MACHINE.
    /// </summary>
    class Software
    {
        private static readonly string[] uninstall_paths =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        public event EventHandler<EventInfo> EventHandler;

        protected virtual void OnEvent(string Message)
        {
            EventHandler?.Invoke(this, new EventInfo(Message));
        }

        /// <summary>
        /// One SWInfo per Uninstall subkey that has a DisplayName.
        /// </summary>
        internal List<SWInfo> GetSoftware()
        {
            OnEvent("==================== Software Start ====================");
            try
            {
                List<SWInfo> list = new List<SWInfo>();
                foreach (string path in uninstall_paths)
                {
                    using (var uninstall = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path))
                    {
                        // A path that does not exist on this machine is skipped, not treated as an
                        // error.
                        if (uninstall == null) continue;
                        foreach (string name in uninstall.GetSubKeyNames())
                        {
                            using (var key = uninstall.OpenSubKey(name))
                            {
                                // key is null if the subkey cannot be opened. A null key or a
                                // blank name skips the entry, so key is never null below.
                                string display_name = key?.GetValue("DisplayName") as string;
                                if (string.IsNullOrEmpty(display_name)) continue;

                                // soft_id is the subkey name. The other values go through
                                // ToString, so a DWORD such as SystemComponent arrives as text
                                // like "1", and a missing value stays null.
                                list.Add(new SWInfo
                                {
                                    soft_id = name,
                                    display_name = display_name,
                                    publisher = key.GetValue("Publisher")?.ToString(),
                                    install_date = key.GetValue("InstallDate")?.ToString(),
                                    display_version = key.GetValue("DisplayVersion")?.ToString(),
                                    system_component = key.GetValue("SystemComponent")?.ToString()
                                });
                                OnEvent("==> " + name + ": " + display_name);
                            }
                        }
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + ex.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                OnEvent("==================== Software End ====================");
            }
            // This line is reached only when the try threw, since success returns the list inside
            // it.
            return null;
        }
    }
}
