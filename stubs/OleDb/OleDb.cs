// Stand-in for the OLE DB provider (System.Data.OleDb) that the directory code uses to read the
// workspace server's sashelp views. Mono has no OLE DB; the main project references only these types.
// The connection finds the stand-in workspace named by "GARRETRA Workspace ID" through the object
// keeper; the command answers "select <columns|*> from sashelp.<view> [where ...]" for the views
// vlibnam, vmacro, vmember and vcolumn from that workspace's state, with where clauses of
// column='value' and column in ('a' 'b') terms joined by "and".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using GARRETRA;

namespace System.Data
{
    /// <summary>
    /// Only two of the members of System.Data's CommandBehavior are declared here, with the
    /// library's values; the library's SingleResult, SchemaOnly, KeyInfo, SingleRow and
    /// SequentialAccess are missing.
    /// </summary>
    public enum CommandBehavior
    {
        Default = 0,
        CloseConnection = 32
    }
}

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : IDisposable
    {
        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// The setter is private here, whereas the library's ConnectionString can be set after
        /// construction.
        /// </summary>
        public string ConnectionString { get; private set; }
        internal LocalWorkspace Workspace { get; private set; }

        public void Open()
        {
            // The library's Open loads the provider the string names; here every keyword but the
            // workspace ID is ignored, and no provider is involved.
            Match m = Regex.Match(ConnectionString ?? string.Empty, @"GARRETRA Workspace ID\s*=\s*([^;]+)", RegexOptions.IgnoreCase);
            string id = m.Success ? m.Groups[1].Value.Trim() : null;
            LocalWorkspace ws = GARRETRAObjectManager.ObjectKeeperClass.Find<LocalWorkspace>(w => w.UniqueIdentifier == id);
            if (ws == null || ws.IsClosed)
                throw new InvalidOperationException("No open workspace with the ID " + id);
            Workspace = ws;
        }

        public void Close() { Workspace = null; }
        public void Dispose() { Close(); }
    }

    public sealed class OleDbCommand : IDisposable
    {
        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; private set; }
        public OleDbConnection Connection { get; private set; }

        public OleDbDataReader ExecuteReader(CommandBehavior behavior)
        {
            LocalWorkspace ws = Connection.Workspace;
            if (ws == null)
                throw new InvalidOperationException("The connection is not open.");
            // The library hands the command text to the provider, but here the text is matched
            // against a regular expression and evaluated in memory over the workspace's state, so
            // text outside that pattern throws instead of running.
            Match m = Regex.Match(CommandText, @"^\s*select\s+(distinct\s+)?(.+?)\s+from\s+sashelp\.(\w+)(?:\s+where\s+(.+?))?\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success)
                throw new InvalidOperationException("Query not supported: " + CommandText);

            IEnumerable<Dictionary<string, object>> rows = View(ws, m.Groups[3].Value.ToLowerInvariant());
            if (m.Groups[4].Success)
                foreach (string term in Regex.Split(m.Groups[4].Value, @"\s+and\s+", RegexOptions.IgnoreCase))
                    rows = rows.Where(Predicate(term.Trim())).ToList();
            string[] columns = m.Groups[2].Value.Trim() == "*" ? null
                : m.Groups[2].Value.Split(',').Select(c => c.Trim().ToLowerInvariant()).ToArray();
            List<Dictionary<string, object>> result = rows.Select(r => columns == null ? r
                : columns.ToDictionary(c => c, c => r[c], StringComparer.OrdinalIgnoreCase)).ToList();
            if (m.Groups[1].Success)
                result = result.GroupBy(r => string.Join("\u0001", r.Values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))))
                    .Select(g => g.First()).ToList();
            return new OleDbDataReader(result, behavior == CommandBehavior.CloseConnection ? Connection : null);
        }

        private static Func<Dictionary<string, object>, bool> Predicate(string term)
        {
            Match m = Regex.Match(term, @"^(\w+)\s*=\s*'((?:[^']|'')*)'$");
            if (m.Success)
            {
                string value = m.Groups[2].Value.Replace("''", "'");
                return r => Convert.ToString(r[m.Groups[1].Value], CultureInfo.InvariantCulture) == value;
            }
            m = Regex.Match(term, @"^(\w+)\s+in\s*\((.*)\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (m.Success)
            {
                var values = new HashSet<string>(Regex.Matches(m.Groups[2].Value, "'((?:[^']|'')*)'").Cast<Match>()
                    .Select(v => v.Groups[1].Value.Replace("''", "'")));
                return r => values.Contains(Convert.ToString(r[m.Groups[1].Value], CultureInfo.InvariantCulture));
            }
            throw new InvalidOperationException("Where clause not supported: " + term);
        }

        private static Dictionary<string, object> Row(params object[] pairs)
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < pairs.Length; i += 2)
                row[(string)pairs[i]] = pairs[i + 1];
            return row;
        }

        private static string YesNo(bool value) { return value ? "yes" : "no"; }

        private static IEnumerable<Dictionary<string, object>> View(LocalWorkspace ws, string view)
        {
            switch (view)
            {
                case "vlibnam":
                    return ws.Data.Librefs.SelectMany(l => l.Folders.Select((path, level) => Row("libname", l.Name, "engine", l.Engine,
                        "path", path, "level", (double)level, "readonly", YesNo(l.IsReadOnly), "temp", YesNo(l.IsTemp)))).ToList();
                case "vmacro":
                    return ws.MacroVariables.Select(p => Row("scope", "GLOBAL", "name", p.Key, "offset", 0.0, "value", p.Value)).ToList();
                case "vmember":
                    return ws.Data.Librefs.SelectMany(l => l.Datasets.Select(d => Row("libname", l.Name, "memname", d.Name,
                        "memtype", d.MemberType, "engine", l.Engine, "index", YesNo(d.Indexed)))).ToList();
                case "vcolumn":
                    return ws.Data.Librefs.SelectMany(l => l.Datasets.SelectMany(d => d.Columns.Select((c, i) => Row("libname", l.Name,
                        "memname", d.Name, "memtype", d.MemberType, "name", c.Name, "type", c.Type, "length", (double)c.Length,
                        "varnum", (double)(i + 1), "label", c.Label, "format", c.Format, "informat", c.Informat,
                        "sortedby", (double)c.SortedBy)))).ToList();
                default:
                    throw new InvalidOperationException("No view sashelp." + view);
            }
        }

        /// <summary>
        /// This is empty, whereas the library's command releases its provider resources when
        /// disposed.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class OleDbDataReader : IDisposable
    {
        private readonly List<Dictionary<string, object>> m_Rows;
        private readonly OleDbConnection m_CloseConnection;
        private int m_Index = -1;

        internal OleDbDataReader(List<Dictionary<string, object>> rows, OleDbConnection closeConnection)
        {
            m_Rows = rows;
            m_CloseConnection = closeConnection;
        }

        public object this[string name]
        {
            get
            {
                object value;
                if (m_Index < 0 || m_Index >= m_Rows.Count)
                    throw new InvalidOperationException("No current row.");
                if (!m_Rows[m_Index].TryGetValue(name, out value))
                    throw new IndexOutOfRangeException(name);
                return value;
            }
        }

        public bool Read() { return ++m_Index < m_Rows.Count; }

        public void Close()
        {
            if (m_CloseConnection != null)
                m_CloseConnection.Close();
        }

        public void Dispose() { Close(); }
    }
}
