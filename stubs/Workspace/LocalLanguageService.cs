// Stand-in for the workspace server's language service (namespace GARRETRA): submitted code is
// logged line by line as source, and the statements the directory itself generates are run
// (libname, libname clear, %let, options, ods <destination> file=/close with the ODS file events);
// other code is logged only. Failures are logged as error lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace GARRETRA
{
    public sealed class LocalLanguageService : LanguageService_1_1, ODS_1_1
    {
        private readonly LocalWorkspace m_WS;
        private readonly List<LanguageServiceLineType> m_Types = new List<LanguageServiceLineType>();
        private readonly List<LanguageServiceCarriageControl> m_CC = new List<LanguageServiceCarriageControl>();
        private readonly List<string> m_Lines = new List<string>();
        private readonly Dictionary<string, string> m_OdsFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly StringBuilder m_Pending = new StringBuilder();
        private int m_LineNumber;

        public event ODSFileEventHandler FileOpen;
        public event ODSFileEventHandler FileClose;

        internal LocalLanguageService(LocalWorkspace ws)
        {
            m_WS = ws;
        }

        /// <summary>
        /// This property is always false and has no setter here, so submissions cannot be made
        /// asynchronous as they can on the workspace server.
        /// </summary>
        public bool Async { get { m_WS.Check(); return false; } }
        /// <summary>
        /// The setter drops the value, so it changes nothing; log lines are queued as each
        /// statement runs within Submit.
        /// </summary>
        public bool FlushLogPerStep { set { m_WS.Check(); } }

        /// <summary>
        /// Logs each line as source and runs every complete statement; text after the last semicolon
        /// waits for the next submission.
        /// </summary>
        public void Submit(string code)
        {
            m_WS.Check();
            bool first = true;
            foreach (string line in (code ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
            {
                Log(LanguageServiceLineType.LanguageServiceLineTypeSource,
                    string.Format(CultureInfo.InvariantCulture, "{0,-5} {1}", ++m_LineNumber, line), first);
                first = false;
            }
            m_Pending.Append(code);
            string text = m_Pending.ToString();
            int start = 0;
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == ';')
                {
                    Run(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            m_Pending.Remove(0, start);
        }

        private void Run(string statement)
        {
            statement = Regex.Replace(statement, @"/\*.*?\*/", " ", RegexOptions.Singleline).Trim();
            try
            {
                Match m;
                if ((m = Regex.Match(statement, @"^libname\s+(\w+)\s+clear$", RegexOptions.IgnoreCase)).Success)
                {
                    m_WS.Data.DeassignLibref(m.Groups[1].Value);
                    Note("Libref {0} has been deassigned.", m.Groups[1].Value.ToUpperInvariant());
                }
                else if ((m = Regex.Match(statement, @"^libname\s+(\w+)\s+(?:(\w+)(?=\s|'|""|\(|$)(?!\s*=))?\s*(\([^)]*\)|'(?:[^']|'')*'|""[^""]*"")?\s*(.*)$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
                {
                    string path = m.Groups[3].Value;
                    if (path.StartsWith("\"", StringComparison.Ordinal))
                        path = "'" + path.Trim('"').Replace("'", "''") + "'";
                    ILibref libref = m_WS.Data.AssignLibref(m.Groups[1].Value, m.Groups[2].Value, path, m.Groups[4].Value);
                    Note("Libref {0} was successfully assigned.", libref.Name);
                }
                else if ((m = Regex.Match(statement, @"^%let\s+(\w+)\s*=(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
                    m_WS.Macros[m.Groups[1].Value.ToUpperInvariant()] = m.Groups[2].Value.Trim();
                else if ((m = Regex.Match(statement, @"^options\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
                {
                    foreach (Match o in Regex.Matches(m.Groups[1].Value, @"(\w+)\s*=\s*('(?:[^']|'')*'|""[^""]*""|\S+)"))
                    {
                        string value = o.Groups[2].Value;
                        value = value.StartsWith("'", StringComparison.Ordinal) || value.StartsWith("\"", StringComparison.Ordinal)
                            ? value.Substring(1, value.Length - 2) : value.ToUpperInvariant();
                        m_WS.Options[o.Groups[1].Value.ToUpperInvariant()] = value;
                    }
                }
                else if ((m = Regex.Match(statement, @"^ods\s+(\w+)(?:\((\w+)\))?\s+close$", RegexOptions.IgnoreCase)).Success)
                {
                    string dest = m.Groups[1].Value.ToUpperInvariant(), path;
                    if (m_OdsFiles.TryGetValue(dest, out path))
                    {
                        m_OdsFiles.Remove(dest);
                        if (FileClose != null) FileClose(dest, m.Groups[2].Value, 0, path);
                    }
                }
                else if ((m = Regex.Match(statement, @"^ods\s+(\w+)(?:\((\w+)\))?\s+.*?\bfile\s*=\s*(?:'((?:[^']|'')*)'|""([^""]*)"")",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
                {
                    string dest = m.Groups[1].Value.ToUpperInvariant();
                    string path = ((LocalFileService)m_WS.FileService).Resolve(m.Groups[3].Success ? m.Groups[3].Value.Replace("''", "'") : m.Groups[4].Value);
                    System.IO.File.WriteAllText(path, string.Empty);
                    m_OdsFiles[dest] = path;
                    if (FileOpen != null) FileOpen(dest, m.Groups[2].Value, 0, path);
                }
            }
            catch (Exception ex)
            {
                if (!(ex is COMException || ex is IOException || ex is UnauthorizedAccessException))
                    throw;
                Log(LanguageServiceLineType.LanguageServiceLineTypeError, "ERROR: " + ex.Message, false);
            }
        }

        private void Note(string format, params object[] args)
        {
            Log(LanguageServiceLineType.LanguageServiceLineTypeNote, "NOTE: " + string.Format(CultureInfo.InvariantCulture, format, args), false);
        }

        private void Log(LanguageServiceLineType type, string line, bool newPage)
        {
            lock (m_Lines)
            {
                m_Types.Add(type);
                m_CC.Add(newPage ? LanguageServiceCarriageControl.LanguageServiceCarriageControlNewPage
                    : LanguageServiceCarriageControl.LanguageServiceCarriageControlNormal);
                m_Lines.Add(line);
            }
        }

        /// <summary>Hands out and removes at most numLinesRequested pending log lines.</summary>
        public void FlushLogLines(int numLinesRequested, out Array carriageControls, out Array lineTypes, out Array logLines)
        {
            m_WS.Check();
            lock (m_Lines)
            {
                int n = Math.Min(numLinesRequested, m_Lines.Count);
                carriageControls = m_CC.GetRange(0, n).ToArray();
                lineTypes = m_Types.GetRange(0, n).ToArray();
                logLines = m_Lines.GetRange(0, n).ToArray();
                m_CC.RemoveRange(0, n);
                m_Types.RemoveRange(0, n);
                m_Lines.RemoveRange(0, n);
            }
        }

        /// <summary>Drops an unfinished statement.</summary>
        public void Reset()
        {
            m_WS.Check();
            m_Pending.Clear();
        }

        public void Cancel()
        {
            // Cancel only drops text still waiting for a semicolon; since every statement has
            // already run inside Submit, nothing is left running to stop.
            m_WS.Check();
            if (m_Pending.Length > 0)
                Note("The unfinished statement was canceled.");
            m_Pending.Clear();
        }

        public void ResetLogLineNumbers()
        {
            m_WS.Check();
            m_LineNumber = 0;
        }
    }
}
