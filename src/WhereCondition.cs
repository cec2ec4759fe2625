/*
 * Holds one column=value pair from a where clause, with the value kept in its quotes.
 */
namespace ReplicatorModule
{
    public class WhereCondition
    {
        public string Column;
        public string Value;

        public WhereCondition(string column, string value)
        {
            Column = column;
            Value = value;
        }
    }
}
