// Stand-in for the .NET Framework's Microsoft.JScript: hands script evaluation to Jint.
using System;
using Microsoft.JScript.Vsa;

namespace Microsoft.JScript
{
    public interface INeedEngine
    {
        VsaEngine GetEngine();
        void SetEngine(VsaEngine engine);
    }

    public abstract class ScriptObject
    {
        public VsaEngine engine;
    }

    public class GlobalScope : ScriptObject
    {
        public GlobalScope(GlobalScope parent, VsaEngine engine)
        {
            this.engine = engine;
        }
    }

    /// <summary>
    /// A method's scope: its locals, one slot a field, are the variables of the scripts run in it.
    /// </summary>
    public class StackFrame : ScriptObject
    {
        public object[] localVars;
        internal JSLocalField[] fields;

        public static void PushStackFrameForMethod(object thisObj, JSLocalField[] fields, VsaEngine engine)
        {
            StackFrame frame = new StackFrame();
            frame.engine = engine;
            frame.fields = fields;
            frame.localVars = new object[fields.Length];
            engine.scopes.Add(frame);
        }

        public static void PushStackFrameForStaticMethod(RuntimeTypeHandle thisclass, JSLocalField[] fields, VsaEngine engine)
        {
            PushStackFrameForMethod(null, fields, engine);
        }
    }

    public class JSLocalField
    {
        internal readonly string name;
        internal readonly int slotNumber;

        public JSLocalField(string name, RuntimeTypeHandle type, int slotNumber)
        {
            this.name = name;
            this.slotNumber = slotNumber;
        }
    }

    public static class Package
    {
        /// <summary>Lets unrestricted scripts on the engine reach the namespace rootName by name.</summary>
        public static void JScriptPackage(string rootName, VsaEngine engine)
        {
            engine.packages.Add(rootName);
        }
    }

    public enum JSFunctionAttributeEnum
    {
        HasStackFrame = 8
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public class JSFunctionAttribute : Attribute
    {
        public JSFunctionAttribute(JSFunctionAttributeEnum value)
        {
        }
    }
}
