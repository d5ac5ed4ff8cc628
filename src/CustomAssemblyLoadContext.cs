using System.Runtime.Loader;

namespace OpenGLBrickPile
{
    /// <summary>
    /// The load context plug-ins are loaded into, apart from the editor's own assemblies; what a
    /// plug-in references (the framework, System.Drawing) resolves to the editor's copies.
    /// </summary>
    class CustomAssemblyLoadContext : AssemblyLoadContext
    {
        public CustomAssemblyLoadContext() : base("Plugin")
        {
        }
    }
}
