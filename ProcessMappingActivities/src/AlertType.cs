/*
 * Alert kinds, each tagged with a one-letter code that EnumDescription can read back.
 */
namespace ProcessMapping.Activities
{
    public enum AlertType
    {
        [EnumDescription("T")]
        ToDo,
        [EnumDescription("W")]
        Watch
    }
}
