/*
 * Models one logged event and persists it through stored procedures. Construction takes a snapshot
 * of the environment. Inside a web request it takes the client address, platform, user agent, URL,
 * cookies and ids decoded from the forms authentication ticket; outside one it takes the host
 * address, OS and Windows user. Public setters mark the object dirty, and Save writes only while
 * it is dirty, keeping the returned id for a new event. Loading, either by id or from a DataRow
 * supplied by ElrirelEvents, fills the fields directly and clears the dirty flag. RecordEvent
 * combines construction, overrides and Save into one inline call.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Web;
using System.Web.Security;
using Elrirel;
using obdaZa;

namespace obdaZa {
    /// <summary>
    /// The constructor is private, so instances come only from the static factories, and every
    /// event starts with the environment snapshot.
    /// </summary>
    public class ElrirelEvent {
        /// <summary>
        /// Set by the constructor and by every setter, and cleared by LoadData and by a successful
        /// Save. While it is false, Save returns without touching the database.
        /// </summary>
        private bool _isDirty;

        private ElrirelEvent() {
            Version v = Environment.Version;
            if (v != null) {
                // The build number is skipped: a runtime version 4.0.30319.1000 becomes
                // "4.0.1000".
                _clr = v.Major + "." + v.Minor + "." + v.MinorRevision;
            }

            // HttpContext.Current is null outside an ASP.NET request, so the else branch falls
            // back to machine-level values.
            if (HttpContext.Current != null)
            {
                _ip = HttpContext.Current.Request.UserHostAddress;
                _os = HttpContext.Current.Request.Browser.Platform;
                _userAgent = HttpContext.Current.Request.UserAgent;
                _url = HttpContext.Current.Request.Url.AbsoluteUri;
                // LogonUserIdentity is the Windows identity of the request. Its name is taken only
                // for authenticated requests; otherwise _loggedUser keeps its empty initial value.
                if (HttpContext.Current.Request.IsAuthenticated && HttpContext.Current.Request.LogonUserIdentity != null) {
                    _loggedUser = HttpContext.Current.Request.LogonUserIdentity.Name;
                }

                HttpCookieCollection cookies = HttpContext.Current.Request.Cookies;
                // Each cookie appends one line of the form ~name|value|expires, so three cookies
                // give three lines, each starting with a tilde.
                _cookies = string.Empty;
                CookieData cookieData = null;
                for (int i = 0; i < cookies.Count; i++) {
                    HttpCookie cookie = cookies[i];
                    if (cookie != null) {

                        // The forms authentication cookie is stored as [hidden] in this text,
                        // while its real value is still decrypted below to read the user data.
                        string cookieValue = cookie.Name == FormsAuthentication.FormsCookieName ? "[hidden]" : cookie.Value;
                        _cookies += "~" + cookie.Name + "|" + cookieValue + "|" + cookie.Expires + Environment.NewLine;
                        if (cookie.Name == FormsAuthentication.FormsCookieName)
                        {
                            FormsAuthenticationTicket ticket = null;
                            try {
                                ticket = FormsAuthentication.Decrypt(cookie.Value);
                            } catch (Exception) {
                                // a malformed or stale cookie carries no user data
                            }
                            // If more than one cookie carries the forms name, the last one that
                            // decrypts supplies cookieData.
                            if (ticket != null) {
                                cookieData = new CookieData(ticket.UserData);
                            }
                        }
                    }
                }

                // The three ids come only from an authenticated request that has a decryptable
                // ticket; in every other case they stay at -1.
                if (HttpContext.Current.Request.IsAuthenticated && cookieData != null) {
                    _nameId = cookieData.NameId;
                    _centerId = cookieData.CenterId;
                    _userCenterId = cookieData.UserCenterId;
                }

            } else {
                // Takes the first address that the DNS lookup returns for this machine's own host
                // name.
                _ip = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList[0].ToString();
                _os = Environment.OSVersion.VersionString;
                if (!string.IsNullOrEmpty(Environment.UserDomainName)) {
                    _loggedUser = Environment.UserDomainName + @"\";
                }
                _loggedUser += Environment.UserName;
            }

            // Machine name and assembly identity are captured in both branches. RecordEvent later
            // overwrites Application with its own argument.
            _computer = Environment.MachineName;
            // New events start dirty, so Save writes them even if no setter is ever called.
            _isDirty = true;
            // FullName holds the name, version, culture and public key token of the assembly that
            // contains this class.
            _application = GetType().Assembly.GetName().FullName;
        }

        public bool IsDirty {
            get { return _isDirty; }
        }

        public string UserAgent {
            get { return _userAgent; }
            set {
                _userAgent = value;
                _isDirty = true;
            }
        }

        public Severity Severity {
            get { return _severity; }
            set {
                _severity = value;
                _isDirty = true;
            }
        }

        // holds the connection string. this is lazy loaded so if you haven't assigned it by the time you need it it will do that automatically
        private static string _connectionString = string.Empty;
        /// <summary>
        /// Static, so one value is shared by every event and by ElrirelEvents. Assigning null or an
        /// empty string makes the next read look up the EventConnectionString setting again.
        /// </summary>
        public static string ConnectionString {
            get {
                if (string.IsNullOrEmpty(_connectionString)) {
                    _connectionString = Common.LookupConnectionString("EventConnectionString");
                }
                return _connectionString;
            }
            set {
                _connectionString = value;
            }
        }

        /// <summary>
        /// -1 marks an event that has not been saved yet. Save replaces it with the id the stored
        /// procedure returns, and after a fetch GetElrirelEvent(int) treats -1 as not found.
        /// </summary>
        public int EventId { get; set; } = -1;

        public bool IsNew {
            get { return EventId == -1; }
        }

        /// <summary>
        /// Created and Updated are assigned only here and in LoadData, and Save does not send them,
        /// so for a new event they hold the construction time.
        /// </summary>
        public DateTime Created { get; private set; } = DateTime.Now;

        public DateTime Updated { get; private set; } = DateTime.Now;

        private string _application;
        public string Application {
            get { return _application; }
            set {
                _application = value;
                _isDirty = true;
            }
        }

        /// <summary>
        /// Fields use -1, an empty string or None as their unset markers. RecordEvent relies on the
        /// same markers when deciding which arguments to apply, and LoadData relies on them for
        /// null columns.
        /// </summary>
        private bool _active;
        private string _browser = string.Empty;
        private string _clr = string.Empty;
        private int _centerId = -1;
        private string _computer;
        private string _cookies = string.Empty;
        private int _nameId = -1;
        private int _userCenterId = -1;
        private string _eventDetails = string.Empty;
        private EventType _eventTypeId = EventType.None;
        private string _eventMessage = string.Empty;
        private string _fileName = string.Empty;
        private string _ip;
        private int _linkedEventId = -1;
        private string _loggedUser = string.Empty;
        private int _occurences = -1;
        private string _os;
        private string _programmerNotes = string.Empty;
        private string _additionalNotes = string.Empty;
        private string _subroutine = string.Empty;
        private string _url = string.Empty;
        private string _userAgent = string.Empty;
        private string _version = string.Empty;
        private Severity _severity = Severity.None;

        public string Browser {
            get { return _browser; }
            set {
                _browser = value;
                _isDirty = true;
            }
        }

        public string URL {
            get { return _url; }
            set {
                _url = value;
                _isDirty = true;
            }
        }

        public string CLR {
            get { return _clr; }
            set {
                _clr = value;
                _isDirty = true;
            }
        }

        public bool Active {
            get { return _active; }
            set {
                _active = value;
                _isDirty = true;
            }
        }

        public int NameId {
            get { return _nameId; }
            set {
                _nameId = value;
                _isDirty = true;
            }
        }

        public int UserCenterId {
            get { return _userCenterId; }
            set {
                _userCenterId = value;
                _isDirty = true;
            }
        }

        public string EventMessage {
            get { return _eventMessage; }
            set {
                _eventMessage = value;
                _isDirty = true;
            }
        }

        public string EventDetails {
            get { return _eventDetails; }
            set {
                _eventDetails = value;
                _isDirty = true;
            }
        }

        public int Occurences {
            get { return _occurences; }
            set {
                _occurences = value;
                _isDirty = true;
            }
        }

        public string IP {
            get { return _ip; }
            set {
                _ip = value;
                _isDirty = true;
            }
        }

        public string OS {
            get { return _os; }
            set {
                _os = value;
                _isDirty = true;
            }
        }

        public string ProgrammerNotes {
            get { return _programmerNotes; }
            set {
                _programmerNotes = value;
                _isDirty = true;
            }
        }

        public string AdditionalNotes {
            get { return _additionalNotes; }
            set {
                _additionalNotes = value;
                _isDirty = true;
            }
        }

        public int CenterId {
            get { return _centerId; }
            set {
                _centerId = value;
                _isDirty = true;
            }
        }

        public EventType EventTypeId {
            get { return _eventTypeId; }
            set {
                _eventTypeId = value;
                _isDirty = true;
            }
        }

        public int LinkedEventId {
            get { return _linkedEventId; }
            set {
                _linkedEventId = value;
                _isDirty = true;
            }
        }

        public string SubRoutine {
            get { return _subroutine; }
            set {
                _subroutine = value;
                _isDirty = true;
            }
        }

        public string FileName {
            get { return _fileName; }
            set {
                _fileName = value;
                _isDirty = true;
            }
        }

        public string Computer {
            get { return _computer; }
            set {
                _computer = value;
                _isDirty = true;
            }
        }

        public string LoggedUser {
            get { return _loggedUser; }
            set {
                _loggedUser = value;
                _isDirty = true;
            }
        }

        public string Version {
            get { return _version; }
            set {
                _version = value;
                _isDirty = true;
            }
        }

        public string Cookies {
            get { return _cookies; }
            set {
                _cookies = value;
                _isDirty = true;
            }
        }

        /// <summary>
        /// This is a static method intended to be called inline to log events
        /// </summary>
        public static void RecordEvent(string application, EventType eventTypeId, string message, string eventDetails = "",
            int centerNumber = -1, int nameId = -1, int userCenterId = -1, int occurences = -1, string subRoutine = "", string ip = "", string os = "", string browser = "", string programmerNotes = "", string additionalNotes = "",
            string url = "",
            string clr = "", int linkedEventId = -1, string fileName = "",
            string computer = "", string loggedUser = "", string cookies = "",
            string userAgent = "",
            string version = "", Severity severity = Severity.None, int eventId = -1) {
            // Object initializer setters run after the constructor, so these values always replace
            // what it captured, including Application and Browser, even when the arguments are
            // empty.
            ElrirelEvent newEvent = new ElrirelEvent {
                EventId = eventId,
                Application = application,
                EventTypeId = eventTypeId,
                EventMessage = message,
                EventDetails = eventDetails,
                Occurences = occurences,
                SubRoutine = subRoutine,
                AdditionalNotes = additionalNotes,
                ProgrammerNotes = programmerNotes,
                Browser = browser,
                LinkedEventId = linkedEventId,
                FileName = fileName,
                Version = version,
                Severity = severity
            };

            // For environment fields, an empty argument keeps the value the constructor captured.
            // For example, passing ip "" inside a web request stores that request's client
            // address.
            if (ip != "") {
                newEvent.IP = ip;
            }
            if (os != "") {
                newEvent.OS = os;
            }
            if (url != "") {
                newEvent.URL = url;
            }
            if (clr != "") {
                newEvent.CLR = clr;
            }
            if (userAgent != "") {
                newEvent.UserAgent = userAgent;
            }
            if (loggedUser != "") {
                newEvent.LoggedUser = loggedUser;
            }
            if (cookies != "") {
                newEvent.Cookies = cookies;
            }

            if (computer != "") {
                newEvent.Computer = computer;
            }

            // -1 likewise keeps the ids decoded from the forms ticket, which themselves default to
            // -1 when there is no ticket.
            if (centerNumber != -1) {
                newEvent.CenterId = centerNumber;
            }

            if (nameId != -1) {
                newEvent.NameId = nameId;
            }

            if (userCenterId != -1) {
                newEvent.UserCenterId = userCenterId;
            }
            // The event is dirty from construction, so Save always runs the stored procedure, and
            // any exception from it propagates out of RecordEvent.
            newEvent.Save();
        }

        /// <summary>
        /// Create a new event that doesn't exist
        /// </summary>
        public static ElrirelEvent CreateElrirelEvent() {
            // The returned event has EventId -1 and is dirty, so calling Save on it passes -1 as
            // the id and adopts the id that comes back.
            return new ElrirelEvent();
        }

      

        internal static ElrirelEvent GetElrirelEvent(DataRow dr) {
            // The constructor still takes the environment snapshot, but LoadData overwrites every
            // persisted field and clears the dirty flag, so the event saves again only after a
            // setter runs.
            ElrirelEvent elrirelEvent = new ElrirelEvent();
            elrirelEvent.LoadData(dr);
            return elrirelEvent;
        }

        /// <summary>
        /// Fetch a specific event, searched by id
        /// </summary>
        /// <param name="id"></param>
        /// <returns>ElrirelEvent that was searched for</returns>
        public static ElrirelEvent GetElrirelEvent(int id) {
            ElrirelEvent elrirelEvent = new ElrirelEvent();
            // FetchData leaves EventId at -1 when no row matches, and IsNew turns that into a null
            // result.
            elrirelEvent.FetchData(id);
            return elrirelEvent.IsNew ? null : elrirelEvent;
        }

        /// <summary>
        /// Build a StringBuilder containing all relevant information from a standard exception
        /// </summary>
        /// <param name="e">Base Exception</param>
        /// <param name="additionalInfo">Additional information, included in the body of the exception string first</param>
        /// <returns>A StringBuilder that can be set in as the Elrirel Event Details, or placed elsewhere</returns>
        public static StringBuilder BuildErrorMessage(Exception e, NameValueCollection additionalInfo) {
            // With additionalInfo holding Page=Home, the text is a line break, General
            // Information, an empty line, Additional Info:, Page: Home, an empty line, Exception
            // Information, and the message on the next line.
            StringBuilder sb = new StringBuilder();
            if (additionalInfo != null) {
                sb.AppendFormat("{0}General Information{0}", Environment.NewLine);
                sb.Append(string.Format("{0}Additional Info:", Environment.NewLine));
                // NameValueCollection.Get joins multiple values of one key with commas.
                foreach (string key in additionalInfo) {
                    sb.Append(string.Format("{0}{1}: {2}", Environment.NewLine, key, additionalInfo.Get(key)));
                }
            }
            // Only e.Message is included; the stack trace and inner exceptions are not appended. A
            // null e throws here because Message is read directly.
            sb.AppendFormat("{0}{0}Exception Information{0}{1}", Environment.NewLine, e.Message);
            return sb;
        }

        public void Save() {
            // Nothing has changed since the last load or save, so no connection is opened.
            if (!IsDirty) {
                return;
            }

            SqlConnection conn = Common.TryCreateConnection(ConnectionString);
            try {
                // There are 26 slots, one per persisted field. The array length and the indexes
                // must stay in step when a field is added, or a slot stays null.
                SqlParameter[] myParameters = new SqlParameter[26];
                myParameters[0] = new SqlParameter("@Application", Application);
                myParameters[1] = new SqlParameter("@active", Active);
                myParameters[2] = new SqlParameter("@NameID", NameId);
                myParameters[3] = new SqlParameter("@EventMessage", EventMessage);
                myParameters[4] = new SqlParameter("@EventDetails", EventDetails);
                myParameters[5] = new SqlParameter("@Occurences", Occurences);
                myParameters[6] = new SqlParameter("@IP", IP);
                myParameters[7] = new SqlParameter("@OS", OS);
                myParameters[8] = new SqlParameter("@Browser", Browser);
                myParameters[9] = new SqlParameter("@ProgrammerNotes", ProgrammerNotes);
                myParameters[10] = new SqlParameter("@AdditionalNotes", AdditionalNotes);
                myParameters[11] = new SqlParameter("@URL", URL);
                myParameters[12] = new SqlParameter("@CLR", CLR);
                // CenterId is sent as @hospNo, which matches the hospNo column that LoadData reads
                // back.
                myParameters[13] = new SqlParameter("@hospNo", CenterId);
                myParameters[14] = new SqlParameter("@EventTypeID", EventTypeId);
                myParameters[15] = new SqlParameter("@LinkedEventID", LinkedEventId);
                myParameters[16] = new SqlParameter("@Subroutine", SubRoutine);
                myParameters[17] = new SqlParameter("@Filename", FileName);
                myParameters[18] = new SqlParameter("@Computer", Computer);
                myParameters[19] = new SqlParameter("@LoggedUser", LoggedUser);
                // Unsaved events pass -1 here, and only in that case is the returned scalar
                // adopted as the id.
                myParameters[20] = new SqlParameter("@elrirelEventid", EventId);
                myParameters[21] = new SqlParameter("@Severity", Severity);
                myParameters[22] = new SqlParameter("@cookies", Cookies);
                myParameters[23] = new SqlParameter("@UserAgent", UserAgent);
                myParameters[24] = new SqlParameter("@Version", Version);
                myParameters[25] = new SqlParameter("@UserCenterID", UserCenterId);



                // The scalar result is unboxed directly to int, so the procedure must return an
                // int value.
                int returnid = (int) Common.StoredProcedure(conn, "prcSaveobdaZa", CallType.Scalar, myParameters);
                if (EventId == -1) {
                    EventId = returnid;
                }
            } catch (Exception e) {

                // Any failure is rethrown with the original exception as InnerException, and
                // _isDirty stays true, so a later Save tries again.
                throw new Exception("This ain't workin' none", e);
            }


            // for now, because I'm not sure how important it is to set things like this
            _isDirty = false;
          
        }

        /// <summary>
        /// Writes the fields directly instead of going through the setters, so the dirty flag,
        /// cleared first, stays false. Every column name must exist in the row, or the DataRow
        /// indexer throws.
        /// </summary>
        private void LoadData(DataRow dr) {
            _isDirty = false;
            // Each value is unboxed with a cast, so the fallback passed to Common.Nz must match
            // the column's type: -1 for ints, "" for strings and the current time for dates.
            EventId = (int) Common.Nz(dr["elrirelEventId"], -1);
            _application = (string) Common.Nz(dr["Application"], "");
            Created = (DateTime) Common.Nz(dr["Created"], DateTime.Now);
            Updated = (DateTime) Common.Nz(dr["Updated"], DateTime.Now);
            _active = (bool) Common.Nz(dr["active"], false);
            _nameId = (int) Common.Nz(dr["NameID"], -1);
            _userCenterId = (int)Common.Nz(dr["UserCenterID"], -1);
            _eventMessage = (string) Common.Nz(dr["EventMessage"], "");
            _eventDetails = (string) Common.Nz(dr["EventDetails"], "");
            _occurences = (int) Common.Nz(dr["Occurences"], -1);
            _ip = (string) Common.Nz(dr["IP"], "");
            _os = (string) Common.Nz(dr["OS"], "");
            _browser = (string) Common.Nz(dr["Browser"], "");
            _programmerNotes = (string) Common.Nz(dr["ProgrammerNotes"], "");
            _additionalNotes = (string) Common.Nz(dr["AdditionalNotes"], "");
            _url = (string) Common.Nz(dr["URL"], "");
            _clr = (string) Common.Nz(dr["CLR"], "");
            _centerId = (int) Common.Nz(dr["hospNo"], -1);
            // EventTypeID and Severity are cast from the stored value, so a stored int with no
            // matching member still casts, giving an unnamed enum value.
            _eventTypeId = (EventType) Common.Nz(dr["EventTypeID"], EventType.None);
            _linkedEventId = (int) Common.Nz(dr["LinkedEventID"], -1);
            _subroutine = (string) Common.Nz(dr["Subroutine"], "");
            _fileName = (string) Common.Nz(dr["Filename"], "");
            _computer = (string) Common.Nz(dr["Computer"], "");
            _loggedUser = (string) Common.Nz(dr["LoggedUser"], "");
            _severity = (Severity) Common.Nz(dr["Severity"], Severity.None);
            _cookies = (string) Common.Nz(dr["cookies"], "");
            _userAgent = (string) Common.Nz(dr["UserAgent"], "");
            _version = (string) Common.Nz(dr["Version"], "");


        }

        private void FetchData(int id) {
            int count = 0;
            try {
                // connect to the database 
                using (SqlConnection conn = new SqlConnection(ConnectionString)) {
                    // fetch this event from the database with elrirelEventID = id
                    using (DataTable dt = (DataTable) Common.StoredProcedure(conn, "prcGetobdaZa", CallType.Fill,
                        new SqlParameter("@elrirelEventID", id))) {
                        // there should only be one row because we are searching for a specific id
                        foreach (DataRow dr in dt.Rows) {
                            // Every returned row is loaded in turn. With duplicates, the last
                            // row's values are left in place when the count check below throws.
                            count++;
                            LoadData(dr);
                        }
                    }
                }
                // This exception is caught by the method's own catch and wrapped again, so callers
                // see it as the InnerException of "Event could not be loaded".
                if (count > 1) {
                    throw new Exception("Fetchdata returned " + count.ToString().Trim() + " rows where 1 row was expected");
                }
            } catch (Exception e) {
                throw new Exception("Event could not be loaded: ", e);
            }

        }
    }
}
