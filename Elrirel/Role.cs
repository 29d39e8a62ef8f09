namespace Elrirel {
    /// <summary>
    /// Values are explicit and have gaps, so reordering members keeps each number; editing a number
    /// changes what integer that name converts to.
    /// </summary>
    public enum Role {

        /// <summary>Report Contact</summary>
        ReportContact = 2,

        /// <summary>Data Contact</summary>
        DataContact = 3,

        /// <summary>Financial Contact</summary>
        FinancialContact = 4,

        /// <summary>Neonatologist</summary>
        Neonatologist = 5,

        /// <summary>Team Leader</summary>
        TeamLeader = 15,

        /// <summary>Primary Contact</summary>
        PrimaryContact = 24,

        /// <summary>Administrator</summary>
        Administrator = 25,

        /// <summary>Web User</summary>
        WebUser = 26,

        /// <summary>Faculty</summary>
        Faculty = 27,

        /// <summary>Staff</summary>
        Staff = 28,

        /// <summary>NICQTools User</summary>
        NICQToolsUser = 45,
    }
}
