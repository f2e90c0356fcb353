/*
 * Actions a host can queue for a UserActivity: open it, submit values, or cancel.
 */
namespace ProcessMapping.Activities
{
    public enum UserActivityAction
    {
        Start,
        Submit,
        Cancel
    }
}
