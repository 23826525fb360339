using System;
using System.Collections.Generic;
using System.IO;

namespace CyleTix.Legacy {
    /// <summary>Lazy recursive enumeration. A huge folder can otherwise exhaust memory before the first file is inspected.</summary>
    internal static class LegacyFiles {
        public static IEnumerable<string> Enumerate(IEnumerable<string> roots, Action unreadable) {
            foreach (string root in roots) {
                // A root that is a file is scanned as itself, not walked as a directory.
                if (File.Exists(root)) { yield return root; continue; }
                // An explicit stack instead of recursion, so deep trees cannot overflow the call
                // stack.
                var pending = new Stack<string>(); pending.Push(root);
                while (pending.Count > 0) {
                    string directory = pending.Pop();
                    string[] files;
                    string[] folders;
                    // Both listings are read before anything is yielded, so one failure skips the
                    // whole folder and counts it once.
                    try { files = Directory.GetFiles(directory); folders = Directory.GetDirectories(directory); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { unreadable(); continue; }
                    foreach (var file in files) yield return file;
                    foreach (var folder in folders) {
                        try {
                            // Never cross a directory junction or mount point: it can move the scan outside the chosen location or form a loop.
                            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) == 0) pending.Push(folder);
                        } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { unreadable(); }
                    }
                }
            }
        }
    }
}
