/*
 * Persists a recovery.pending marker for the local profile once a Vault reports that it loaded the
 * backup, and clears it after the recovered state is saved back as current.
 */
using System.IO;

namespace ClosingLantern {
    internal static class WorkspaceRecovery {
        static string Flag(string root) { return Path.Combine(root, "local", "recovery.pending"); }
        internal static bool Pending(string root, string profile, Vault opened) {
            if (profile != "local") return false;
            string flag = Flag(root);
            // Recovered reflects the vault's last read, so Pending must follow Load.
            if (opened.Recovered && !File.Exists(flag))
                using (FileStream created = new FileStream(flag, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    created.Flush(true);
            return File.Exists(flag);
        }
        internal static void Finish(string root, Vault vault) {
            string flag = Flag(root);
            if (!File.Exists(flag)) return;
            string state = vault.Load();
            if (state == null) throw new InvalidDataException("The recovered workspace is unavailable.");
            if (vault.Recovered) vault.Save(state);
            File.Delete(flag);
        }
    }
}
