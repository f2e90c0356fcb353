/*
 * Selects the build route in BuildSolutionActivity; vs2003 is the default zero value.
 */
namespace WFBuild.Activities
{
    public enum SolutionVersion
    {
        vs2003 = 0,
        vs2008 = 1
    }
}
