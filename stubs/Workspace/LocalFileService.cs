// Stand-in for the workspace server's file service (namespace GARRETRA): listings, directories,
// deletes, renames, filerefs and binary and text streams on this machine's file system. A z/OS
// server keeps its data sets as entries of its root folder named by the data set name: a file is a
// sequential data set, a folder a partitioned one (its files are members), and a folder holding a
// file named SASBOUND a bound library (type SASBOUND) of datasets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GARRETRA
{
    public sealed class LocalFileService : IFileService, IFileService_1_2, IFileService_1_3
    {
        internal const string c_BoundMarker = "SASBOUND";
        private readonly LocalWorkspace m_WS;
        private readonly Dictionary<string, LocalFileref> m_Filerefs = new Dictionary<string, LocalFileref>(StringComparer.OrdinalIgnoreCase);
        private int m_Sequence;

        internal LocalFileService(LocalWorkspace ws)
        {
            m_WS = ws;
        }

        private bool IsZOS { get { return m_WS.Server.IsZOS; } }

        /// <summary>
        /// The local path of a server path: relative paths and z/OS data set names live under the root
        /// folder, "DSN(MEMBER)" in the data set's folder.
        /// </summary>
        internal string Resolve(string path)
        {
            if (path == null)
                throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_FAIL, "No path given.");
            if (IsZOS && !path.StartsWith("/", StringComparison.Ordinal))
            {
                string dsn = path.Trim('\'').ToUpperInvariant();
                int open = dsn.IndexOf('(');
                if (open > 0)
                    return Path.Combine(m_WS.Server.RootFolder, dsn.Substring(0, open), dsn.Substring(open + 1).TrimEnd(')'));
                return Path.Combine(m_WS.Server.RootFolder, dsn);
            }
            return Path.IsPathRooted(path) ? path : Path.Combine(m_WS.Server.RootFolder, path);
        }

        public void ListFiles(string path, FileServiceListFilesMode mode, ref Array fieldMask, out string listedPath,
            out Array names, out Array typeNames, out Array typeCategories, out Array sizes, out Array modTimes, out Array engines)
        {
            long[] longSizes;
            List(path, mode, fieldMask, out listedPath, out names, out typeNames, out typeCategories, out longSizes, out modTimes, out engines);
            sizes = Array.ConvertAll(longSizes, s => (int)Math.Min(s, int.MaxValue));
        }

        public void ListFiles_3(string path, int mode, ref Array fieldMask, out string listedPath,
            out Array names, out Array typeNames, out Array typeCategories, out Array sizes, out Array modTimes, out Array engines)
        {
            long[] longSizes;
            List(path, (FileServiceListFilesMode)mode, fieldMask, out listedPath, out names, out typeNames, out typeCategories, out longSizes, out modTimes, out engines);
            sizes = Array.ConvertAll(longSizes, s => s / 10000M);
        }

        public void ListFiles_4(string path, int mode, ref Array fieldMask, out string listedPath,
            out Array names, out Array typeNames, out Array typeCategories, out Array sizes, out Array modTimes, out Array engines)
        {
            long[] longSizes;
            List(path, (FileServiceListFilesMode)mode, fieldMask, out listedPath, out names, out typeNames, out typeCategories, out longSizes, out modTimes, out engines);
            sizes = longSizes;
        }

        /// <summary>
        /// Lists a folder ("." and "$" are the root folder; on z/OS "$" is the user's data sets, "HLQ.*"
        /// every data set under that prefix by its name after the prefix, and a data set its members).
        /// Fields the mask leaves out come back empty.
        /// </summary>
        private void List(string path, FileServiceListFilesMode mode, Array mask, out string listedPath, out Array names,
            out Array typeNames, out Array typeCategories, out long[] sizes, out Array modTimes, out Array engines)
        {
            m_WS.Check();
            var entries = new List<FileSystemInfo>();
            var entryNames = new List<string>();
            if (IsZOS && mode != FileServiceListFilesMode.FileServiceListFilesModeDirectory && !path.StartsWith("/", StringComparison.Ordinal))
            {
                listedPath = (path == "$" ? m_WS.User.ToUpperInvariant() + ".*" : path.ToUpperInvariant());
                if (listedPath.EndsWith(".*", StringComparison.Ordinal))
                {
                    string prefix = listedPath.Substring(0, listedPath.Length - 1);
                    foreach (FileSystemInfo info in new DirectoryInfo(m_WS.Server.RootFolder).GetFileSystemInfos().OrderBy(i => i.Name, StringComparer.Ordinal))
                        if (info.Name.StartsWith(prefix, StringComparison.Ordinal))
                        {
                            entries.Add(info);
                            entryNames.Add(info.Name.Substring(prefix.Length));
                        }
                }
                else
                    ListFolder(Resolve(listedPath), entries, entryNames);
            }
            else
            {
                listedPath = (path == "." || path == "$") ? m_WS.Server.RootFolder : Resolve(path);
                ListFolder(listedPath, entries, entryNames);
            }

            names = Field(mask, 0, entryNames.ToArray());
            typeNames = Field(mask, 1, entries.Select(TypeName).ToArray());
            typeCategories = Field(mask, 2, entries.Select(Category).ToArray());
            sizes = (long[])Field(mask, 3, entries.Select(e => e is FileInfo ? ((FileInfo)e).Length : 0L).ToArray());
            modTimes = Field(mask, 4, entries.Select(e => e.LastWriteTime + m_WS.Server.ClockShift).ToArray());
            engines = Field(mask, 5, entries.Select(e => "").ToArray());
        }

        private static void ListFolder(string folder, List<FileSystemInfo> entries, List<string> entryNames)
        {
            var dir = new DirectoryInfo(folder);
            if (!dir.Exists)
                throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_NOTFOUND, "The folder {0} does not exist.", folder);
            foreach (FileSystemInfo info in dir.GetFileSystemInfos().OrderBy(i => i.Name, StringComparer.Ordinal))
            {
                entries.Add(info);
                entryNames.Add(info.Name);
            }
        }

        private static Array Field<T>(Array mask, int index, T[] values)
        {
            return (mask != null && mask.Length > index && (bool)mask.GetValue(index)) ? values : new T[0];
        }

        private string TypeName(FileSystemInfo info)
        {
            if (IsZOS && info is DirectoryInfo)
                return System.IO.File.Exists(Path.Combine(info.FullName, c_BoundMarker)) ? c_BoundMarker : "PO";
            if (info is DirectoryInfo)
                return "Directory";
            return IsZOS ? "PS" : (info.Extension.Length > 1 ? info.Extension.Substring(1).ToUpperInvariant() + " File" : "File");
        }

        private FileServiceTypeCategory Category(FileSystemInfo info)
        {
            if (info is DirectoryInfo)
                return (IsZOS && TypeName(info) == c_BoundMarker) ? FileServiceTypeCategory.FileServiceTypeCategoryMFile
                    : FileServiceTypeCategory.FileServiceTypeCategoryDirectory;
            return FileServiceTypeCategory.FileServiceTypeCategoryFile;
        }

        public string MakeDirectory(string parentPath, string name)
        {
            m_WS.Check();
            string parent = Resolve(parentPath);
            if (!Directory.Exists(parent))
                throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_NOTFOUND, "The folder {0} does not exist.", parentPath);
            string path = Path.Combine(parent, name);
            if (Directory.Exists(path) || System.IO.File.Exists(path))
                throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_FAIL, "{0} already exists.", path);
            Directory.CreateDirectory(path);
            return path;
        }

        public void DeleteFile(string path)
        {
            m_WS.Check();
            string local = Resolve(path);
            if (Directory.Exists(local))
                Directory.Delete(local, false);
            else if (System.IO.File.Exists(local))
                System.IO.File.Delete(local);
            else
                throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_NOTFOUND, "{0} does not exist.", path);
        }

        public void RenameFile(string oldPath, string newPath)
        {
            m_WS.Check();
            string from = Resolve(oldPath), to = Resolve(newPath);
            if (Directory.Exists(to) || System.IO.File.Exists(to))
                throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_FAIL, "{0} already exists.", newPath);
            if (Directory.Exists(from))
                Directory.Move(from, to);
            else if (System.IO.File.Exists(from))
                System.IO.File.Move(from, to);
            else
                throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_NOTFOUND, "{0} does not exist.", oldPath);
        }

        /// <summary>
        /// Assigns a fileref: DISK to the given path, TEMP to a new file in the WORK folder. A blank
        /// name gets a generated one.
        /// </summary>
        public IFileref AssignFileref(string name, string engine, string physicalName, string options, out string assignedName)
        {
            m_WS.Check();
            string path;
            // Only the TEMP and DISK access methods are handled, with a blank engine counting as
            // DISK; any other throws E_FAIL, whereas the workspace server accepts further access
            // methods for filerefs.
            if (string.Equals(engine, "TEMP", StringComparison.OrdinalIgnoreCase))
                path = Path.Combine(m_WS.WorkFolder, string.Format(CultureInfo.InvariantCulture, "#T{0:D6}.tmp", ++m_Sequence));
            else if (string.IsNullOrEmpty(engine) || string.Equals(engine, "DISK", StringComparison.OrdinalIgnoreCase))
                path = Resolve(physicalName);
            else
                throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_FAIL, "The access method {0} is not supported.", engine);

            assignedName = string.IsNullOrEmpty(name)
                ? string.Format(CultureInfo.InvariantCulture, "#LN{0:D5}", ++m_Sequence) : name.ToUpperInvariant();
            var fileref = new LocalFileref(m_WS, path, (engine ?? "DISK").ToUpperInvariant());
            m_Filerefs[assignedName] = fileref;
            return fileref;
        }

        public void DeassignFileref(string name)
        {
            m_WS.Check();
            if (!m_Filerefs.Remove(name))
                throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_NOTFOUND, "The fileref {0} is not assigned.", name);
        }

        public void ListFilerefs(ref Array fieldMask, out Array names, out Array engines, out Array paths, out Array accessMethods)
        {
            m_WS.Check();
            string[] keys = m_Filerefs.Keys.ToArray();
            names = Field(fieldMask, 0, keys);
            engines = Field(fieldMask, 1, keys.Select(k => m_Filerefs[k].Engine).ToArray());
            paths = Field(fieldMask, 2, keys.Select(k => m_Filerefs[k].Path).ToArray());
            accessMethods = Field(fieldMask, 3, keys.Select(k => m_Filerefs[k].Engine).ToArray());
        }
    }

    public sealed class LocalFileref : IFileref, IFileInfo
    {
        private readonly LocalWorkspace m_WS;

        internal LocalFileref(LocalWorkspace ws, string path, string engine)
        {
            m_WS = ws;
            Path = path;
            Engine = engine;
        }

        internal string Path { get; private set; }
        internal string Engine { get; private set; }

        public object Filesize
        {
            get
            {
                m_WS.Check();
                var info = new FileInfo(Path);
                if (!info.Exists)
                    throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_NOTFOUND, "{0} does not exist.", Path);
                return info.Length;
            }
        }

        public IBinaryStream OpenBinaryStream(StreamOpenMode mode)
        {
            return new LocalStream(Open(mode), false);
        }

        public ITextStream OpenTextStream(StreamOpenMode mode, int bufferSize)
        {
            // The bufferSize argument is ignored here; the reader keeps the default buffering of
            // StreamReader.
            return new LocalStream(Open(mode), true);
        }

        private FileStream Open(StreamOpenMode mode)
        {
            m_WS.Check();
            try
            {
                return mode == StreamOpenMode.StreamOpenForRead
                    ? new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)
                    : new FileStream(Path, FileMode.Create, FileAccess.Write);
            }
            catch (Exception ex)
            {
                throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_NOTFOUND, "{0} cannot be opened: {1}", Path, ex.Message);
            }
        }
    }

    /// <summary>
    /// A binary or text stream over a file. Text is read and written with the separator marking line
    /// ends; the file keeps this machine's line ends.
    /// </summary>
    public sealed class LocalStream : IBinaryStream, ITextStream
    {
        private readonly FileStream m_Stream;
        private readonly StreamReader m_Reader;
        private string m_Separator = System.Environment.NewLine;
        private string m_Pending = string.Empty;

        internal LocalStream(FileStream stream, bool text)
        {
            m_Stream = stream;
            if (text && stream.CanRead)
                m_Reader = new StreamReader(stream, Encoding.UTF8, true);
        }

        public string Separator { set { m_Separator = value; } }

        public void Read(int numBytes, out Array bytes)
        {
            var buffer = new byte[numBytes];
            int read = m_Stream.Read(buffer, 0, numBytes);
            Array.Resize(ref buffer, read);
            bytes = buffer;
        }

        public void Write(ref Array bytes)
        {
            m_Stream.Write((byte[])bytes, 0, bytes.Length);
        }

        /// <summary>At most numChars characters, line ends given as the separator.</summary>
        public string Read(int numChars)
        {
            while (m_Pending.Length < numChars)
            {
                string line = m_Reader.ReadLine();
                if (line == null)
                    break;
                m_Pending += line + m_Separator;
            }
            string text = m_Pending.Substring(0, Math.Min(numChars, m_Pending.Length));
            m_Pending = m_Pending.Substring(text.Length);
            return text;
        }

        public void ReadLines(int numLines, out Array flags, out Array lines)
        {
            var read = new List<string>();
            string line;
            while (read.Count < numLines && (line = m_Reader.ReadLine()) != null)
                read.Add(line);
            lines = read.ToArray();
            flags = new int[read.Count];
        }

        /// <summary>Writes the text as lines: each separator ends one, as does the end of the text.</summary>
        public void Write(string text)
        {
            string normal = text.Replace(m_Separator, "\n").Replace("\r\n", "\n");
            if (normal.EndsWith("\n", StringComparison.Ordinal))
                normal = normal.Substring(0, normal.Length - 1);
            byte[] bytes = new UTF8Encoding(false).GetBytes(normal.Replace("\n", System.Environment.NewLine) + System.Environment.NewLine);
            m_Stream.Write(bytes, 0, bytes.Length);
        }

        public void Close()
        {
            if (m_Reader != null)
                m_Reader.Dispose();
            m_Stream.Dispose();
        }
    }
}
