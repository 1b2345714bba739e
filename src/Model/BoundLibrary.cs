/*
 * Represents one bound library by its dotted path and gives it a temporary libref in a workspace
 * when it has to be inspected. Assign picks a fresh name and assigns it to the path, Deassign
 * releases the name stored by the latest Assign, and both wrap failures in SDSException.
 * IsReadOnly and PopulateBoundDatasets each borrow a workspace from the server, assign, query and
 * deassign before returning it. PopulateBoundDatasets lists the library's data and view members
 * over an OLE DB connection to that workspace and adds a BoundDataset for each.
 */
using System;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using GARRETRA.EC.Utilities;

namespace GARRETRA.EC.Directory.Model
{
    public class BoundLibrary : Base
    {
        #region Fields
        /// <summary>
        /// Serializes Assign and Deassign, which share m_Libref. Each call holds the lock only for
        /// itself, not for the span between an Assign and its Deassign.
        /// </summary>
        private readonly object         m_Sync = new object();
        private string                  m_Path;
        private string                  m_Libref;
        private bool                    m_fStatusValid;
        private Collection              m_BoundDatasets;
        #endregion

        #region Constructor
        internal BoundLibrary(string name, Base parent, string path) : base(name, name, parent, eNodeType.Branch)
        {
            m_Path = path;
        }
        #endregion

        #region Public Utility Functions
        public ILibref Assign(GARRETRAWorkspace ws)
        {
            lock (m_Sync)
            {
                // A fresh name on each call; Deassign later releases whichever name this field
                // holds.
                m_Libref    = MakeTempName();
                ILibref libref = null;
                try {
                    libref  = ws.DataService.AssignLibref(m_Libref, "", m_Path, "DISP=SHR");
                }
                catch (Exception e){
                    throw new SDSException(eErrorCode.GARRETRAOperation, e);
                }
                return libref;
            }
        }
        public void Deassign(GARRETRAWorkspace ws)
        {
            lock (m_Sync)
            {
                try
                {
                    ws.DataService.DeassignLibref(m_Libref);
                }
                catch (Exception e)
                {
                    throw new SDSException(eErrorCode.GARRETRAOperation, e);
                }
            }
        }
        #endregion

        #region Overridden Methods
        public override void Refresh ()
        {
            // Drops the member list so the getter builds a new collection; the cached read-only
            // status is kept.
            m_BoundDatasets     = null;
            m_BoundDatasets     = this.BoundDatasets;
        }
        #endregion

        #region Public Properties
        public Collection BoundDatasets
        {
            get
            {
                if (m_BoundDatasets == null)
                    m_BoundDatasets = new Collection(Strings.BoundLibraries, typeof (BoundDataset), null, this,
                                                     eNodeType.Branch, true, false);
                return m_BoundDatasets;
            }
        }
        public Server Server
        {
            get
            {
                // Requires a BoundFolder parent; the cast throws otherwise.
                return ((BoundFolder)m_Parent).Server;
            }
        }
        public string Path
        {
            get
            {
                return m_Path;
            }
        }
        public bool IsReadOnly
        {
            get
            {
                // The status is looked up once and cached. If Assign throws, the flag stays false
                // and the next read tries again, while the finally still returns the workspace.
                if (! m_fStatusValid)
                {
                    GARRETRAWorkspace ws             = this.Server.GetWorkspace();
                    try
                    {
                        ILibref libref          = this.Assign(ws);
                        m_fReadOnly             = libref.IsReadOnly;
                        m_fStatusValid          = true;
                        this.Deassign(ws);
                    }
                    finally
                    {
                        this.Server.ReturnWorkspace(ws);
                    }
                }

                return m_fReadOnly;
            }
        }
        #endregion

        #region Internal Methods
        internal void PopulateBoundDatasets(ref Collection collection)
        {
            GARRETRAWorkspace ws                 = this.Server.GetWorkspace();
            // Set only after Assign succeeds, so the outer finally deassigns only a libref that
            // was actually assigned.
            bool fAssigned                       = false;
            try
            {
                this.Assign(ws);
                fAssigned                   = true;
                IWorkspace iws              = ws.Workspace;
                // Points the OLE DB provider at the borrowed workspace by its unique identifier,
                // so the query runs where the libref was just assigned.
                string connectionString     = "Provider=garretra.iomprovider.1; GARRETRA Workspace ID=" + iws.UniqueIdentifier;
                OleDbConnection cnn         = new OleDbConnection(connectionString);
                try
                {

                    cnn.Open();

                    string  queryFormat      = "select * from sashelp.vmember where libname='{0}' and memtype in ('DATA' 'VIEW')";
                    string queryString      = string.Format(CultureInfo.InvariantCulture, queryFormat, this.m_Libref);

                    OleDbCommand command    = new OleDbCommand(queryString, cnn);
                    // CloseConnection makes closing the reader close the connection too; the
                    // cnn.Close in the finally still covers failures before the reader exists.
                    OleDbDataReader reader  = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                    try
                    {
                        while (reader.Read())
                        {
                            BoundDataset boundDataset   = new BoundDataset(reader["memname"].ToString(),this);
                            // Lower-cases the index column and matches it against the listed
                            // affirmative words, e.g. 'YES' or 'Oui' give true; any other value
                            // gives false.
                            boundDataset.IsIndexed      = new string[] { "yes", "oui", "sì", "tak" }.Contains(reader["index"].ToString().ToLower());
                            // Anything but exactly 'DATA' is treated as a view, which fits the
                            // query's filter on DATA and VIEW.
                            boundDataset.Type           = reader["memtype"].ToString() == "DATA" ? Dataset.eType.Data : Dataset.eType.View;
                            collection.Add(reader["memname"].ToString(), boundDataset);
                        }
                    }
                    finally
                    {
                        // always call Close when done reading.
                        reader.Close();
                    }
                }
                catch (Exception e)
                {
                    // Errors from opening, querying or reading reach the caller as an
                    // SDSException.
                    throw new SDSException(eErrorCode.GARRETRAOperation, e);
                }
                finally
                {
                    // Close the connection
                    cnn.Close();
                }
            }
            finally
            {
                // The libref, once assigned, is deassigned before the workspace goes back to the
                // pool, which it does whatever the deassignment gives.
                try
                {
                    if (fAssigned)
                        this.Deassign(ws);
                }
                finally
                {
                    this.Server.ReturnWorkspace(ws);
                }
            }
        }
        #endregion

        #region Private Methods
        private static string MakeTempName()
        {
            // Returns 'BL' followed by the upper-cased key from Util.GetUniqueKey(6, true).
            return string.Format(CultureInfo.InvariantCulture, @"BL{0}", Util.GetUniqueKey(6,true).ToUpperInvariant() );
        }
        #endregion
    }
}
