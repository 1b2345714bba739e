using System;
using System.Data.OleDb;
using System.Globalization;
using System.Text;
using GARRETRA.EC.Utilities;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// This class represents a single relational data set in a GARRETRA data library (libref).  It can also be
    /// a view within the library.
    /// </summary>

    public class Dataset : Base
    {
        #region Constructors

        static Dataset()
        {
            CompassFileAppender.InitLog4Net();
        }

        internal Dataset(string name, Base parent)
            : base(name, name, parent, eNodeType.Leaf)
        {
        }

        public static bool IsValidName(string name, out string derivedValidName)
        {
            // If you change this function then you must also change GARRETRA.EC.Utilities.Util.GetValidNameFromDisplayName()
            string trimmedName = name.Trim();
            derivedValidName = "";
            int maxLength = trimmedName.Length;
            // An empty or all-blank name is invalid and the derived name stays empty.
            if (maxLength <= 0)
                return false;
            // Leading or trailing blanks make the name invalid even when the trimmed text is
            // usable.
            bool fValid = (name == trimmedName);

            // Check for reserved GARRETRA words in uppercase, lowercase or mixed-case.
            if (String.Compare(trimmedName, "_NULL_", StringComparison.OrdinalIgnoreCase) == 0 ||
                    String.Compare(trimmedName, "_DATA_", StringComparison.OrdinalIgnoreCase) == 0 ||
                    String.Compare(trimmedName, "_LAST_", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Reserved names are replaced with a fixed name instead of being repaired
                // character by character.
                derivedValidName = "_RESV_";
                fValid = false;
            }
            else
            {
                StringBuilder sb;
                int pos = 0;
                // Names are limited to 32 characters; longer names are cut to 32 and marked
                // invalid.
                if (maxLength > 32)
                {
                    maxLength = 32;
                    sb = new StringBuilder(trimmedName.Substring(0, 32));
                    fValid = false;
                }
                else
                {
                    sb = new StringBuilder(trimmedName);
                }

                // Check first character for valid starting character in GARRETRA
                if (sb[pos] >= '0' && sb[pos] <= '9') // A GARRETRA Dataset member cannot begin with a digit (0-9)
                {
                    fValid = false;
                    sb[pos] = '_';
                    ++pos;
                }

                // Any character other than an ASCII letter, digit or underscore becomes an
                // underscore.
                while (pos < maxLength)
                {
                    if ((sb[pos] < 'A' || sb[pos] > 'Z') &&
                            (sb[pos] < 'a' || sb[pos] > 'z') &&
                            (sb[pos] < '0' || sb[pos] > '9') &&
                            (sb[pos] != '_'))
                    {
                        fValid = false;
                        sb[pos] = '_';
                    }
                    ++pos;
                }
                derivedValidName = sb.ToString();
            }
            return fValid;
        }
        #endregion
        #region Types

        public enum eType
        {
            Data,
            View
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// This function returns the parent Library of this Dataset.
        /// </summary>
        public Library Library
        {
            get
            {
                return (Library)m_Parent;
            }
        }

        /// <summary>
        /// This function returns the parent Server of this Dataset.
        /// </summary>
        public Server Server
        {
            get
            {
                return (Server)m_Parent.Parent;
            }
        }

        /// <summary>
        /// Specifies whether the dataset is a data set or an SQL view.
        /// </summary>
        public eType Type
        {
            get
            {
                return m_Type;
            }

            internal set
            {
                m_Type = value;
            }
        }

        /// <summary>
        /// Specifies whether the dataset is indexed or not.
        /// </summary>
        public bool IsIndexed
        {
            get
            {
                return m_fIndexed;
            }

            internal set
            {
                m_fIndexed = value;
            }
        }

        /// <summary>
        /// Specifies whether the dataset is part of a read-only library or not.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return ((Library)m_Parent).IsReadOnly;
            }
        }

        /// <summary>
        /// Returns the collection of columns within the dataset.
        /// </summary>
        public Collection Columns
        {
            get
            {
                // Double-checked creation: the volatile field and the second null check under the
                // lock make sure only one collection is created.
                if (m_Columns == null)
                {
                    lock (m_Sync) // Must lock on populate since population requires two separate calls (Populate and AddRange)
                    {
                        // Need this if to avoid race condition that can occur
                        // when fast forwarding/reversing through random folders
                        if (m_Columns == null)
                            m_Columns = new Collection("Columns", typeof(Column), null, this, eNodeType.Branch, false, false);
                    }
                }
                return m_Columns;
            }
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// This function forces the update of metadata about this dataset from the server.
        /// </summary>
        public override void Update()
        {
            // If m_Columns == null then it hasn't been populated so no need to populate it.
            if (m_Columns != null)
            {
                lock (m_Sync)
                {
                    // Dropping the collection makes the next Columns access build it again from
                    // the server.
                    m_Columns = null;
                }
            }
            base.Update();
        }

        #endregion
        #region Internal Functions

        internal bool PopulateColumns(Collection collection)
        {
            GARRETRAWorkspace ws = Server.GetWorkspace();
            OleDbConnection oleConn = new OleDbConnection("Provider=garretra.iomprovider.1; GARRETRA Workspace ID=" + ws.ID);
            Library library = m_Parent as Library;
            // The library must be assigned in this workspace before its columns can be queried.
            try
            {
                library.Assign(ws);
            }
            catch
            {
                Server.ReturnWorkspace(ws);
                throw;
            }
            try
            {
                oleConn.Open(); // only connection needed as we are only pulling metadata
                // open the reader for the columns
                string selectString = "select * from sashelp.vcolumn where libname='{0}' and memname={1}";
                // The member name is quoted, while the libref is inserted as it is.
                string command = String.Format(CultureInfo.InvariantCulture, selectString, Library.Libref, UtilityFunctions.QuoteString(m_Name, '\''));
                OleDbCommand oleCmd = new OleDbCommand(command, oleConn);
                OleDbDataReader dr = oleCmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection); // close conn when reader is closed
                try
                {
                    while (dr.Read())
                    {
                        Column column = new Column(dr["name"].ToString(), this,
                            dr["type"].ToString(), dr["length"].ToString(), dr["format"].ToString(), dr["informat"].ToString(), dr["label"].ToString(),
                            Convert.ToInt32(dr["varnum"], CultureInfo.InvariantCulture), Convert.ToInt32(dr["sortedby"], CultureInfo.InvariantCulture));
                        collection.Add(dr["name"].ToString(), column);
                    }
                }
                finally
                {
                    dr.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure is wrapped as a GARRETRA operation error, and the workspace is still
                // returned to the pool.
                throw new SDSException(eErrorCode.GARRETRAOperation, ex);
            }
            finally
            {
                oleConn.Close();    // Must close to dispose of OLEDB connection immediately
                Server.ReturnWorkspace(ws);
            }

            return true;
        }
        #endregion
        #region Private Members
        private bool m_fIndexed;
        private eType m_Type;
        private volatile Collection m_Columns = null;
        private object m_Sync = new object();    // Used to enclose populating m_Columns
        #endregion
    }
}
