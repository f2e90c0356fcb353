/*
 * Declares no overrides, so it adds nothing to the base activity validation.
 */
using System.Workflow.ComponentModel.Compiler;

namespace WFBuild.Activities
{
    class CopyFolderValidator : ActivityValidator
    {
    }
}
