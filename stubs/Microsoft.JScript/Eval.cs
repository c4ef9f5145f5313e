// Stand-in for the .NET Framework's Microsoft.JScript: hands script evaluation to Jint.
using System;
using Jint;
using Jint.Native;
using Jint.Runtime.Interop;
using Microsoft.JScript.Vsa;

namespace Microsoft.JScript
{
    public static class Eval
    {
        /// <summary>Runs the script unrestricted.</summary>
        public static object JScriptEvaluate(object source, VsaEngine engine)
        {
            return JScriptEvaluate(source, "unsafe", engine);
        }

        /// <summary>
        /// Runs the script in the engine's top scope; only with "unsafe" may it reach .NET
        /// namespaces and the engine's packages.
        /// </summary>
        public static object JScriptEvaluate(object source, object unsafeOption, VsaEngine engine)
        {
            string script = source as string;
            if (script == null) return source;
            bool unrestricted = "unsafe".Equals(unsafeOption);
            Jint.Engine jint = new Jint.Engine(options =>
            {
                if (unrestricted) options.AllowClr(AppDomain.CurrentDomain.GetAssemblies());
            });
            if (unrestricted)
            {
                foreach (string package in engine.packages)
                    jint.SetValue(package, new NamespaceReference(jint, package));
            }
            StackFrame frame = engine.ScriptObjectStackTop() as StackFrame;
            if (frame != null)
            {
                foreach (JSLocalField field in frame.fields)
                    jint.SetValue(field.name, JsValue.FromObject(jint, frame.localVars[field.slotNumber]));
            }
            object result = jint.Evaluate(script).ToObject();
            if (frame != null)
            {
                foreach (JSLocalField field in frame.fields)
                    frame.localVars[field.slotNumber] = jint.GetValue(field.name).ToObject();
            }
            return result;
        }
    }

    public static class Convert
    {
        /// <summary>JScript's rules: null, false, 0, NaN and "" are false; any other object is true.</summary>
        public static bool ToBoolean(object value, bool explicitConversion)
        {
            if (value == null) return false;
            if (value is bool) return (bool)value;
            string text = value as string;
            if (text != null) return text.Length != 0;
            IConvertible number = value as IConvertible;
            if (number != null && number.GetTypeCode() >= TypeCode.SByte && number.GetTypeCode() <= TypeCode.Decimal)
            {
                double d = number.ToDouble(null);
                return d != 0 && !double.IsNaN(d);
            }
            return true;
        }
    }
}
