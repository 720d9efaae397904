/*
 * Carries out the chosen action for each selected scan finding, deleting the file or moving it
 * into the quarantine folder. Each file goes through a ladder: a plain attempt, then ending the
 * processes that lock it and retrying, then one more attempt, and finally registering deletion at
 * the next boot. Outcome counts immediate successes, reboot-scheduled files and failures, and
 * keeps the failed findings. When AppConfig.MockRemediate is set, no file is touched and every
 * acted-on finding counts as a success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace OnlineScanner.Core
{
    // Usuwanie i kwarantanna wykrytych plików.
    public static class Remediator
    {
        private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004;
        private const int MOVEFILE_REPLACE_EXISTING = 0x00000001;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string existing, string newName, int flags);

        /// <summary>
        /// Scheduled files count in neither Succeeded nor Failed; one or more of them sets
        /// RestartRequired.
        /// </summary>
        public sealed class Outcome
        {
            public int Succeeded;
            public int Failed;
            public int ScheduledReboot;
            public readonly List<ScanFinding> FailedFindings = new List<ScanFinding>();
            public bool RestartRequired { get { return ScheduledReboot > 0; } }
        }

        public static Outcome Apply(IEnumerable<ScanFinding> findings, CancellationToken ct)
        {
            var outcome = new Outcome();
            foreach (var f in findings)
            {
                ct.ThrowIfCancellationRequested();
                // Unselected findings and those marked None or Ignore are left out of every
                // counter.
                if (!f.Selected || f.Action == ThreatAction.None || f.Action == ThreatAction.Ignore) continue;

                // Tryb symulacji: ścieżki nie istnieją, więc dalsze działania są
                // bezprzedmiotowe. Udajemy powodzenie, żeby raport był kompletny.
                if (AppConfig.MockRemediate)
                {
                    Thread.Sleep(90);
                    outcome.Succeeded++;
                    continue;
                }

                // Any other action that passes the filter above means deletion.
                bool quarantine = f.Action == ThreatAction.Quarantine;
                switch (RemoveOne(f.Path, quarantine, ct))
                {
                    case Result.Done: outcome.Succeeded++; break;
                    case Result.Scheduled: outcome.ScheduledReboot++; break;
                    default: outcome.Failed++; outcome.FailedFindings.Add(f); break;
                }
            }
            return outcome;
        }

        private enum Result { Done, Scheduled, Failed }

        private static Result RemoveOne(string path, bool quarantine, CancellationToken ct)
        {
            // 1. Próba zwyczajna.
            if (TryRemove(path, quarantine)) return Result.Done;

            // 2. Ktoś trzyma plik — zamykamy tych, którzy trzymają, i próbujemy
            //    ponownie.
            try
            {
                var lockers = FileLock.WhoLocks(path);
                bool killedAny = false;
                foreach (var p in lockers)
                {
                    ct.ThrowIfCancellationRequested();
                    if (FileLock.KillProcess(p)) killedAny = true;
                }
                // Up to 10 retries 200 ms apart, about two seconds, since a process just ended may
                // release the file with a delay.
                if (killedAny)
                {
                    for (int i = 0; i < 10; i++)
                    {
                        if (TryRemove(path, quarantine)) return Result.Done;
                        Thread.Sleep(200);
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { Logger.Error("Analiza blokad pliku " + path, e); }

            // Jeszcze jedna próba przed odłożeniem usunięcia.
            if (TryRemove(path, quarantine)) return Result.Done;

            // 3. Ostatnia deska ratunku: usunięcie przy najbliższym rozruchu.
            try
            {
                // A null destination with the delay flag asks Windows to delete the file at the
                // next boot, so a quarantine request ends as plain deletion here.
                if (MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT))
                {
                    Logger.Warn("Plik zostanie usuniety po restarcie: " + path);
                    return Result.Scheduled;
                }
                // SetLastError on the import makes GetLastWin32Error report this call's error
                // code.
                Logger.Error("MoveFileEx nie powiodlo sie dla " + path + " (blad " + Marshal.GetLastWin32Error() + ")", null);
            }
            catch (Exception e) { Logger.Error("Planowanie usuniecia po restarcie " + path, e); }

            return Result.Failed;
        }

        private static bool TryRemove(string path, bool quarantine)
        {
            try
            {
                // A file already gone counts as removed, for instance when the locking process
                // deleted it before exiting.
                if (!File.Exists(path)) return true;
                ClearReadOnly(path);
                if (quarantine) MoveToQuarantine(path);
                else File.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                Logger.Warn("Usuniecie " + path + " nie powiodlo sie teraz: " + e.Message);
                return false;
            }
        }

        private static void ClearReadOnly(string path)
        {
            try
            {
                FileAttributes a = File.GetAttributes(path);
                // Attributes are reset to Normal only when read-only, hidden or system is set,
                // since a read-only file cannot be deleted.
                if ((a & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                    File.SetAttributes(path, FileAttributes.Normal);
            }
            catch { /* usunięcie może się mimo to udać */ }
        }

        private static void MoveToQuarantine(string path)
        {
            AppPaths.EnsureDirs();
            // The name is local time to the millisecond, an underscore, the original file name and
            // ".qtn", so same-named files from different folders rarely collide.
            string dest = Path.Combine(AppPaths.QuarantineDir,
                DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Path.GetFileName(path) + ".qtn");
            // A clash with an existing quarantine file is settled by deleting the older copy
            // before the move.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(path, dest);
        }
    }
}
