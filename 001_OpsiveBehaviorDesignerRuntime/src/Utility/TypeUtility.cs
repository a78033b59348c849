namespace Opsive.Shared.Utility
{
    using System;

    /// <summary>
    /// Finds types by name.
    /// </summary>
    public static class TypeUtility
    {
        /// <summary>
        /// Returns the type with the full or assembly-qualified name from the loaded assemblies.
        /// </summary>
        /// <param name="name">The name of the type.</param>
        /// <returns>The type, or null when no loaded assembly has it.</returns>
        public static Type GetType(string name)
        {
            var type = Type.GetType(name);
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; type == null && i < assemblies.Length; ++i) {
                type = assemblies[i].GetType(name);
            }
            return type;
        }
    }
}
