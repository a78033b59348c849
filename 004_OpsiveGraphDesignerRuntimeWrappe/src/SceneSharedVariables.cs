namespace Opsive.GraphDesigner.Runtime.Wrappers
{
    /// <summary>
    /// A wrapper for the scene shared variables.
    /// </summary>
    public class SceneSharedVariables : Variables.SceneSharedVariables
    {
    } // class SceneSharedVariables
} // namespace Opsive.GraphDesigner.Runtime.Wrappers
