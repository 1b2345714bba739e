using GARRETRA.EC.Directory.Metadata;
using GARRETRA.EC.Utilities;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.IO;

namespace GARRETRA.EC.Directory.Model
{
    public class Action : Base
    {
        private static readonly log4net.ILog s_Logger = log4net.LogManager.
            GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /**
         * Keeps either Features or Tasks.
        */
        private static Dictionary<string, bool> s_AuthMap = null;

        /**
         * Used to ensure that concurrent access to the same list results in
         * a uniform view.
        */
        private static object s_SyncRoot = new object();

        /**
         * Keeps track of feature lockdown protection.
        */
        private static eState s_Status = eState.Uninitialized;

        /**
         * The broker that signed in last; its Dispose sets it back to null. Init loads its
         * repository's actions.
        */
        internal static Broker s_Broker;

        /**
         * Here are some known task ids.
        */
        public enum eProgID
        {
            OpenSourceLocalComputer,
            OpenSourceServerFiles,
            OpenSourceExchange,
            OpenSourceOLEDB,
            OpenSourceODBC,
            OpenSourceServerOLAP,
            SaveSourceLocalComputer,
            SaveSourceServerFiles,
            CopyPasteServerContent,
            CreateModifyAdvanceQuery,
            CreateModifyStoredProcess,
            CreateModifyScheduledProject,
            CreateModifyQueryJoinCapability,
            AllowPublishing,
            CreateModifyDistributeEmailRecipient,
            ModifyProjectServer,
            ModifyOutputData,
            ModifyOptionsSecurity,
            ModifyOptionsEmail,
            CreateModifyGARRETRAProgram,
            ModifyOptions,
            ModifyOptionsPerformance,
            ModifyTaskCustomCode,
            AccessGARRETRATechnicalSupport,
            ModifyStyles,
            UseEGExplorer,
            AccessUnregisteredCustomTasks,
            AccessProjectMaintenance,
            CreateModifyAppendTables,
            EditDataSets,
            SaveToGARRETRAFolder,
            AnalyzeProgramForFlow,
            AnalyzeProgramForGrid
        }
        private enum eState
        {
            Uninitialized,
            Enabled,
            Disabled
        }

        public enum eType
        {
             Feature,
             Task
        }
        /// <summary>
        /// Clear AuthAction's cache. It either clears tasks or features, depending
        /// on the one currently being retrieved.
        /// </summary>
        public static void Clear()
        {
            // Clear puts the state back to Uninitialized, so the next check runs Init again; the
            // constructor recreates the map when the next Action is built.
            lock (s_SyncRoot)
            {
                if (s_AuthMap != null)
                {
                    s_AuthMap.Clear();
                }
                s_AuthMap = null;
                s_Status = eState.Uninitialized;
            }
        }

        public override string ToXML()
        {
            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            xw.Formatting = Formatting.None;
            xw.WriteStartElement("Action");
            xw.WriteElementString("Name", m_Name);
            xw.WriteElementString("Description", m_Description);
            xw.WriteElementString("ProgID", ProgID);
            xw.WriteElementString("Type", this.ActionType.ToString());
            if (m_ID != null)
            {
                xw.WriteElementString("ID", m_ID);
            }
            xw.WriteEndElement();
            return sw.ToString();
        }

        public override void Update()
        {
            this.m_Broker.PutObject(this.GetType(), this.ToXML());
            base.Update();
        }

        /// <summary>
        /// Determines whether the action has been authorized by comparing
        /// the progID against the authorized actions. If no actions are
        /// returned by the repository, then this lockdown feature is turned
        /// off.
        /// </summary>
        /// <param name="progID">
        /// Particular unique identifier to perform a lookup. This progID
        /// identifier can actually refer to Features or Tasks (i.e. methods).
        /// </param>
        internal static bool IsAuthorized(string progID)
        {
            lock (s_SyncRoot)
            {
                // When lockdown is off, every ProgID is allowed; it is on only after at least one
                // Action has been built since the last Clear.
                if (!AuthorizationEnabled)
                {
                    return true;
                }
                if (s_AuthMap.ContainsKey(progID))
                {
                    return s_AuthMap[progID];
                }
                // An unknown ProgID is allowed rather than denied.
                return true;    // Shouldn't happen. This is set in AuthorizationEnabled.
            }
        }
        
        internal static bool IsAuthorized(eProgID progID)
        {
            return Action.IsAuthorized(progID.ToString());
        }

        #region Constructors

        internal Action()
        {
        }

        internal Action(String xmlStr, Base parent)
            : base(xmlStr, parent, eNodeType.Leaf)
        {
            // Building the first Action turns lockdown on, so the state depends on whether any
            // action definitions have been loaded.
            lock (s_SyncRoot)
            {
                if (s_AuthMap == null)
                {
                    s_AuthMap = new Dictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);
                    s_Status = eState.Enabled;
                }

                // A missing Authorized element leaves the action not authorized.
                bool fAuthorized = false;
                string fieldName = null;
                try
                {
                    // The definition's last child is taken as the object element; an element with
                    // no text throws at FirstChild, and the error is rethrown with the source XML
                    // and field name attached.
                    XmlNodeList nl = m_XML.LastChild.ChildNodes;
                    foreach(XmlNode n in nl)
                    {
                        fieldName = n.Name;
                        switch(fieldName)
                        {
                            case "ProgID":
                                this.ProgID = n.FirstChild.Value;
                                break;
                            case "Type":
                                // The type is parsed without regard to case, and any value other
                                // than Feature or Task fails.
                                this.ActionType = (eType)Enum.Parse(typeof(eType), n.FirstChild.Value, true);
                                break;
                            case "Authorized":
                                fAuthorized = Convert.ToBoolean(n.FirstChild.Value);
                                break;
                            case "Category":
                                this.Category = n.FirstChild.Value;
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    SDSException sds = new SDSException(eErrorCode.XMLParse, e);
                    sds.Data["xmlStr"] = xmlStr;
                    sds.Data["fieldName"] = fieldName;
                    throw sds;
                }

                if (string.IsNullOrEmpty(ProgID))
                {
                    s_Logger.Warn(string.Format("Null or empty progID for Action {0}", m_Name));
                }
                else
                {
                    s_AuthMap[ProgID] = fAuthorized;
                }
            }
            // The parsed XML is released after construction, so later code must rely on the copied
            // properties.
            m_XML = null;
        }

        #endregion Constructors

        #region Properties

        public string ProgID
        {
            get;
            private set;
        }

        public eType ActionType
        {
            get;
            private set;
        }

        public bool Authorized
        {
            get { return IsAuthorized(ProgID); }
        }

        public string Category
        {
            get;
            private set;
        }

        /// <summary>
        /// Ensures the Authorization Map has been initialized and return the status
        /// of lockdown policy.
        /// </summary>
        public static bool AuthorizationEnabled
        {
            get
            {
                lock(s_SyncRoot)
                {
                    // Init loads the actions once; Clear makes the next check load them again.
                    if (s_Status == eState.Uninitialized) 
                    {
                        Init();
                    }

                    return s_Status == eState.Enabled;
                }
            }
        }

        /// <summary>
        /// Ensures the Authorization Map has been initialized.
        /// </summary>
        public static Dictionary<string, bool> AllActions
        {
            get
            {
                lock (s_SyncRoot)
                {
                    if (s_Status == eState.Uninitialized)
                    {
                        Init();
                    }

                    // The shared map itself is returned, not a copy; it can be null, and callers
                    // that change it do so outside the lock.
                    return s_AuthMap;
                }
            }
        }
        #endregion

        //------------------------------------------------------------------------
        #region Private Methods

        private static void Init()
        {
            // Each action of the broker's software component is built by the constructor, which
            // fills the map and turns lockdown on; when the repository returns none, it is off.
            // With no signed-in broker nothing loads and the state stays Uninitialized, so the
            // check answers off and the first check after the next sign-in loads.
            if (s_Broker == null) return;
            new Collection(Strings.Actions, typeof(Action), s_Broker.SoftwareComponent, s_Broker.Root, eNodeType.Branch, true, false);
            if (s_Status == eState.Uninitialized)
                s_Status = eState.Disabled;
        }
        #endregion Private Methods
    }
}
