/*
 * Selects which external documentation tool BuildDocumentationActivity runs.
 */
namespace WFBuild.Activities
{
    public enum DocumentationBuilder
    {
        NDoc = 0,
        Sandcastle = 1
    }
}
