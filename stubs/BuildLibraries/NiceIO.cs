// Stand-in for NiceIO, the editor's path library: a path value with the members that the build program calls.
namespace NiceIO
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public enum SlashMode
    {
        Native
    }

    public class NPath
    {
        readonly string m_Path;

        public NPath(string path)
        {
            m_Path = path.Replace('\\', '/');
            if (m_Path.Length > 1)
                m_Path = m_Path.TrimEnd('/');
        }

        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);

        public override string ToString() => m_Path;

        public string FileName => Path.GetFileName(m_Path);
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(m_Path);
        public string Extension => Path.GetExtension(m_Path).TrimStart('.');
        public NPath Parent => Path.GetDirectoryName(m_Path);
        public bool IsRelative => !Path.IsPathRooted(m_Path);

        public bool FileExists() => File.Exists(m_Path);
        public bool Exists() => FileExists() || Directory.Exists(m_Path);
        public bool IsChildOf(NPath parent) => m_Path.StartsWith(parent.m_Path + "/");
        public NPath MakeAbsolute() => Path.GetFullPath(m_Path);
        public NPath RelativeTo(NPath basePath) => Path.GetRelativePath(basePath.m_Path, m_Path);
        /// <summary>
        /// This stub ignores slashMode, so the quoted path always uses forward slashes. NiceIO
        /// instead writes the path with the separator that the mode asks for, which for Native is
        /// the platform's own.
        /// </summary>
        public string InQuotes(SlashMode slashMode = SlashMode.Native) => m_Path.InQuotes();

        public IEnumerable<NPath> Files(bool recurse = false) =>
            Directory.GetFiles(m_Path, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToNPaths();

        public IEnumerable<NPath> FilesIfExists(string filter) =>
            Directory.Exists(m_Path) ? Directory.GetFiles(m_Path, filter).OrderBy(f => f).ToNPaths() : new NPath[0];

        public byte[] ReadAllBytes() => File.ReadAllBytes(m_Path);
        public string ReadAllText() => File.ReadAllText(m_Path);
        public string[] ReadAllLines() => File.ReadAllLines(m_Path);
        public void WriteAllText(string text) => File.WriteAllText(m_Path, text);
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => path;
        public static IEnumerable<NPath> ToNPaths(this IEnumerable<string> paths) => paths.Select(p => new NPath(p)).ToList();
        public static string InQuotes(this string s) => $"\"{s}\"";

        // Lets collection initializers take a whole sequence, as in `Inputs = { paths }`.
        public static void Add<T>(this List<T> list, IEnumerable<T> items) => list.AddRange(items);
    }
}
