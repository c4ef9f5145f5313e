using System;
using Microsoft.JScript;
using Microsoft.JScript.Vsa;
using System.Runtime.CompilerServices;

namespace Galviro.Script.Expression
{
    /// <summary>
    /// Evaluates script expressions from the host at run time, using a restricted mode by default
    /// or an unrestricted one when asked.
    /// </summary>
    [Serializable]
    public class InternalEvaluator : INeedEngine
    {
        /// <summary>
        /// This is left out of serialization, so after deserializing it stays null until GetEngine
        /// creates a new engine.
        /// </summary>
        [NonSerialized]
        private VsaEngine m_engine;

        /// <summary>
        /// HasStackFrame goes with the frame pushed by hand below; the locals in it must match the
        /// JSLocalField slot indices.
        /// </summary>
        [JSFunction(JSFunctionAttributeEnum.HasStackFrame)]
        public static object Eval(object expression, bool @unsafe)
        {
            object stackFrameForStaticMethod = null;
            RuntimeTypeHandle typeHandle = typeof(InternalEvaluator).TypeHandle;
            // The slot indices 0..2 are the positions in localVars that are written before
            // evaluation and read back afterwards.
            JSLocalField[] fields = new JSLocalField[]
            {
                new JSLocalField("expression", typeof(object).TypeHandle, 0),
                new JSLocalField("unsafe", typeof(bool).TypeHandle, 1),
                new JSLocalField("return value", typeof(object).TypeHandle, 2)
            };
            VsaEngine engineWithType = VsaEngine.CreateEngineWithType(typeof(InternalEvaluator).TypeHandle);
            // The pushed frame must be popped in finally, or a throwing expression would leave it
            // on the engine's scope stack.
            StackFrame.PushStackFrameForStaticMethod(typeHandle, fields, engineWithType);
            try
            {
                if (@unsafe)
                {
                    // The parameters are copied into the frame so the evaluated code can see them,
                    // and read back afterwards because the script may have reassigned them.
                    Object[] localVars = ((StackFrame)engineWithType.ScriptObjectStackTop()).localVars;
                    localVars[0] = expression;
                    localVars[1] = @unsafe;
                    localVars[2] = stackFrameForStaticMethod;
                    // The two-argument overload is the unrestricted mode; the else branch passes
                    // null as the extra argument.
                    object obj = Microsoft.JScript.Eval.JScriptEvaluate(expression, engineWithType);
                    localVars = ((StackFrame)engineWithType.ScriptObjectStackTop()).localVars;
                    expression = localVars[0];
                    @unsafe = Microsoft.JScript.Convert.ToBoolean(localVars[1], false);
                    stackFrameForStaticMethod = localVars[2];
                    // The result of the evaluation replaces whatever the script left in the return
                    // slot.
                    stackFrameForStaticMethod = obj;
                }
                else
                {
                    Object[] localVars2 = ((StackFrame)engineWithType.ScriptObjectStackTop()).localVars;
                    localVars2[0] = expression;
                    localVars2[1] = @unsafe;
                    localVars2[2] = stackFrameForStaticMethod;
                    object obj2 = Microsoft.JScript.Eval.JScriptEvaluate(expression, null, engineWithType);
                    localVars2 = ((StackFrame)engineWithType.ScriptObjectStackTop()).localVars;
                    expression = localVars2[0];
                    @unsafe = Microsoft.JScript.Convert.ToBoolean(localVars2[1], false);
                    stackFrameForStaticMethod = localVars2[2];
                    stackFrameForStaticMethod = obj2;
                }
                // The final values are written back so the frame matches the returned result until
                // it is popped.
                Object[] localVars3 = ((StackFrame)engineWithType.ScriptObjectStackTop()).localVars;
                localVars3[0] = expression;
                localVars3[1] = @unsafe;
                localVars3[2] = stackFrameForStaticMethod;
            }
            finally
            {
                engineWithType.PopScriptObject();
            }
            return stackFrameForStaticMethod;
        }

        /// <summary>
        /// A one-argument form that always evaluates in restricted mode; it has two slots because
        /// there is no unsafe flag.
        /// </summary>
        [JSFunction(JSFunctionAttributeEnum.HasStackFrame)]
        public static object Eval(object expression)
        {
            object stackFrameForStaticMethod = null;
            RuntimeTypeHandle typeHandle = typeof(InternalEvaluator).TypeHandle;
            JSLocalField[] fields = new JSLocalField[]
            {
                new JSLocalField("expression", typeof(object).TypeHandle, 0),
                new JSLocalField("return value", typeof(object).TypeHandle, 1)
            };
            VsaEngine engineWithType = VsaEngine.CreateEngineWithType(typeof(InternalEvaluator).TypeHandle);
            StackFrame.PushStackFrameForStaticMethod(typeHandle, fields, engineWithType);
            try
            {
                Object[] localVars = ((StackFrame)engineWithType.ScriptObjectStackTop()).localVars;
                localVars[0] = expression;
                localVars[1] = stackFrameForStaticMethod;
                object obj = Microsoft.JScript.Eval.JScriptEvaluate(expression, null, engineWithType);
                localVars = ((StackFrame)engineWithType.ScriptObjectStackTop()).localVars;
                expression = localVars[0];
                stackFrameForStaticMethod = localVars[1];
                stackFrameForStaticMethod = obj;
                Object[] localVars2 = ((StackFrame)engineWithType.ScriptObjectStackTop()).localVars;
                localVars2[0] = expression;
                localVars2[1] = stackFrameForStaticMethod;
            }
            finally
            {
                engineWithType.PopScriptObject();
            }
            return stackFrameForStaticMethod;
        }

        public InternalEvaluator()
        {
            initJScriptCallable();
        }

        #region INeedEngine Members

        /// <summary>
        /// Creates the engine lazily, so every caller gets the same engine until SetEngine replaces
        /// it.
        /// </summary>
        VsaEngine INeedEngine.GetEngine()
        {
            if (this.m_engine == null)
            {
                this.m_engine = VsaEngine.CreateEngineWithType(typeof(InternalEvaluator).TypeHandle);
            }
            return this.m_engine;
        }

        void INeedEngine.SetEngine(VsaEngine engine)
        {
            this.m_engine = engine;
        }

        #endregion INeedEngine Members

        private void initJScriptCallable()
        {
        }
    }
}
