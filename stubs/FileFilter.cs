// Stand-in for AutoMate's utility library (AutoMate.Utilities.v10): the filtered listing of local files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace AutoMate.Utilities.v10.Filter
{
    /// <summary>
    ///     What to list: Source is "folder/mask" or "folder/mask|mask2"; the attribute states are
    ///     0 (any), 1 (set) or 2 (not set).
    /// </summary>
    public class FilterConstruct
    {
        public string Source { get; set; }
        public bool MatchCase { get; set; }
        public string ExcludeMask { get; set; }
        public bool RegularExpression { get; set; }
        public bool IsOlder { get; set; }
        public DateTime OlderDateTime { get; set; }
        public bool IsNewer { get; set; }
        public DateTime NewerDateTime { get; set; }
        public bool SubFolder { get; set; }
        public bool OnlyFolders { get; set; }
        public bool BothFileandFolder { get; set; }
        public int Readonly { get; set; }
        public int Archive { get; set; }
        public int System { get; set; }
        public int Hidden { get; set; }
        public int Compressed { get; set; }
        public int Encrypted { get; set; }
    }

    public class FileFilter
    {
        /// <summary>When true, the listing stops at the first error; otherwise unreadable folders are passed over.</summary>
        public bool StopExecution { get; set; }

        /// <summary>
        ///     The full paths of the local files (or folders, when asked) that the filter selects.
        /// </summary>
        public List<string> GetFileList(FilterConstruct filter)
        {
            var parts = filter.Source.Split('|');
            var folder = Path.GetDirectoryName(parts[0]);
            var masks = new List<string> { Path.GetFileName(parts[0]) };
            masks.AddRange(parts.Skip(1));
            if (string.IsNullOrEmpty(folder)) folder = Environment.CurrentDirectory;
            var result = new List<string>();
            if (Directory.Exists(folder)) List(folder, masks, filter, result);
            return result;
        }

        /// <summary>Lists a folder; the paths start with the folder as the source names it.</summary>
        private void List(string folder, List<string> masks, FilterConstruct filter, List<string> result)
        {
            FileSystemInfo[] entries;
            try
            {
                entries = new DirectoryInfo(folder).GetFileSystemInfos().OrderBy(e => e.Name, StringComparer.Ordinal).ToArray();
            }
            catch (Exception) when (!StopExecution)
            {
                return;
            }

            foreach (var entry in entries)
            {
                var isFolder = entry is DirectoryInfo;
                var wanted = filter.OnlyFolders ? isFolder : filter.BothFileandFolder || !isFolder;
                if (IsExcluded(entry.Name, filter)) continue;
                if (wanted && masks.Any(m => !CheckExcludeMask(entry.Name, m, filter.MatchCase)) && Passes(entry, filter))
                    result.Add(Path.Combine(folder, entry.Name));
                if (isFolder && filter.SubFolder) List(Path.Combine(folder, entry.Name), masks, filter, result);
            }
        }

        private static bool IsExcluded(string name, FilterConstruct filter)
        {
            if (string.IsNullOrEmpty(filter.ExcludeMask)) return false;
            if (filter.RegularExpression)
                return Regex.IsMatch(name, filter.ExcludeMask, filter.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            return filter.ExcludeMask.Split('|', ';').Any(m => !CheckExcludeMask(name, m.Trim(), filter.MatchCase));
        }

        private static bool Passes(FileSystemInfo entry, FilterConstruct filter)
        {
            if (filter.IsOlder && entry.LastWriteTime >= filter.OlderDateTime) return false;
            if (filter.IsNewer && entry.LastWriteTime <= filter.NewerDateTime) return false;
            return HasState(entry, FileAttributes.ReadOnly, filter.Readonly)
                   && HasState(entry, FileAttributes.Archive, filter.Archive)
                   && HasState(entry, FileAttributes.System, filter.System)
                   && HasState(entry, FileAttributes.Hidden, filter.Hidden)
                   && HasState(entry, FileAttributes.Compressed, filter.Compressed)
                   && HasState(entry, FileAttributes.Encrypted, filter.Encrypted);
        }

        private static bool HasState(FileSystemInfo entry, FileAttributes attribute, int state)
        {
            var set = (entry.Attributes & attribute) == attribute;
            return state == 0 || (state == 1) == set;
        }

        /// <summary>
        ///     True when the name passes the mask, that is, does not match it. Wildcards: * and ?; "*.*" matches every name.
        /// </summary>
        public static bool CheckExcludeMask(string name, string mask, bool matchCase)
        {
            if (string.IsNullOrEmpty(mask)) return true;
            if (mask == "*.*" || mask == "*") return false;
            var pattern = "^" + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return !Regex.IsMatch(name, pattern, matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
        }
    }
}
