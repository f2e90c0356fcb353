/*
 * Contract for the root activity that owns workflow variables; UserActivity walks up to it to read
 * variables and apply edits.
 */
using System;

namespace ProcessMapping.Activities
{
    public interface ITopLevelActivity: IDisplayName
    {
        NameValue[] Variables { get; set; }
        VariableIndexer Variable { get; }
        String Subject { get; set; }

        void ApplyVariableChanges(NameValue[] variables);
    }
}
