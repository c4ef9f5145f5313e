using Microsoft.JScript;
using System.Runtime.CompilerServices;

/// <summary>
/// The global scope of the script package; it shares the engine of the scope it wraps.
/// </summary>
[CompilerGlobalScope()]
public class GalviroGlobalScope : GlobalScope
{
    public GalviroGlobalScope(GlobalScope e)
        : base(e, e.engine)
    {

    }

    /// <summary>
    /// Registers the "Galviro" package with this scope's engine and always returns null.
    /// </summary>
    public object RegisterPackage()
    {
        Package.JScriptPackage("Galviro", this.engine);
        return null;
    }

}
