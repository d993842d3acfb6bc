// Stand-in for the SimpleFileBrowser plug-in: the load and save dialogs wait, as coroutines, until the user answers
// with the typed `pick path...` action (or `pick` alone to cancel; see Player.Actions.cs); the file helpers are thin
// System.IO wrappers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SimpleFileBrowser
{
    public struct FileSystemEntry
    {
        public readonly string Path;
        public readonly string Name;
        /// <summary>With the dot; empty when there is none (and for folders).</summary>
        public readonly string Extension;
        public readonly bool IsDirectory;

        public FileSystemEntry(string path, bool isDirectory)
        {
            Path = path;
            Name = System.IO.Path.GetFileName(path);
            Extension = isDirectory ? "" : System.IO.Path.GetExtension(path);
            IsDirectory = isDirectory;
        }
    }

    public static class FileBrowser
    {
        public enum PickMode { Files = 0, Folders = 1, FilesAndFolders = 2 }

        public class Filter
        {
            internal readonly string name;
            internal readonly string[] extensions;

            public Filter(string name, params string[] extensions)
            {
                this.name = name;
                this.extensions = extensions;
            }
        }

        internal class Dialog
        {
            public bool save, multi;
            public PickMode mode;
            public string title;
            public bool answered;
        }

        static Filter[] s_Filters = new Filter[0];
        internal static Dialog s_Open;

        public static bool Success { get; private set; }
        public static string[] Result { get; private set; }

        /// <summary>
        /// showAllFilesFilter is ignored; SimpleFileBrowser adds an "All Files" entry to the filter
        /// list when it is true.
        /// </summary>
        public static void SetFilters(bool showAllFilesFilter, params Filter[] filters) { s_Filters = filters; }
        /// <summary>
        /// Empty here, while SimpleFileBrowser selects the filter for this extension when the
        /// dialog opens.
        /// </summary>
        public static void SetDefaultFilter(string defaultFilter) { }

        /// <summary>
        /// initialPath, initialFilename and loadButtonText are ignored. In SimpleFileBrowser they
        /// give the folder the dialog opens in, the file name filled in and the label of its
        /// confirm button.
        /// </summary>
        public static IEnumerator WaitForLoadDialog(PickMode pickMode, bool allowMultiSelection, string initialPath, string initialFilename, string title, string loadButtonText)
        {
            return Wait(false, pickMode, allowMultiSelection, title);
        }

        /// <summary>
        /// Likewise initialPath, initialFilename and saveButtonText have no effect here.
        /// </summary>
        public static IEnumerator WaitForSaveDialog(PickMode pickMode, bool allowMultiSelection, string initialPath, string initialFilename, string title, string saveButtonText)
        {
            return Wait(true, pickMode, allowMultiSelection, title);
        }

        static IEnumerator Wait(bool save, PickMode mode, bool multi, string title)
        {
            Dialog d = new Dialog { save = save, mode = mode, multi = multi, title = title };
            s_Open = d;
            List<string> exts = new List<string>();
            foreach (Filter f in s_Filters) exts.AddRange(f.extensions);
            Console.WriteLine("[file dialog] " + title + " (" + (save ? "save" : "load") + ", " + mode + (multi ? ", several" : "") +
                (exts.Count > 0 ? ", " + string.Join(" ", exts) : "") + "): pick path... or pick to cancel");
            while (!d.answered) yield return null;
        }

        /// <summary>The user's answer to the open dialog: the paths picked, or none to cancel. Returns an error or null.</summary>
        internal static string Answer(string[] paths)
        {
            Dialog d = s_Open;
            if (d == null) return "no file dialog is open";
            for (int i = 0; i < paths.Length; i++)
            {
                paths[i] = System.IO.Path.GetFullPath(paths[i]);
                if (d.save) continue;
                bool file = File.Exists(paths[i]), dir = Directory.Exists(paths[i]);
                if (!file && !dir) return "no such file or folder: " + paths[i];
                if (d.mode == PickMode.Files && !file) return "not a file: " + paths[i];
                if (d.mode == PickMode.Folders && !dir) return "not a folder: " + paths[i];
            }
            if (paths.Length > 1 && !d.multi) return "this dialog takes one path";
            s_Open = null;
            Success = paths.Length > 0;
            Result = Success ? paths : null;
            d.answered = true;
            return null;
        }
    }

    public static class FileBrowserHelpers
    {
        public static bool FileExists(string path) { return File.Exists(path); }
        public static bool DirectoryExists(string path) { return Directory.Exists(path); }
        public static long GetFilesize(string path) { return new FileInfo(path).Length; }
        public static string GetFilename(string path) { return Path.GetFileName(path); }
        public static byte[] ReadBytesFromFile(string path) { return File.ReadAllBytes(path); }

        /// <summary>Creates the file, or empties it if it is there, and returns its path.</summary>
        public static string CreateFileInDirectory(string directoryPath, string filename)
        {
            string path = Path.Combine(directoryPath, filename);
            File.Create(path).Dispose();
            return path;
        }

        public static void AppendBytesToFile(string path, byte[] bytes, int length)
        {
            using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write))
                fs.Write(bytes, 0, length);
        }

        /// <summary>The folder's entries, folders first, each by name; null when it cannot be read. The flag is not used.</summary>
        public static FileSystemEntry[] GetEntriesInDirectory(string path, bool flag)
        {
            try
            {
                string[] dirs = Directory.GetDirectories(path), files = Directory.GetFiles(path);
                Array.Sort(dirs, StringComparer.Ordinal);
                Array.Sort(files, StringComparer.Ordinal);
                List<FileSystemEntry> list = new List<FileSystemEntry>();
                foreach (string d in dirs) list.Add(new FileSystemEntry(d, true));
                foreach (string f in files) list.Add(new FileSystemEntry(f, false));
                return list.ToArray();
            }
            catch (Exception) { return null; }
        }
    }
}
