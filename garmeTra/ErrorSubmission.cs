/*
 * Carries a reported error together with server, client and application details, loaded from one
 * data record. Every nullable column passes through Nz with a typed fallback, and ErrorId is the
 * only field read directly. Created and DbGuid are turned into text here, so consumers see strings
 * rather than dates or GUIDs.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace garmeTra
{
    public class ErrorSubmission 
    {
        /// <summary>
        /// Excluded from data-contract serialization, so a serialized submission carries no error
        /// ID.
        /// </summary>
        [IgnoreDataMember]
        public int ErrorId { get; set; }
        public int CenterId { get; set; }
        public string DbGuid { get; set; }
        public string ErrorDetails { get; set; }
        public int ErrorCode { get; set; }
        public string ExceptionType { get; set; }
        /// <summary>
        /// Kept as text, formatted by LoadData.
        /// </summary>
        public string Created { get; set; }
        public bool TestMode { get; set; }
        public string SqlServerEdition { get; set; }
        public string SqlServerVersion { get; set; }
        public string SqlServerName { get; set; }
        public string SqlServerCollation { get; set; }
        public string DbCollationValue { get; set; }
        public string ClientPcWindowsVersion { get; set; }
        public string ClientPcMachineName { get; set; }
        public string ClientCulture { get; set; }
        public bool ActiveDirectoryMode { get; set; }
        public string Login { get; set; }
        public string ErrorMessage { get; set; }
        public string AdditionalNotes { get; set; }
        public string Application { get; set; }
        public string Subroutine { get; set; }
        public int Severity { get; set; }
        public string ApplicationVersion { get; set; }
        public int InfantId { get; set; }
        public int Count { get; set; }
        
        public int SqlErrorCode { get; set; }

        public string FriendlyMessage { get; set; }



        public void LoadData(IDataRecord dr)
        {
            // Read without a fallback, so a null ErrorId throws. Every other column tolerates
            // null.
            ErrorId = (int) dr["ErrorId"];
            CenterId = (int) Elrirel.Common.Nz(dr["CenterId"],0);
            // The GUID becomes its standard hyphenated text. A null column yields Guid.Empty's
            // text rather than null.
            DbGuid = Elrirel.Common.Nz(dr["DBGuid"],Guid.Empty).ToString();
            ErrorDetails = (string)Elrirel.Common.Nz(dr["ErrorDetails"],"");
            ErrorCode = (int)Elrirel.Common.Nz(dr["ErrorCode"], 0);
            ExceptionType = (string)Elrirel.Common.Nz(dr["ExceptionType"],"");
            // Formatted down to milliseconds, for example "2021-04-07 13:05:09.120". A null date
            // becomes DateTime.MinValue rendered the same way.
            Created = ((DateTime)Elrirel.Common.Nz(dr["Created"],DateTime.MinValue)).ToString("yyyy-MM-dd HH:mm:ss.fff");
            TestMode = (bool)Elrirel.Common.Nz(dr["TestMode"], false);
            SqlServerEdition = (string)Elrirel.Common.Nz(dr["SqlServerEdition"],"");
            SqlServerVersion = (string)Elrirel.Common.Nz(dr["SqlServerVersion"],"");
            SqlServerName = (string)Elrirel.Common.Nz(dr["SqlServerName"],"");
            SqlServerCollation = (string)Elrirel.Common.Nz(dr["SqlServerCollation"],"");
            DbCollationValue = (string)Elrirel.Common.Nz(dr["DbCollationValue"],"");
            ClientPcMachineName = (string)Elrirel.Common.Nz(dr["ClientPCMachineName"],"");
            ClientPcWindowsVersion = (string)Elrirel.Common.Nz(dr["ClientPCWindowsVersion"],"");
            ClientCulture = (string) Elrirel.Common.Nz(dr["ClientCulture"],"");
            // The fallback here is true, the opposite of TestMode's false.
            ActiveDirectoryMode = (bool)Elrirel.Common.Nz(dr["ActiveDirectoryMode"], true);
            Login = (string)Elrirel.Common.Nz(dr["Login"], "");
            ErrorMessage = (string)Elrirel.Common.Nz(dr["ErrorMessage"], "");
            AdditionalNotes = (string)Elrirel.Common.Nz(dr["AdditionalNotes"], "");
            Application = (string)Elrirel.Common.Nz(dr["Application"], "");
            Subroutine = (string)Elrirel.Common.Nz(dr["Subroutine"], "");
            // Severity is read as int here, so the column must be int. ApplicationErrorMessage
            // reads a Severity column as byte.
            Severity = (int)Elrirel.Common.Nz(dr["Severity"], 0);
            ApplicationVersion = (string)Elrirel.Common.Nz(dr["ApplicationVersion"], "");
            InfantId = (int)Elrirel.Common.Nz(dr["InfantId"], 0);
            // Count comes from the ErrorCount column, not a column named Count.
            Count = (int)Elrirel.Common.Nz(dr["ErrorCount"], 0);
            SqlErrorCode = (int) Elrirel.Common.Nz(dr["SqlErrorCode"], 0);
            FriendlyMessage = (string)Elrirel.Common.Nz(dr["FriendlyMessage"], "");
        }
    }
}
