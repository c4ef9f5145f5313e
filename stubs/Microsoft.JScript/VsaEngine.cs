// Stand-in for the .NET Framework's Microsoft.JScript: hands script evaluation to Jint.
using System;
using System.Collections.Generic;

namespace Microsoft.JScript.Vsa
{
    /// <summary>
    /// A script engine: a stack of scopes with a GlobalScope at the bottom, and the packages
    /// registered on it.
    /// </summary>
    public class VsaEngine
    {
        internal readonly List<ScriptObject> scopes = new List<ScriptObject>();
        internal readonly List<string> packages = new List<string>();

        public static VsaEngine CreateEngineWithType(RuntimeTypeHandle callingTypeHandle)
        {
            VsaEngine engine = new VsaEngine();
            engine.scopes.Add(new GlobalScope(null, engine));
            return engine;
        }

        public ScriptObject ScriptObjectStackTop()
        {
            return this.scopes[this.scopes.Count - 1];
        }

        public void PopScriptObject()
        {
            this.scopes.RemoveAt(this.scopes.Count - 1);
        }
    }
}
