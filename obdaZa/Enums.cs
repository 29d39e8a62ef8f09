/*
 * Defines the codes stored as EventTypeID and Severity for each event. In both enums, None = -1
 * marks an unset value and is the field default.
 */
namespace obdaZa {
    public enum EventType {
        None = -1,
        Login = 1,
        Create= 2,
        Edit =3,
        Delete =4,
        PatientLog = 6,
        HomePage= 7,
        ExportData = 8,
        FailedLogin = 9,
        ApplicationStart = 10,
        ApplicationEnd = 11,
        ModifiedUser = 12,
        InitialConversion = 13,
        DataImport = 14,
        LocalDataExport = 15,
        LocalDataImport = 16,
        CompilerErrors = 17,
        Bug = 18,
        Alert = 19,
        Information = 20


    }

    /// <summary>
    /// Ordered from Debug 0 to Critical 4.
    /// </summary>
    public enum Severity {
        None = -1,
        Debug = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
        Critical = 4
    }
} 
