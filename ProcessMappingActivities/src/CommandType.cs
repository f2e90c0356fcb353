/*
 * Mirrors the two System.Data command kinds so values cast directly between the enums.
 */
namespace ProcessMapping.Activities
{
    public enum CommandType
    {
        Text = System.Data.CommandType.Text,
        StoredProcedure = System.Data.CommandType.StoredProcedure
    };
}
