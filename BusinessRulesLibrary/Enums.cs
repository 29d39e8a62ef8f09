/*
 * Lists the date parts and relational comparison operators that rule code chooses between.
 */
namespace BusinessRulesLibrary
{
    public enum DatePartOption
    {
        Year,
        Day
    };

    public enum RelationalTestOption
    {
        EqualTo,
        NotEqualTo,
        LessThan,
        GreaterThan,
        LessThanEqualTo,
        GreaterThanEqualTo
    }
}
