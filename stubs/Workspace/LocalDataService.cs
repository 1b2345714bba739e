// Stand-in for the workspace server's data service (namespace GARRETRA): librefs (WORK, SASHELP
// and the assigned ones, one folder per level) and the datasets in a library's folders, kept in
// the stand-in's own plain file format (LocalDataset).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GARRETRA
{
    public sealed class LocalDataService : DataService
    {
        private readonly LocalWorkspace m_WS;
        private readonly Dictionary<string, LocalLibref> m_Librefs = new Dictionary<string, LocalLibref>(StringComparer.OrdinalIgnoreCase);

        internal LocalDataService(LocalWorkspace ws)
        {
            m_WS = ws;
            // SASHELP here is an empty folder made under the WORK folder, so it holds only
            // datasets written there, unlike the server's SASHELP with its supplied tables and
            // views.
            string sashelp = Directory.CreateDirectory(Path.Combine(ws.WorkFolder, "sashelp")).FullName;
            Add(new LocalLibref("WORK", "BASE", new[] { ws.WorkFolder }, false, true));
            Add(new LocalLibref("SASHELP", "BASE", new[] { sashelp }, true, false));
        }

        internal IEnumerable<LocalLibref> Librefs { get { return m_Librefs.Values.ToArray(); } }

        private void Add(LocalLibref libref)
        {
            m_Librefs[libref.Name] = libref;
        }

        /// <summary>
        /// Assigns a libref to one folder, or to several ("('a' 'b')") as concatenated levels. Every
        /// folder must exist; ACCESS=READONLY, or a bound library marked read-only, makes it read-only.
        /// The META engine takes the path of the library that LIBURI names (by @Name and server
        /// context) in the metadata stand-in's repository that REPNAME names.
        /// </summary>
        public ILibref AssignLibref(string name, string engine, string physicalName, string options)
        {
            m_WS.Check();
            if (name == null || !Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]{0,7}$"))
                throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_LIBRARYSPEC, "The libref {0} is not a valid name.", name);
            engine = string.IsNullOrEmpty(engine) ? "BASE" : engine.ToUpperInvariant();
            // Only BASE, V9 and META are accepted here; any other engine throws E_LIBRARYSPEC,
            // though the workspace server supports further engines.
            if (engine == "META")
            {
                Match uri = Regex.Match(options ?? string.Empty, @"LIBURI=""[^""\[]*\[@Name='([^']*)'\](?:\[DeployedComponents/ServerContext\[@Name='([^']*)'\]\])?");
                Match repository = Regex.Match(options ?? string.Empty, @"REPNAME='([^']*)'");
                physicalName = !uri.Success ? null : SASOMI.MetadataServer.FindLibraryPath(repository.Success ? repository.Groups[1].Value : null,
                    uri.Groups[1].Value, uri.Groups[2].Success ? uri.Groups[2].Value : null);
                if (physicalName == null)
                    throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_LIBRARYSPEC, "The library {0} is not defined in metadata.", uri.Groups[1].Value);
            }
            else if (engine != "BASE" && engine != "V9")
                throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_LIBRARYSPEC, "The engine {0} is not available.", engine);

            string spec = (physicalName ?? string.Empty).Trim().TrimStart('(').TrimEnd(')').Trim();
            MatchCollection quoted = Regex.Matches(spec, "'((?:[^']|'')*)'|\"([^\"]*)\"");
            List<string> paths = quoted.Count > 0
                ? quoted.Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value.Replace("''", "'") : m.Groups[2].Value).ToList()
                : new List<string> { spec };
            var folders = new List<string>();
            foreach (string path in paths)
            {
                string folder = path.Length == 0 ? null : ((LocalFileService)m_WS.FileService).Resolve(path);
                if (folder == null || !Directory.Exists(folder))
                    throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_LIBRARYSPEC, "Library {0} does not exist: {1}", name.ToUpperInvariant(), path);
                folders.Add(folder);
            }

            string marker = Path.Combine(folders[0], LocalFileService.c_BoundMarker);
            bool readOnly = Regex.IsMatch(options ?? string.Empty, @"\bACCESS\s*=\s*READONLY\b", RegexOptions.IgnoreCase)
                || (System.IO.File.Exists(marker) && System.IO.File.ReadAllText(marker).Trim().Equals("readonly", StringComparison.OrdinalIgnoreCase));
            var libref = new LocalLibref(name.ToUpperInvariant(), engine, folders.ToArray(), readOnly, false);
            Add(libref);
            return libref;
        }

        public void DeassignLibref(string name)
        {
            m_WS.Check();
            if (!m_Librefs.Remove(name ?? string.Empty))
                throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_NOTFOUND, "The libref {0} is not assigned.", name);
        }

        public ILibref UseLibref(string name)
        {
            m_WS.Check();
            LocalLibref libref;
            if (!m_Librefs.TryGetValue(name ?? string.Empty, out libref))
                throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_NOTFOUND, "The libref {0} is not assigned.", name);
            return libref;
        }

        public void ListLibrefs(out Array names)
        {
            m_WS.Check();
            names = m_Librefs.Keys.ToArray();
        }
    }

    public sealed class LocalLibref : ILibref
    {
        internal LocalLibref(string name, string engine, string[] folders, bool readOnly, bool temp)
        {
            Name = name;
            Engine = engine;
            Folders = folders;
            IsReadOnly = readOnly;
            IsTemp = temp;
        }

        public string Name { get; private set; }
        public bool IsReadOnly { get; private set; }
        public bool IsTemp { get; private set; }
        internal string Engine { get; private set; }
        internal string[] Folders { get; private set; }

        /// <summary>The datasets of every level; a member of an earlier level hides a later one.</summary>
        internal IEnumerable<LocalDataset> Datasets
        {
            get
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string folder in Folders)
                    foreach (string file in Directory.GetFiles(folder, "*" + LocalDataset.c_Extension).OrderBy(f => f, StringComparer.Ordinal))
                    {
                        LocalDataset ds = LocalDataset.Read(file);
                        if (seen.Add(ds.Name))
                            yield return ds;
                    }
            }
        }
    }

    /// <summary>
    /// A dataset as the stand-in stores it: a text file NAME.gds in the library folder with lines
    /// "memtype=DATA|VIEW", "indexed=yes|no" and one
    /// "column=name|num|char|length|format|informat|label|sortedby" line per column, in order.
    /// </summary>
    public sealed class LocalDataset
    {
        internal const string c_Extension = ".gds";

        public string Name { get; set; }
        public string MemberType { get; set; }
        public bool Indexed { get; set; }
        public List<LocalColumn> Columns { get; private set; }

        public LocalDataset(string name)
        {
            Name = name.ToUpperInvariant();
            MemberType = "DATA";
            Columns = new List<LocalColumn>();
        }

        public void Write(string folder)
        {
            var lines = new List<string> { "memtype=" + MemberType, "indexed=" + (Indexed ? "yes" : "no") };
            foreach (LocalColumn c in Columns)
                lines.Add("column=" + string.Join("|", c.Name, c.Type, c.Length.ToString(CultureInfo.InvariantCulture),
                    c.Format, c.Informat, c.Label, c.SortedBy.ToString(CultureInfo.InvariantCulture)));
            System.IO.File.WriteAllLines(Path.Combine(folder, Name.ToLowerInvariant() + c_Extension), lines);
        }

        internal static LocalDataset Read(string file)
        {
            var ds = new LocalDataset(Path.GetFileNameWithoutExtension(file));
            foreach (string line in System.IO.File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq < 0)
                    continue;
                string value = line.Substring(eq + 1);
                switch (line.Substring(0, eq))
                {
                    case "memtype": ds.MemberType = value.ToUpperInvariant(); break;
                    case "indexed": ds.Indexed = value == "yes"; break;
                    case "column":
                        string[] f = value.Split('|');
                        ds.Columns.Add(new LocalColumn(f[0], f[1], int.Parse(f[2], CultureInfo.InvariantCulture), f[3], f[4], f[5],
                            int.Parse(f[6], CultureInfo.InvariantCulture)));
                        break;
                }
            }
            return ds;
        }
    }

    public sealed class LocalColumn
    {
        public LocalColumn(string name, string type, int length, string format, string informat, string label, int sortedBy)
        {
            Name = name;
            Type = type;
            Length = length;
            Format = format;
            Informat = informat;
            Label = label;
            SortedBy = sortedBy;
        }

        public string Name { get; private set; }
        /// <summary>"num" or "char".</summary>
        public string Type { get; private set; }
        public int Length { get; private set; }
        public string Format { get; private set; }
        public string Informat { get; private set; }
        public string Label { get; private set; }
        /// <summary>Position in the sort order, 0 when not a sort key.</summary>
        public int SortedBy { get; private set; }
    }
}
