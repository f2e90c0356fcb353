/*
 * Contract for objects that expose a user-facing name that can be read and set.
 */
namespace ProcessMapping.Activities
{
    public interface IDisplayName
    {
        string DisplayName { get; set; }
    }
}
