/*
 * Single-letter status codes kept as string constants. Each name maps to one distinct letter that
 * record statuses are compared against.
 */
namespace BusinessRulesLibrary
{
    public static class StatusCodes
    {
        public const string Blank = "B";
        public const string Correct = "C";
        public const string Errors = "E";
        public const string Incomplete = "I";
        public const string NotApplicable = "N";
        public const string Orphaned = "O";
        public const string Pending = "P";
        public const string Received = "R";
        public const string Warnings = "W";
        public const string StillInHouse = "S";
        /// <summary>
        /// The letter here is D, not the name's initial.
        /// </summary>
        public const string ValidationError = "D";
    }
}
