/*
 * Evaluates JScript expressions at run time through the JScript.NET evaluator. Each static Eval
 * overload creates its own VsaEngine and pushes a stack frame whose local slots mirror its
 * parameters plus a return slot. It copies the arguments into those slots, evaluates, reads the
 * slots back, and always pops the frame in a finally block. The instance side only holds an engine
 * for INeedEngine; that engine is created lazily and is not serialized.
 */
using System;
using Microsoft.JScript;
using Microsoft.JScript.Vsa;
using System.Runtime.CompilerServices;

namespace Galviro.Script.Expression
{
    [Serializable]
    public class InternalEvaluator : INeedEngine
    {
        /// <summary>
        /// Excluded from serialization, so a deserialized instance starts with a null engine and
        /// GetEngine builds a new one on its first call.
        /// </summary>
        [NonSerialized]
        private VsaEngine m_engine;

        [JSFunction(JSFunctionAttributeEnum.HasStackFrame)]
        public static object Eval(object expression, bool @unsafe)
        {
            object returnValue = null;
            // The slot numbers 0, 1 and 2 are the indexes into localVars used below, so this order
            // and those reads and writes must stay in step.
            JSLocalField[] fields = new JSLocalField[]
            {
                new JSLocalField("expression", typeof(object).TypeHandle, 0),
                new JSLocalField("unsafe", typeof(bool).TypeHandle, 1),
                new JSLocalField("return value", typeof(object).TypeHandle, 2)
            };
            // A fresh engine is made on every call, so separate evaluations never share an engine.
            VsaEngine engine = VsaEngine.CreateEngineWithType(typeof(InternalEvaluator).TypeHandle);
            // The frame pushed here is popped in the finally block even when evaluation throws;
            // without that the engine's script object stack would keep an extra entry.
            StackFrame.PushStackFrameForStaticMethod(typeof(InternalEvaluator).TypeHandle, fields, engine);
            try
            {
                // When true, the evaluator overload without an extra argument is used; when false,
                // null is passed as that argument.
                if (@unsafe)
                {
                    Object[] localVars = ((StackFrame)engine.ScriptObjectStackTop()).localVars;
                    localVars[0] = expression;
                    localVars[1] = @unsafe;
                    localVars[2] = returnValue;
                    object result = Microsoft.JScript.Eval.JScriptEvaluate(expression, engine);
                    // The frame is read again after evaluation because evaluated code may have
                    // assigned to these locals; the return slot's value is then replaced by the
                    // evaluation result.
                    localVars = ((StackFrame)engine.ScriptObjectStackTop()).localVars;
                    expression = localVars[0];
                    @unsafe = Microsoft.JScript.Convert.ToBoolean(localVars[1], false);
                    returnValue = localVars[2];
                    returnValue = result;
                }
                else
                {
                    Object[] localVars2 = ((StackFrame)engine.ScriptObjectStackTop()).localVars;
                    localVars2[0] = expression;
                    localVars2[1] = @unsafe;
                    localVars2[2] = returnValue;
                    object result = Microsoft.JScript.Eval.JScriptEvaluate(expression, null, engine);
                    localVars2 = ((StackFrame)engine.ScriptObjectStackTop()).localVars;
                    expression = localVars2[0];
                    @unsafe = Microsoft.JScript.Convert.ToBoolean(localVars2[1], false);
                    returnValue = localVars2[2];
                    returnValue = result;
                }
                // Writes the final values back into the frame just before it is popped; the
                // returned value is not affected.
                Object[] localVars3 = ((StackFrame)engine.ScriptObjectStackTop()).localVars;
                localVars3[0] = expression;
                localVars3[1] = @unsafe;
                localVars3[2] = returnValue;
            }
            finally
            {
                engine.PopScriptObject();
            }
            return returnValue;
        }

        /// <summary>
        /// Takes the same path as the two-argument overload with false: the evaluator is called
        /// with null as its extra argument.
        /// </summary>
        [JSFunction(JSFunctionAttributeEnum.HasStackFrame)]
        public static object Eval(object expression)
        {
            object returnValue = null;
            JSLocalField[] fields = new JSLocalField[]
            {
                new JSLocalField("expression", typeof(object).TypeHandle, 0),
                new JSLocalField("return value", typeof(object).TypeHandle, 1)
            };
            VsaEngine engine = VsaEngine.CreateEngineWithType(typeof(InternalEvaluator).TypeHandle);
            StackFrame.PushStackFrameForStaticMethod(typeof(InternalEvaluator).TypeHandle, fields, engine);
            try
            {
                Object[] localVars = ((StackFrame)engine.ScriptObjectStackTop()).localVars;
                localVars[0] = expression;
                localVars[1] = returnValue;
                object result = Microsoft.JScript.Eval.JScriptEvaluate(expression, null, engine);
                localVars = ((StackFrame)engine.ScriptObjectStackTop()).localVars;
                expression = localVars[0];
                returnValue = localVars[1];
                returnValue = result;
                Object[] localVars2 = ((StackFrame)engine.ScriptObjectStackTop()).localVars;
                localVars2[0] = expression;
                localVars2[1] = returnValue;
            }
            finally
            {
                engine.PopScriptObject();
            }
            return returnValue;
        }

        public InternalEvaluator()
        {
            initJScriptCallable();
        }

        #region INeedEngine Members

        /// <summary>
        /// Creates and caches an engine on first use; SetEngine can replace it, and setting null
        /// makes the next call create a new one.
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
