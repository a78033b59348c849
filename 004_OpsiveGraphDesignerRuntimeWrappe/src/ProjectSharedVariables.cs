namespace Opsive.GraphDesigner.Runtime.Wrappers
{
    /// <summary>
    /// A wrapper for the project shared variables.
    /// </summary>
    public class ProjectSharedVariables : Variables.ProjectSharedVariables
    {
    } // class ProjectSharedVariables
} // namespace Opsive.GraphDesigner.Runtime.Wrappers
