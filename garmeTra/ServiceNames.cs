/*
 * Declares two enums and a set of string constants used as service names, with no logic.
 */
using System;

namespace garmeTra {
    /// <summary>
    /// The values are explicit, so reordering the members keeps their numbers.
    /// </summary>
    public enum ErrorType {
        Blank = 0,
        Error = 1,
        Warning = 2,
        ValidationError = 3,
        Edit = 4,
        Deleted = 5
    }

    /// <summary>
    /// The values are implicit, running from 0 for String to 7 for Decimal, so inserting or
    /// reordering members changes the number each name maps to.
    /// </summary>
    public enum DataTypeOption {
        String,
        Byte,
        Date,
        Integer,
        Long,
        Single,
        Short,
        Decimal
    }
    /// <summary>
    /// Several names contain spaces. Services.GetServiceUrl compares names with ==, which is
    /// ordinal and case-sensitive, so a name passed there must match exactly.
    /// </summary>
    public static class ServiceNames {
        public const string BirthDefectCodes = "Birth Defect Codes";
        public const string Center = "Center";
        public const string Country = "Country";
        public const string Fields = "Fields";
        public const string ValueSets = "ValueSets";
        public const string FieldRelationships = "FieldRelationships";
        public const string Record = "Record";
        public const string SqlSchema = "SqlSchema";
        public const string States = "States";
        public const string SurgeryCodes = "Surgery Codes";
        public const string TransferCodes = "Transfer Codes";
        public const string Version = "Version";
        public const string InfantErrorMessages = "Infant Error Messages";
        public const string ErrorSubmission = "Error Submission";
        public const string ApplicationErrorMessages = "Application Error Messages";
        public const string BacterialPathogens = "Bacterial Pathogens";
        public const string CongenitalInfections = "Congenital Infections";
        public const string InstallType = "Install Type";
        public const string LoginType = "Login Type";
        public const string User = "User";
        public const string TestCenters = "Test Centers";
        public const string AddCenter = "Add Center";
        public const string PasswordReset = "Password Reset";
    }
}
