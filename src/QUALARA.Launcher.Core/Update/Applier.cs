using System.Text.Json;
using QUALARA.Launcher.Core.IO;
using QUALARA.Launcher.Core.Protocol;

namespace QUALARA.Launcher.Core.Update;

/// <summary>
/// Turns a verified staging folder into the game folder. This <b>is the</b> irreversible step, which
/// is why it's journaled to disk first: a crash halfway through leaves the journal behind, and it can
/// be replayed to the end with <see cref="Replay" />.
/// </summary>
public static class Applier
{
    /// <summary>
    /// Writes <paramref name="journal" /> atomically to the install's journal file, then carries it
    /// out, reporting (done, total) to <paramref name="progress" /> after every item.
    /// </summary>
    public static void Apply(InstallLayout layout, ApplyJournal journal,
        Func<string, string> stagedPath, Action<int, int>? progress = null)
    {
        // The journal is on disk before any file is touched, so a crash at any later point leaves
        // a record that Replay can finish.
        SafeFs.WriteJsonAtomic(layout.Journal, journal, ProtocolJson.Default.ApplyJournal);
        Replay(layout, journal, stagedPath, progress);
    }

    /// <summary>
    /// Carries out <paramref name="journal" />: move every staged file onto its destinations, delete
    /// what's been obsoleted. Idempotent when a file's already where it belongs, which is what makes
    /// replaying an interrupted journal sound.
    ///
    /// One staged file can have to reach several paths; the journal carries all of them under one
    /// SHA. It is copied onto every destination but the last and moved onto the last, so the staged
    /// source only disappears once every copy is in place.
    /// </summary>
    public static void Replay(InstallLayout layout, ApplyJournal journal,
        Func<string, string> stagedPath, Action<int, int>? progress = null)
    {
        int done = 0;
        int total = journal.Moves.Count + journal.Deletes.Count;

        void OnDone()
        {
            if (progress != null) progress(++done, total);
        }

        // Moves sharing a SHA share one staged file, so they are handled together.
        foreach (var group in journal.Moves.GroupBy(m => m.Sha256, StringComparer.Ordinal))
        {
            var destinations = group.Select(m => SafeFs.ResolveUnder(layout.Game, m.Path)).ToList();
            var source = stagedPath(group.Key);

            for (int i = 0; i < destinations.Count; i++)
            {
                var destination = destinations[i];
                bool last = i == destinations.Count - 1;

                // The source still exists until the final move, so after a crash the earlier
                // copies simply repeat and overwrite.
                if (File.Exists(source))
                {
                    if (last) SafeFs.MoveReplace(source, destination);
                    else SafeFs.CopyReplace(source, destination);
                }
                else if (!HasHash(destination, group.Key))
                {
                    // A move that completed before the crash, still named here because the journal is
                    // only cleared at the very end. Every destination holds the same bytes, so any
                    // of them will do.
                    var sibling = destinations.FirstOrDefault(t => t != destination && HasHash(t, group.Key));
                    // When no destination holds the hash, the item is still counted as done and
                    // left for the full check.
                    if (sibling != null)
                        SafeFs.CopyReplace(sibling, destination);
                    else
                        Log.Warn($"replay: staged {group.Key.Substring(0, 12)} for {group.First().Path} is gone; the full check will fetch it again");
                }
                // Progress counts every destination, whether or not anything moved, so done ends
                // at total. For example, 3 moves under one SHA plus 2 deletes give 5 reports.
                OnDone();
            }
        }

        foreach (var path in journal.Deletes)
        {
            // A failed delete is logged and skipped, so one locked file doesn't stop the rest of
            // the journal.
            try
            {
                SafeFs.DeleteIfExists(SafeFs.ResolveUnder(layout.Game, path));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log.Warn("could not delete obsolete " + path + ": " + e.Message);
            }
            OnDone();
        }

        PruneEmptyDirs(layout.Game, journal.Deletes);
    }

    private static bool HasHash(string path, string sha)
    {
        if (!File.Exists(path))
            return false;
        // This is an ordinal string comparison, so the hash text here and in the journal must use
        // the same form, including letter case.
        return FileHash.Sha256Async(path).GetAwaiter().GetResult() == sha;
    }

    /// <summary>
    /// Removes folders a deletion left empty, deepest first. Only ever the ancestors of our own
    /// obsolete paths below <paramref name="root" />, never the whole tree, and never a folder that
    /// still holds anything.
    /// </summary>
    private static void PruneEmptyDirs(string root, IEnumerable<string> deleted)
    {
        // Trimming the separator keeps the length check exact. "C:\game\" becomes "C:\game", so
        // only longer paths below it qualify.
        var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in deleted)
        {
            try
            {
                // Walk the ancestors by string, stopping at the root.
                var dir = Path.GetDirectoryName(SafeFs.ResolveUnder(root, path));
                // The length check stops before the root itself, so the game folder is never
                // pruned.
                while (dir != null && dir.Length > rootFull.Length
                       && dir.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                {
                    candidates.Add(dir);
                    dir = Path.GetDirectoryName(dir);
                }
            }
            catch
            {
                // A path that can't be resolved under the root: nothing to prune for it.
            }
        }

        // Longest paths go first, so "game\a\b" is removed before "game\a" is checked.
        foreach (var dir in candidates.OrderByDescending(d => d.Length))
        {
            try
            {
                // Directory.Delete (not recursive) fails on non-empty folders, which is the point.
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                    Directory.Delete(dir);
            }
            catch
            {
                // Something landed in it between the check and the delete; that's fine.
            }
        }
    }

    /// <summary>
    /// Last step of an apply: writes the install state atomically, then removes the journal, so
    /// later launches see a complete install and nothing left to replay.
    /// </summary>
    public static void Finish(InstallLayout layout, InstallState state)
    {
        // State goes first. A crash before the journal is deleted just replays again, which is
        // idempotent.
        SafeFs.WriteJsonAtomic(layout.State, state, ProtocolJson.Default.InstallState);
        SafeFs.DeleteIfExists(layout.Journal);
    }
}
