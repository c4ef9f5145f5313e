/*
 * Declares three contract attributes: pre-conditions and post-conditions for methods, and
 * invariants for classes or interfaces. Each holds a boolean ECMAScript expression and evaluates
 * it at run time through a JScript VsaEngine. Each CheckConstraint builds a small script in a
 * fixed order: it declares target from invocation.Target, then the variables for that kind of
 * check, then assigns "result = (expression);". It pushes a JScript stack frame whose numbered
 * slots mirror the method's own locals, fills those slots, and evaluates the script inside that
 * frame. It then reads result back from its slot as a bool and pops the frame in a finally block.
 * The engine is created lazily per attribute instance through the explicit INeedEngine members, or
 * can be supplied through SetEngine.
 */
using System;
using System.Text;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using Microsoft.JScript;
using Microsoft.JScript.Vsa;
using Galviro.Aop.JoinPoint;

namespace Galviro.DbC.Constraint {
    #region PreCondition

    /// <summary>
    /// 事前条件を定義する属性クラスです。
    /// <para>
    /// このクラスは <strong>Design by Contract</strong> の事前条件を指定する属性クラスです。
    /// </para>
    /// </summary>
    /// <seealso cref="System.Attribute"/>
    [AttributeUsage(AttributeTargets.Method)]
    [Serializable()]
    public class PreConditionAttribute : System.Attribute, INeedEngine {
        /// <summary>
        /// 条件式を表すテキストを持ちます。
        /// </summary>
        private string expression;

        /// <summary>
        /// 属性メソッドを 実行する時に使用する vsaEngine です。
        /// </summary>
        [NonSerializedAttribute()]
        private VsaEngine engine;

        /// <summary>
        /// コンストラクタです。指定した条件式で インスタンスを初期化します。
        /// </summary>
        /// <param name="exp">
        /// 事前条件を表す条件式。
        /// <br/>
        /// 条件はブール値で、true (真) を満たすことを表す ECMA Script 式を noteで囲んで記述。
        /// <para>
        ///        呼び出し条件に、関係演算子 ||, &amp;&amp; 、equals なども使用可能。
        /// </para>
        /// </param>
        public PreConditionAttribute(String exp) {
            // The expression is stored as raw text and is only parsed when CheckConstraint splices
            // it into the generated script.
            this.expression = exp;
        }

        /// <summary>
        /// この属性が実行する条件判定を行います。
        /// 戻り値は、判定結果(true or false)。
        /// </summary>
        /// <param name="invocation">
        /// クロスカットポイント記述子。
        /// </param>
        /// <returns>
        /// この属性が判定した結果。条件を満たしていれば true。
        /// </returns>
        [JSFunctionAttribute(JSFunctionAttributeEnum.HasStackFrame)]
        public virtual System.Boolean CheckConstraint(MethodInvocation invocation) {
            // Gets this instance's engine, creating it on first use; the frame pushed below goes
            // onto this engine's script object stack.
            VsaEngine vsaEngine = ((INeedEngine)this).GetEngine();

            // 条件判定の結果を格納する変数です。
            bool			result		= false;

            // 条件判定を行うスクリプトを格納する領域です。
            StringBuilder	script		= new StringBuilder(1024);

            // 条件判定を実行する vsaEngine のコンテキストを作成します。
            Microsoft.JScript.StackFrame.PushStackFrameForMethod(
                this,
                new JSLocalField[] {
                    new JSLocalField("invocation", typeof(MethodInvocation).TypeHandle, 0),
                    new JSLocalField("result", typeof(bool).TypeHandle, 1),
                    new JSLocalField("script", typeof(StringBuilder).TypeHandle, 2),
                    new JSLocalField("i", typeof(int).TypeHandle, 3)
                },
                vsaEngine
            );

            // The push above must be balanced by the pop in finally, even when evaluation throws,
            // or frames would pile up on this instance's engine for later checks.
            try {
                // 呼び出し条件の記述式の変数を初期化
                script.Append("var target = invocation.Target;\n");

                // メソッドの引数を文字列に加える。
                int i;
                // Declares one script variable per input argument, named as the target method
                // names it, so the expression can refer to parameters directly; with no input
                // arguments only target is declared.
                for (i = 0; i < invocation.Message.InArgCount; i++) {
                    // For example, with Foo(int x, string s) and expression "x > 0", the script
                    // becomes "var target = invocation.Target; var x =
                    // invocation.Message.GetInArg(0); var s = invocation.Message.GetInArg(1);
                    // result = (x > 0);".
                    script.Append(
                        String.Concat(
                            "var ",
                            invocation.Message.GetInArgName(i),
                            " = invocation.Message.GetInArg(",
                            i.ToString(),
                            ");\n"
                        )
                    );
                }

                // 記述式を文字列に加える。
                script.Append(
                    String.Concat(
                        "result = (",
                        expression,
                        ");\n"
                    )
                );

                // 判定式の評価する
                object[] localVars = ((Microsoft.JScript.StackFrame)vsaEngine.ScriptObjectStackTop()).localVars;
                // Slot indices must match the JSLocalField indices given to
                // PushStackFrameForMethod, because the script resolves invocation and result by
                // name through those slots.
                localVars[0] = invocation;
                localVars[1] = result;
                localVars[2] = script;
                localVars[3] = i;
                // Runs the script against the engine whose top object is the frame pushed above,
                // so its assignment to result lands in slot 1.
                Eval.JScriptEvaluate(script.ToString(), vsaEngine);
                // Reads the slots again from the current top of the stack after evaluation,
                // instead of relying on the reference fetched before it.
                localVars = ((Microsoft.JScript.StackFrame)vsaEngine.ScriptObjectStackTop()).localVars;
                // Uses JScript truthiness for non-boolean results, so a value such as 0, null or
                // an empty string counts as false, i.e. the condition is not met.
                result = Microsoft.JScript.Convert.ToBoolean(localVars[1], false);
                return result;
            } finally {
                // 呼び出し時条件判定を実行したコンテキストを破棄します。
                vsaEngine.PopScriptObject();
            }
        }

        /// <summary>
        /// 属性メソッドを実行する時に使用する、VsaEngine を初期化するメソッド。
        /// </summary>
        /// <returns>初期化した vsaEngine を返す。</returns>
        VsaEngine INeedEngine.GetEngine() {
            // Created once per attribute instance and reused by every later check on it; the
            // engine field is not serialized, so a deserialized attribute builds a new engine
            // here.
            if (this.engine == null)
                this.engine = VsaEngine.CreateEngineWithType(typeof(PreConditionAttribute).TypeHandle);
            return this.engine;
        }

        /// <summary>
        /// Replaces the engine used by later checks; passing null makes the next GetEngine create a
        /// fresh one.
        /// </summary>
        void INeedEngine.SetEngine(VsaEngine engine) {
            this.engine = engine;
        }
    }

    #endregion
    #region PostCondition

    /// <summary>
    /// 事後条件を定義する属性クラスです。
    /// <para>
    /// このクラスは <strong>Design by Contract</strong> の事後条件を指定する属性クラスです。
    /// </para>
    /// </summary>
    /// <seealso cref="System.Attribute"/>
    [AttributeUsage(AttributeTargets.Method)]
    [Serializable()]
    public class PostConditionAttribute: System.Attribute, INeedEngine {
        /// <summary>
        /// 条件式を指すテキストを持ちます。
        /// </summary>
        private string expression;

        /// <summary>
        /// 属性メソッドを 実行する時に使用する vsaEngine です。
        /// </summary>
        [NonSerializedAttribute()]
        private VsaEngine engine;

        /// <summary>
        /// コンストラクタです。指定された条件式で、インスタンスを初期化します。
        /// </summary>
        /// <param name="exp">
        /// 事後条件を表す条件式。
        /// <br/>
        /// 条件はブール値で、true (真) を満たすことを表す ECMA Script 式を noteで囲んで記述。
        /// <para>
        ///        呼び出し条件に、関係演算子 ||, &amp;&amp; 、equals なども使用可能。
        /// </para>
        /// </param>
        public PostConditionAttribute(String exp) {
            // Like the pre-condition, the text is only evaluated later, inside the script built by
            // CheckConstraint.
            this.expression = exp;
        }

        /// <summary>
        /// この属性が実行する条件判定を行います。
        /// 戻り値は、判定結果(true or false)。
        /// </summary>
        /// <param name="invocation">
        ///        クロスカットポイント記述子。
        /// </param>
        /// <param name="returnValue">
        ///        クロスカットポイントを実行した戻り値。
        /// </param>
        /// <param name="outArguments">
        ///        クロスカットポイントを実行した時に Out した引数。
        /// </param>
        /// <returns>
        /// この属性が判定した結果。条件を満たしていれば true。
        /// </returns>
        [JSFunctionAttribute(JSFunctionAttributeEnum.HasStackFrame)]
        public virtual System.Boolean CheckConstraint(MethodInvocation invocation, object returnValue, object[] outArguments) {
            // Slots 1 and 2 hold returnValue and outArguments, so the generated script can copy
            // them into ret and outArgN variables.
            VsaEngine vsaEngine = ((INeedEngine)this).GetEngine();

            // 条件判定の結果を格納する変数です。
            bool			result		= false;

            // 条件判定を行うスクリプトを格納する領域です。
            StringBuilder	script		= new StringBuilder(1024);

            // 条件判定を実行する vsaEngine のコンテキストを作成します。
            Microsoft.JScript.StackFrame.PushStackFrameForMethod(
                this,
                new JSLocalField[] {
                    new JSLocalField("invocation", typeof(MethodInvocation).TypeHandle, 0),
                    new JSLocalField("returnValue", typeof(object).TypeHandle, 1),
                    new JSLocalField("outArguments", typeof(object[]).TypeHandle, 2),
                    new JSLocalField("result", typeof(bool).TypeHandle, 3),
                    new JSLocalField("script", typeof(StringBuilder).TypeHandle, 4),
                    new JSLocalField("i", typeof(int).TypeHandle, 5),
                    new JSLocalField("j", typeof(int).TypeHandle, 6)
                },
                vsaEngine
            );

            // The pop in finally keeps the engine's stack balanced even if building the script or
            // evaluating the expression throws.
            try {
                // 呼び出し条件の記述式の変数を初期化
                script.Append("var target = invocation.Target;\n");

                // メソッドの引数を文字列に加える。
                int i;
                // Input arguments are declared by name exactly as in the pre-condition, so the
                // same parameter names can be used in the post-condition expression.
                for (i = 0; i < invocation.Message.InArgCount; i++) {
                    script.Append(
                        String.Concat(
                            "var ",
                            invocation.Message.GetInArgName(i),
                            " = invocation.Message.GetInArg(",
                            i.ToString(),
                            ");\n"
                        )
                    );
                }

                // 戻り値の変数を、初期化する。
                script.Append("var ret = returnValue;\n");

                // 引数（Out Out Ref Ref）をスクリプトに加える。
                int j;
                // Output values are exposed by position, not by name: two entries give outArg0 and
                // outArg1. The array must not be null because its Length is read here.
                for (j = 0; j < outArguments.Length; j++) {
                    script.Append(
                        String.Concat(
                            "var outArg",
                            j.ToString(),
                            " = outArguments[",
                            j.ToString(),
                            "];\n"
                        )
                    );
                }
                
                // 記述式を文字列に加える。
                script.Append(
                    String.Concat(
                        "result = (",
                        expression,
                        ");\n"
                    )
                );

                // 判定式の評価する
                object[] localVars = ((Microsoft.JScript.StackFrame)vsaEngine.ScriptObjectStackTop()).localVars;
                // Each assignment targets the slot index declared for that name in the
                // JSLocalField array above; result is at slot 3 in this frame, not slot 1.
                localVars[0] = invocation;
                localVars[1] = returnValue;
                localVars[2] = outArguments;
                localVars[3] = result;
                localVars[4] = script;
                localVars[5] = i;
                localVars[6] = j;
                // Evaluates with the pushed frame on top, so invocation, returnValue and
                // outArguments in the script resolve to the values just stored.
                Eval.JScriptEvaluate(script.ToString(), vsaEngine);
                localVars = ((Microsoft.JScript.StackFrame)vsaEngine.ScriptObjectStackTop()).localVars;
                // Reads slot 3, where this frame keeps result, and converts it with JScript
                // truthiness; a false or falsy value means the post-condition failed.
                result = Microsoft.JScript.Convert.ToBoolean(localVars[3], false);
                return result;
            } finally {
                // 呼び出し時条件判定を実行したコンテキストを破棄します。
                vsaEngine.PopScriptObject();
            }
        }

        /// <summary>
        /// 属性メソッドを実行する時に使用する、VsaEngine を初期化するメソッド。
        /// </summary>
        /// <returns>初期化した vsaEngine を返す。</returns>
        VsaEngine INeedEngine.GetEngine() {
            // Uses the post-condition attribute's own type handle when creating the engine, and
            // caches it for later checks on this instance.
            if (this.engine == null)
                this.engine = VsaEngine.CreateEngineWithType(typeof(PostConditionAttribute).TypeHandle);
            return this.engine;
        }

        /// <summary>
        /// Lets the caller share or swap the engine; the next CheckConstraint pushes its frame onto
        /// whatever engine is set here.
        /// </summary>
        void INeedEngine.SetEngine(VsaEngine engine)  {
            this.engine = engine;
        }
    }

    #endregion
    #region InvariantCondition

    /// <summary>
    /// 不変条件を定義する属性クラスです。
    /// <para>
    /// このクラスは <strong>Design by Contract</strong> の不変条件を指定する属性クラスです。
    /// </para>
    /// </summary>
    /// <seealso cref="System.Attribute"/>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    [Serializable()]
    public class InvariantConditionAttribute : System.Attribute, INeedEngine {
        /// <summary>
        /// 条件式を指すテキストを持ちます。
        /// </summary>
        private string expression;

        /// <summary>
        /// 属性メソッドを 実行する時に使用する vsaEngine です。
        /// </summary>
        [NonSerializedAttribute()]
        private VsaEngine engine;

        /// <summary>
        /// コンストラクタです。指定された条件式で、インスタンスを初期化します。
        /// </summary>
        /// <param name="exp">
        /// 不変条件を表す条件式。
        /// <br/>
        /// 条件はブール値で、true (真) を満たすことを表す ECMA Script 式を noteで囲んで記述。
        /// <para>
        ///        呼び出し条件に、関係演算子 ||, &amp;&amp; 、equals なども使用可能。
        /// </para>
        /// </param>
        public InvariantConditionAttribute(String exp) {
            // The expression is kept as text and evaluated against the target object each time
            // CheckConstraint runs.
            this.expression = exp;
        }

        /// <summary>
        /// この属性が実行する条件判定を行います。
        /// 戻り値は、判定結果(true or false)。
        /// </summary>
        /// <param name="invocation">
        ///        クロスカットポイント記述子。
        /// </param>
        /// <returns>
        /// この属性が判定した結果。条件を満たしていれば true。
        /// </returns>
        [JSFunctionAttribute(JSFunctionAttributeEnum.HasStackFrame)]
        public virtual System.Boolean CheckConstraint(MethodInvocation invocation) {
            // Uses this instance's cached engine; the frame below declares only three slots
            // because no argument variables are generated.
            VsaEngine vsaEngine = ((INeedEngine)this).GetEngine();

            // 条件判定の結果を格納する変数です。
            bool			result		= false;

            // 条件判定を行うスクリプトを格納する領域です。
            StringBuilder	script		= new StringBuilder(1024);

            // 条件判定を実行する vsaEngine のコンテキストを作成します。
            Microsoft.JScript.StackFrame.PushStackFrameForMethod(
                this,
                new JSLocalField[] {
                    new JSLocalField("invocation", typeof(MethodInvocation).TypeHandle, 0),
                    new JSLocalField("result", typeof(bool).TypeHandle, 1),
                    new JSLocalField("script", typeof(StringBuilder).TypeHandle, 2)
                },
                vsaEngine
            );

            // Only target is declared before the expression, so an invariant can refer to the
            // object's state but not to the method's arguments.
            try {
                // 呼び出し条件の記述式の変数を初期化
                script.Append("var target = invocation.Target;\n");

                // 記述式を文字列に加える。
                script.Append(
                    String.Concat(
                        "result = (",
                        expression,
                        ");\n"
                    )
                );

                // 判定式の評価する
                object[] localVars = ((Microsoft.JScript.StackFrame)vsaEngine.ScriptObjectStackTop()).localVars;
                // Slot indices 0 to 2 match the JSLocalField declarations above; result sits at
                // slot 1 here.
                localVars[0] = invocation;
                localVars[1] = result;
                localVars[2] = script;
                // The expression runs in the pushed frame, so the assignment to result writes slot
                // 1 of that frame.
                Eval.JScriptEvaluate(script.ToString(), vsaEngine);
                localVars = ((Microsoft.JScript.StackFrame)vsaEngine.ScriptObjectStackTop()).localVars;
                // A falsy value from the expression, such as null or 0, yields false, i.e. the
                // invariant is reported as broken.
                result = Microsoft.JScript.Convert.ToBoolean(localVars[1], false);
                return result;
            } finally {
                // 呼び出し時条件判定を実行したコンテキストを破棄します。
                vsaEngine.PopScriptObject();
            }
        }

        /// <summary>
        /// 属性メソッドを実行する時に使用する、VsaEngine を初期化するメソッド。
        /// </summary>
        /// <returns>初期化した vsaEngine を返す。</returns>
        VsaEngine INeedEngine.GetEngine() {
            // Lazily creates and caches the engine for this attribute instance, in the same way as
            // the other two attributes.
            if (this.engine == null)
                this.engine = VsaEngine.CreateEngineWithType(typeof(InvariantConditionAttribute).TypeHandle);
            return this.engine;
        }

        /// <summary>
        /// Overrides the cached engine; a null value makes the next check create a new engine with
        /// the invariant attribute's type handle.
        /// </summary>
        void INeedEngine.SetEngine(VsaEngine engine)  {
            this.engine = engine;
        }
    }

    #endregion
}
