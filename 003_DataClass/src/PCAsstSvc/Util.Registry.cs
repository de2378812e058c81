using System;
using DataClass;

namespace PCAsstSvc
{
    /// <summary>
    /// Keeps the PC's GUID, its registration and the last event-log date under one key of
    /// HKEY_LOCAL_MACHINE\SOFTWARE.
    /// </summary>
    class Registry
    {
        private const string key_path = @"SOFTWARE\PCAsst";
        private static readonly string[] reg_names = { "DealerName", "DealerServiceTel", "CompanyNumber", "PCNumber", "UserName", "InstallerName" };

        public event EventHandler<EventInfo> EventHandler;

        protected virtual void OnEvent(string Message)
        {
            EventHandler?.Invoke(this, new EventInfo(Message));
        }

        private object Get(string name)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key_path))
                    return key?.GetValue(name);
            }
            catch (Exception ex)
            {
                OnEvent("==> " + name + ": " + ex.Message);
            }
            return null;
        }

        private void Set(string name, object value, Microsoft.Win32.RegistryValueKind kind = Microsoft.Win32.RegistryValueKind.String)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(key_path))
                    key.SetValue(name, value ?? "", kind);
                OnEvent("==> " + name + ": " + value);
            }
            catch (Exception ex)
            {
                OnEvent("==> " + name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// The stored GUID; the first call makes one and stores it.
        /// </summary>
        internal string GetGUID()
        {
            string guid = Get("GUID") as string;
            if (string.IsNullOrEmpty(guid))
            {
                guid = Guid.NewGuid().ToString();
                Set("GUID", guid);
            }
            return guid;
        }

        internal void RegData(string guid, string dealer_name, string dealer_service_tel, string company_number, string pc_number, string user_name, string installer_name)
        {
            OnEvent("==================== RegData(" + guid + ") ====================");
            string[] values = { dealer_name, dealer_service_tel, company_number, pc_number, user_name, installer_name };
            for (int i = 0; i < reg_names.Length; i++) Set(reg_names[i], values[i]);
        }

        /// <summary>
        /// The stored installer name.
        /// </summary>
        internal string GetUserName() => Get("InstallerName") as string;

        /// <summary>
        /// The stored user name.
        /// </summary>
        internal string GetEndUser() => Get("UserName") as string;

        /// <summary>
        /// Removes what RegData stored; the GUID and the last date stay.
        /// </summary>
        internal void Clear()
        {
            OnEvent("==================== Clear ====================");
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key_path, true))
                    foreach (string name in reg_names) key?.DeleteValue(name, false);
            }
            catch (Exception ex)
            {
                OnEvent("==> " + ex.Message);
            }
        }

        /// <summary>
        /// The stored last date as local DateTime ticks, 0 when none.
        /// </summary>
        internal long GetLastDate()
        {
            object value = Get("LastDate");
            return value == null ? 0 : Convert.ToInt64(value);
        }

        /// <summary>
        /// Stores date, or the current time when it is null.
        /// </summary>
        internal void SetLastDate(DateTime? date) => Set("LastDate", (date ?? DateTime.Now).Ticks, Microsoft.Win32.RegistryValueKind.QWord);
    }
}
