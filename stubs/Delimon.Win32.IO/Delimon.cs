// Stand-in for Delimon.Win32.IO (a third-party long-path Win32 file library; not served by any
// registry). Only the members the product calls, over System.IO. Path splits on '\' as well as
// '/', as the Win32 library does (Mono's System.IO.Path splits on '/' only); the Delete methods
// return the Win32 result (false when nothing was removed) instead of throwing for that.
using System;
using SysIO = System.IO;

namespace Delimon.Win32.IO
{
    [Flags]
    public enum FileAttributes
    {
        ReadOnly = 0x1, Hidden = 0x2, System = 0x4, Directory = 0x10, Archive = 0x20, Normal = 0x80,
        Temporary = 0x100, Compressed = 0x800, Offline = 0x1000, NotContentIndexed = 0x2000, Encrypted = 0x4000
    }

    public static class File
    {
        public static bool Exists(string path) => SysIO.File.Exists(path);
        public static void Copy(string source, string dest, bool overwrite) => SysIO.File.Copy(source, dest, overwrite);
        public static void Move(string source, string dest) => SysIO.File.Move(source, dest);
        public static SysIO.FileStream Create(string path) => SysIO.File.Create(path);
        public static FileAttributes GetAttributes(string path) => (FileAttributes)SysIO.File.GetAttributes(path);
        public static void SetAttributes(string path, FileAttributes attributes) => SysIO.File.SetAttributes(path, (SysIO.FileAttributes)attributes);

        public static bool Delete(string path)
        {
            if (!SysIO.File.Exists(path)) return false;
            try { SysIO.File.Delete(path); }
            catch (SysIO.IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            return true;
        }
    }

    public static class Directory
    {
        public static bool Exists(string path) => SysIO.Directory.Exists(path);
        public static void CreateDirectory(string path) => SysIO.Directory.CreateDirectory(path);
        public static string[] GetFiles(string path) => SysIO.Directory.GetFiles(path);
        public static string[] GetDirectories(string path) => SysIO.Directory.GetDirectories(path);
        public static bool Delete(string path) => Delete(path, false);

        /// <summary>Without recursive, a folder that still holds anything is kept and false comes back.</summary>
        public static bool Delete(string path, bool recursive)
        {
            if (!SysIO.Directory.Exists(path)) return false;
            try { SysIO.Directory.Delete(path, recursive); }
            catch (SysIO.IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            return true;
        }
    }

    public static class Path
    {
        static bool IsSep(char c) => c == '\\' || c == '/';

        // "C:\" or "C:" or a leading separator.
        static int RootLength(string p) =>
            p.Length >= 2 && p[1] == ':' ? (p.Length > 2 && IsSep(p[2]) ? 3 : 2) : (p.Length > 0 && IsSep(p[0]) ? 1 : 0);

        static int LastSep(string p) => p.LastIndexOfAny(new[] { '\\', '/' });

        public static string GetFileName(string path) => path?.Substring(LastSep(path) + 1);

        public static string GetDirectoryName(string path)
        {
            if (path == null) return null;
            int root = RootLength(path), i = LastSep(path);
            if (i < root) return path.Length > root ? path.Substring(0, root) : null;
            while (i > root && IsSep(path[i - 1])) i--;
            return path.Substring(0, i);
        }

        public static string GetExtension(string path)
        {
            string name = GetFileName(path);
            if (name == null) return null;
            int dot = name.LastIndexOf('.');
            return dot < 0 || dot == name.Length - 1 ? "" : name.Substring(dot);
        }

        public static bool HasExtension(string path) => !string.IsNullOrEmpty(GetExtension(path));

        public static string GetFileNameWithoutExtension(string path)
        {
            string name = GetFileName(path);
            int dot = name == null ? -1 : name.LastIndexOf('.');
            return dot < 0 ? name : name.Substring(0, dot);
        }

        public static string Combine(string path1, string path2)
        {
            if (path1 == null || path2 == null) throw new ArgumentNullException(path1 == null ? "path1" : "path2");
            if (path1.Length == 0 || RootLength(path2) > 0) return path2;
            return IsSep(path1[path1.Length - 1]) ? path1 + path2 : path1 + SysIO.Path.DirectorySeparatorChar + path2;
        }
    }

    public class FileInfo
    {
        readonly SysIO.FileInfo info;
        public FileInfo(string fileName) { info = new SysIO.FileInfo(fileName); }
        public bool Exists => info.Exists;
        public long Length => info.Length;
        public DateTime LastWriteTimeUtc => info.LastWriteTimeUtc;
    }
}
