/*
 * Typed, read-only access to the program's settings, grouped in nested classes by section. Each
 * property passes a section name, a key and a default to Lib.GetString, GetInteger or GetFloat.
 * Every access calls Lib again, so nothing is held in these classes, and a changed setting is seen
 * on the next read. Svc.Install alone can also be written, through Lib.SetString. Several sections
 * repeat the same key names, such as Time, UsageRate and Temperature, so the section argument is
 * what separates them.
 */
using System;
using System.Text;

namespace Lib
{
    class Setup
    {

        /// <summary>
        /// Network ports, database connection parts, polling values, alarm thresholds, version and
        /// download locations.
        /// </summary>
        public class General
        {
            public static string IP
            {
                get => Lib.GetString("General", "IP", "127.0.0.1");
            }

            public static int Port1
            {
                get => Lib.GetInteger("General", "Port1", 11250);
            }

            public static int Port2
            {
                get => Lib.GetInteger("General", "Port2", 11251);
            }

            public static int Port3
            {
                get => Lib.GetInteger("General", "Port3", 11252);
            }

            public static string SQLServerIP
            {
                // The C# escape makes the default a single backslash, separating a host from an
                // instance name.
                get => Lib.GetString("General", "SQLServerIP", "127.0.0.1\\SQLEXPRESS");
            }

            public static string SQLDBName
            {
                get => Lib.GetString("General", "SQLDBName", "GALRONO");
            }

            public static string SQLServerAccount
            {
                get => Lib.GetString("General", "SQLServerAccount", "sa");
            }

            public static string SQLServerPassword
            {
                get => Lib.GetString("General", "SQLServerPassword", "");
            }

            public static int Interval
            {
                get => Lib.GetInteger("General", "Interval", 10);
            }

            /// <summary>
            /// Interval and Timer read separate keys with the same default of 10, so changing one
            /// leaves the other at its own value.
            /// </summary>
            public static int Timer
            {
                get => Lib.GetInteger("General", "Timer", 10);
            }

            public static int MB_Temperature
            {
                get => Lib.GetInteger("General", "MB_Temperature", 60);
            }

            public static int CPU_Temperature
            {
                get => Lib.GetInteger("General", "CPU_Temperature", 80);
            }

            public static int RAM_Utility
            {
                get => Lib.GetInteger("General", "RAM_Utility", 90);
            }

            public static int VGA_Temperature
            {
                get => Lib.GetInteger("General", "VGA_Temperature", 100);
            }

            public static int HDD_Utility
            {
                get => Lib.GetInteger("General", "HDD_Utility", 90);
            }

            public static int HDD_Temperature
            {
                get => Lib.GetInteger("General", "HDD_Temperature", 60);
            }

            public static string Version
            {
                get => Lib.GetString("General", "Version", "v1.0.1");
            }

            /// <summary>
            /// Passes null as the fallback, unlike most keys here, so callers must handle null
            /// rather than an empty string.
            /// </summary>
            public static string RemotePath
            {
                get => Lib.GetString("General", "RemotePath", null);
            }

            public static string FilePath
            {
                get => Lib.GetString("General", "FilePath", "http://files.example/File/HSClient.exe");
            }
        }

        /// <summary>
        /// MB, CPU, RAM, HDD and VGA share one layout, with Time as an integer and UsageRate and
        /// Temperature as floats; each reads its own section, so equal defaults do not tie them
        /// together.
        /// </summary>
        public class MB
        {
            public static int Time
            {
                get => Lib.GetInteger("MB", "Time", 60);
            }

            public static float UsageRate
            {
                get => Lib.GetFloat("MB", "UsageRate", 90);
            }

            public static float Temperature
            {
                get => Lib.GetFloat("MB", "Temperature", 90);
            }
        }

        public class CPU
        {
            public static int Time
            {
                get => Lib.GetInteger("CPU", "Time", 60);
            }

            public static float UsageRate
            {
                get => Lib.GetFloat("CPU", "UsageRate", 90);
            }

            public static float Temperature
            {
                get => Lib.GetFloat("CPU", "Temperature", 90);
            }
        }

        public class RAM
        {
            public static int Time
            {
                get => Lib.GetInteger("RAM", "Time", 60);
            }

            public static float UsageRate
            {
                get => Lib.GetFloat("RAM", "UsageRate", 90);
            }

            public static float Temperature
            {
                get => Lib.GetFloat("RAM", "Temperature", 90);
            }
        }

        public class HDD
        {
            public static int Time
            {
                get => Lib.GetInteger("HDD", "Time", 60);
            }

            public static float UsageRate
            {
                get => Lib.GetFloat("HDD", "UsageRate", 90);
            }

            public static float Temperature
            {
                get => Lib.GetFloat("HDD", "Temperature", 90);
            }

            /// <summary>
            /// Health is an integer and is read only from the HDD section; none of the other device
            /// sections has this key.
            /// </summary>
            public static int Health
            {
                get => Lib.GetInteger("HDD", "Health", 60);
            }

            public static int HealthTime
            {
                // The default is computed as 6 * 3600 = 21600 and is used only when the setting is
                // absent.
                get => Lib.GetInteger("HDD", "HealthTime", 6 * 3600);
            }
        }

        public class VGA
        {
            public static int Time
            {
                get => Lib.GetInteger("VGA", "Time", 60);
            }

            public static float UsageRate
            {
                get => Lib.GetFloat("VGA", "UsageRate", 90);
            }

            public static float Temperature
            {
                get => Lib.GetFloat("VGA", "Temperature", 90);
            }
        }

        /// <summary>
        /// Repeats the General thresholds under shorter keys and with the same defaults. For
        /// example, General.CPU_Temperature and Parameter.CPU_T both default to 80 but read
        /// different keys, so editing one in the settings does not change the other.
        /// </summary>
        public class Parameter
        {
            public static int Time
            {
                get => Lib.GetInteger("Parameter", "Time", 60);
            }

            public static int Times
            {
                get => Lib.GetInteger("Parameter", "Times", 10);
            }

            public static int MB_T
            {
                get => Lib.GetInteger("Parameter", "MB_T", 60);
            }

            public static int CPU_U
            {
                get => Lib.GetInteger("Parameter", "CPU_U", 90);
            }

            public static int CPU_T
            {
                get => Lib.GetInteger("Parameter", "CPU_T", 80);
            }

            public static int RAM_U
            {
                get => Lib.GetInteger("Parameter", "RAM_U", 90);
            }

            public static int HDD_U
            {
                get => Lib.GetInteger("Parameter", "HDD_U", 90);
            }

            public static int HDD_T
            {
                get => Lib.GetInteger("Parameter", "HDD_T", 60);
            }

            public static int VGA_U
            {
                get => Lib.GetInteger("Parameter", "VGA_U", 90);
            }

            public static int VGA_T
            {
                get => Lib.GetInteger("Parameter", "VGA_T", 100);
            }
        }

        /// <summary>
        /// Install names the service that ManagerSvc is updating, and is empty otherwise.
        /// </summary>
        public class Svc
        {
            /// <summary>
            /// The only setting with a setter; it writes through Lib.SetString to the same section
            /// and key the getter reads.
            /// </summary>
            public static string Install
            {
                get => Lib.GetString("Svc", "Install", "");
                set => Lib.SetString("Svc", "Install", value);
            }
        }

        /// <summary>
        /// Mail settings. Address and Bcc fall back to null, while Account, User and DisplayName
        /// have string defaults.
        /// </summary>
        public class Email
        {
            public static int Hour
            {
                // Defaults to 12 when the Email section has no Hour key.
                get => Lib.GetInteger("Email", "Hour", 12);
            }

            public static string Address
            {
                get => Lib.GetString("Email", "Address", null);
            }

            public static string Account
            {
                get => Lib.GetString("Email", "Account", "alarm@mail.example");
            }

            public static string Password
            {
                get => Lib.GetString("Email", "Password", "<EMAIL_PASSWORD>");
            }

            public static string User
            {
                get => Lib.GetString("Email", "User", "alarm@mail.example");
            }

            public static string DisplayName
            {
                get => Lib.GetString("Email", "DisplayName", "Monitor Service");
            }

            public static string Bcc
            {
                get => Lib.GetString("Email", "Bcc", null);
            }
        }
    }
}
