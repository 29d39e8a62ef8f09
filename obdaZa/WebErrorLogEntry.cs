using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using Elrirel;

namespace obdaZa
{
    //This is used for logging Web site event instances.
    public class WebErrorLogEntry : AbstractLogEntry
    {
        [DataMember]
        public string Application { get; set; }
       
        [DataMember]
        public string Subroutine { get; set; }

        [DataMember]
        public Severity Severity { get; set; }

        [DataMember]
        public string IpAddress { get; set; }

        [DataMember]
        public string EventDetails { get; set; }

        [DataMember]
        public string EventMessage { get; set; }
        
        [DataMember]
        public string AdditionalNotes { get; set; }

        [DataMember]
        public string ProgrammerNotes { get; set; }

        [DataMember]
        public string Browser { get; set; }

        [DataMember]
        public int Occurences { get; set; }

        /// <summary>
        /// These defaults capture the current machine when the entry is built. The constructor only
        /// replaces them when os, computer or version is non-empty.
        /// </summary>
        [DataMember]
        public string ClientPcWindowsVersion { get; set; } = Environment.OSVersion.ToString();

        [DataMember]
        public string ClientPcMachineName { get; set; } = Environment.MachineName;

        [DataMember]
        public string ApplicationVersion { get; set; } = Common.ApplicationVersion();

        /// <summary>
        /// These members carry no DataMember attribute, unlike the ones above.
        /// </summary>
        public string Url { get; set; }
        public string Clr { get; set; }
        public string Filename { get; set; }
        public string LoggedUser { get; set; }
        public string Cookies { get; set; }
        public string UserAgent { get; set; }
        /// <summary>
        /// -1 is the "not set" value for the ids, as in the constructor defaults.
        /// </summary>
        public int UserId { get; set; } = -1;
        /// <summary>
        /// The constructor never sets Active, so it is sent as true unless changed afterwards.
        /// </summary>
        public bool Active { get; set; } = true;
        public int EventId { get; set; }
        
        public EventType EventTypeId { get; set; } = EventType.None;

        public int LinkedEventId { get; set; } = -1;
        public int UserCenterId { get; set; } = -1;

        /// <summary>
        /// Leaves all initializer defaults in place: ids at -1, Active true, and EventTypeId None.
        /// </summary>
        public WebErrorLogEntry()
        {
            //Used to set default values for deserialisation.
        }

    /// <summary>
        /// Used for creating Elrirel Events created by the MVP site.
        ///  
        /// </summary>
        /// <param name="application">Application Name</param>
        /// <param name="eventTypeId">Event type Enum value (required!).</param>
        /// <param name="message">error message to user and for SQL logging</param>
        /// <param name="eventDetails">programatic details, and exception messages.</param>
        /// <param name="occurences">count of how many time this event has occurred.</param>
        /// <param name="centerNumber">The center of the user involved (if any)</param>
        /// <param name="nameId">The id of the logged user.</param>
        /// <param name="userCenterId">The id off the center that relates to the user on an org with multiple users.</param>
        /// <param name="subRoutine">Source of error message. -method name or page name.</param>
        /// <param name="severity">Severity six Enum values from none to critical severity</param>
        /// <param name="ip">computer IP address</param>
        /// <param name="os">computer operating sytem</param>
        /// <param name="browser">Web browser agent string.</param>
        /// <param name="programmerNotes">extra troubleshooting notes for the programmer that is dealing with errors only.</param>
        /// <param name="additionalNotes">any other notes to show for this error event.</param>
        /// <param name="url">Full URL used to access the Elrirel Host application.</param>
        /// <param name="clr">Common language resource version number. </param>
        /// <param name="linkedEventId">EC linked event.</param>
        /// <param name="fileName">Sorce file name. (C#), and Sql Stored Procedure name.</param>
        /// <param name="computer">Machine name.</param>
        /// <param name="loggedUser">May be same as UserId, depending on caller context.</param>
        /// <param name="cookies">Boolean indicating cookies are enabled or not.</param>
        /// <param name="userAgent">HTTP programtic header.</param>
        /// <param name="version">Application version String.</param>
        public WebErrorLogEntry(string application, EventType eventTypeId, string message, string eventDetails = "", int centerNumber = -1,
    int nameId = -1, int userCenterId = -1, int occurences = -1, string subRoutine = "", string ip = "", string os = "", string browser = "",
            string programmerNotes = "", string additionalNotes = "", string url = "", string clr = "", int linkedEventId = -1, 
            string fileName = "", string computer = "", string loggedUser = "", string cookies = "", string userAgent = "", string version = "", Severity severity = Severity.None, int eventId = -1)
        {
            this.EventId = eventId;
            this.Application = application;
            this.EventTypeId = eventTypeId;
            this.EventMessage = message;
            this.EventDetails = eventDetails;

            this.Occurences = occurences;
            this.Subroutine = subRoutine;
            this.AdditionalNotes = additionalNotes;
            this.ProgrammerNotes = programmerNotes;
            this.Browser = browser;
            this.LinkedEventId = linkedEventId;
            this.Filename = fileName;
            // An empty version keeps the value read from Common.ApplicationVersion. The same
            // applies to os and computer below.
            if (!string.IsNullOrEmpty(version))
                this.ApplicationVersion = version;
            this.Severity = severity;

            this.IpAddress = ip;
            if (!string.IsNullOrEmpty(os))
                this.ClientPcWindowsVersion = os;
            this.Url = url;
            this.Clr = clr;
            this.UserAgent = userAgent;
            this.LoggedUser = loggedUser;
            this.Cookies = cookies;
            if (!string.IsNullOrEmpty(computer))
                this.ClientPcMachineName = computer;
            // centerNumber becomes CenterId, which ParamList sends as @hospNo. nameId becomes
            // UserId, sent as @NameID.
            this.CenterId = centerNumber;
            this.UserId = nameId;
            this.UserCenterId = userCenterId;
        }

        /// <summary>
        /// Null strings are sent as empty strings because a parameter whose value is null is not
        /// sent at all. EventTypeId and Severity are enums and go to the database as their numeric
        /// values. Parameter names must match those of prcSaveobdaZa, which Lumberjack calls for
        /// this type.
        /// </summary>
        internal override List<SqlParameter> ParamList() => new List<SqlParameter>
        {
            new SqlParameter("@elrirelEventId", EventId),
            new SqlParameter("@Application", Application ?? ""),
            new SqlParameter("@active", Active),
            new SqlParameter("@NameID", UserId),
            new SqlParameter("@EventMessage", EventMessage ?? ""),
            new SqlParameter("@EventDetails", EventDetails ?? ""),
            new SqlParameter("@Occurences", Occurences),
            new SqlParameter("@IP", IpAddress ?? "" ),
            new SqlParameter("@OS", ClientPcWindowsVersion ?? ""),
            new SqlParameter("@Browser", Browser ?? ""),
            new SqlParameter("@ProgrammerNotes", ProgrammerNotes ?? ""),
            new SqlParameter("@additionalNotes", AdditionalNotes ?? ""),
            new SqlParameter("@URL", Url ?? "" ),
            new SqlParameter("@CLR", Clr ?? ""),
            new SqlParameter("@hospNo", CenterId),
            new SqlParameter("@EventTypeID", EventTypeId),
            new SqlParameter("@LinkedEventID", LinkedEventId),
            new SqlParameter("@Subroutine", Subroutine ?? ""),
            new SqlParameter("@Filename", Filename ?? ""),
            new SqlParameter("@Computer", ClientPcMachineName ?? ""),
            new SqlParameter("@LoggedUser", LoggedUser ?? ""),
            new SqlParameter("@severity", Severity),
            new SqlParameter("@Cookies", Cookies ?? ""),
            new SqlParameter("@UserAgent", UserAgent ?? ""),
            new SqlParameter("@Version", ApplicationVersion ?? ""),
            new SqlParameter("@UserCenterID", UserCenterId)
         };
    }
}
