/*
 * Finds which processes hold a file open by asking the Windows Restart Manager, and ends such a
 * process on request unless it is this program or has one of a fixed list of system process names.
 * WhoLocks opens a session, registers the single path, queries the list twice (once for the size,
 * once for the data) and ends the session in a finally block; any failure yields an empty list.
 * KillProcess logs its decision and reports success only when the process has exited within five
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace OnlineScanner.Core
{
    // Wykrywanie i zamykanie procesów, które blokują pliki.
    public static class FileLock
    {
        private const int CCH_RM_MAX_APP_NAME = 255;
        private const int CCH_RM_MAX_SVC_NAME = 63;
        private const int RmRebootReasonNone = 0;

        /// <summary>
        /// Layout must match the native record: the names are fixed inline buffers of the maximum
        /// length plus one for the terminating null, so 256 and 64 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
            public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles,
            string[] rgsFilenames, uint nApplications,
            IntPtr rgApplications, uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded,
            ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[] rgAffectedApps, out uint lpdwRebootReasons);

        // Procesy trzymające dany plik otwarty, ustalone przez Restart Manager.
        // Pusta lista, gdy nie udało się ich ustalić.
        public static List<Process> WhoLocks(string path)
        {
            var result = new List<Process>();
            uint session;
            // A fresh GUID gives every call its own session key, so concurrent lookups do not
            // share a session.
            int rc = RmStartSession(out session, 0, Guid.NewGuid().ToString());
            if (rc != 0) return result;

            try
            {
                var files = new[] { path };
                rc = RmRegisterResources(session, (uint)files.Length, files, 0, IntPtr.Zero, 0, null);
                if (rc != 0) return result;

                uint needed = 0, count = 0;
                uint reasons;
                // The first query passes no buffer and a count of zero only to learn how many
                // entries exist; only ERROR_MORE_DATA with a nonzero need leads to reading them,
                // so a file nobody holds falls through to the empty list.
                rc = RmGetList(session, out needed, ref count, null, out reasons);
                const int ERROR_MORE_DATA = 234;
                if (rc == ERROR_MORE_DATA && needed > 0)
                {
                    var infos = new RM_PROCESS_INFO[needed];
                    count = needed;
                    if (RmGetList(session, out needed, ref count, infos, out reasons) == 0)
                    {
                        // count now holds the number of entries the second query actually filled,
                        // which may be below the size allocated.
                        for (int i = 0; i < count; i++)
                        {
                            try
                            {
                                // Process IDs are turned back into Process objects; one that has
                                // already exited throws and is skipped.
                                result.Add(Process.GetProcessById(infos[i].Process.dwProcessId));
                            }
                            catch { /* proces zdążył zniknąć */ }
                        }
                    }
                }
            }
            catch (Exception e) { Logger.Error("Restart Manager", e); }
            finally { RmEndSession(session); }
            return result;
        }

        // Procesy, których zamknięcie mogłoby położyć system — nigdy ich nie tykamy.
        private static readonly string[] Critical =
        { "system", "idle", "smss", "csrss", "wininit", "winlogon",
          "services", "lsass", "lsm", "svchost", "explorer", "dwm", "fontdrvhost",
          "memory compression" };

        public static bool KillProcess(Process p)
        {
            try
            {
                // This program never ends itself.
                if (p.Id == Process.GetCurrentProcess().Id) return false;
                if (IsCritical(p)) { Logger.Warn("Pomijam proces systemowy: " + SafeName(p)); return false; }

                Logger.Info("Zamykam proces trzymajacy plik: " + SafeName(p) + " (pid " + p.Id + ")");
                p.Kill();
                // Kill only requests termination; the result is true only if the process is gone
                // within 5000 ms.
                return p.WaitForExit(5000);
            }
            catch (Exception e)
            {
                Logger.Error("Nie udalo sie zamknac procesu " + SafeName(p), e);
                return false;
            }
        }

        private static bool IsCritical(Process p)
        {
            // The match is exact on the lowercase name without extension, so "SvcHost" is
            // protected but "svchost2" is not.
            string n = SafeName(p).ToLowerInvariant();
            foreach (var c in Critical) if (n == c) return true;
            return false;
        }

        private static string SafeName(Process p)
        {
            // Reading the name of an exited or inaccessible process throws, so logs and the
            // critical check see "?" instead.
            try { return p.ProcessName; }
            catch { return "?"; }
        }
    }
}
