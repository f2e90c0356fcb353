/*
 * How a UserActivity treats a variable: hidden, editable as optional or required, or shown
 * read-only and never applied.
 */
namespace ProcessMapping.Activities
{
    public enum VariableUsage
    {
        Hidden,
        Optional,
        Required,
        ReadOnly
    }
}
