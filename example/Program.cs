/*
 * Wraps an Account in an InterceptorProxy with a ConstraintInterceptor so its contract attributes
 * are checked on each call, then evaluates expressions directly and from a JScript engine whose
 * global scope has the Galviro package registered.
 */
using System;
using System.Diagnostics;
using Galviro.Aop;
using Galviro.DbC.Constraint;
using Galviro.Script.Expression;
using Microsoft.JScript;
using Microsoft.JScript.Vsa;

[InvariantCondition("target.Balance >= 0")]
public class Account : MarshalByRefObject
{
    public int Balance;

    [PreCondition("amount > 0")]
    [PostCondition("ret == target.Balance")]
    public int Deposit(int amount) { Balance += amount; return Balance; }
}

public static class Program
{
    public static void Main()
    {
        // Sends Debug output, where broken contracts are reported, to the console.
        Debug.Listeners.Add(new ConsoleTraceListener());
        Account account = (Account)new InterceptorProxy(new Account(), typeof(Account), new ConstraintInterceptor()).GetTransparentProxy();
        Console.WriteLine("Deposit(10) returns " + account.Deposit(10));
        // Breaks the precondition amount > 0 and takes Balance from 10 to -10, breaking the
        // invariant too; -10 still comes back, as failures are reported rather than thrown.
        Console.WriteLine("Deposit(-20) returns " + account.Deposit(-20));

        Console.WriteLine("Eval(\"1 + 2 * 3\") = " + InternalEvaluator.Eval("1 + 2 * 3"));
        Console.WriteLine("Eval(\"System.Math.Max(2, 9)\", true) = " + InternalEvaluator.Eval("System.Math.Max(2, 9)", true));

        VsaEngine engine = VsaEngine.CreateEngineWithType(typeof(Program).TypeHandle);
        new GalviroGlobalScope((GlobalScope)engine.ScriptObjectStackTop()).RegisterPackage();
        Console.WriteLine("Galviro.Script.Expression.InternalEvaluator.Eval('6*7') = "
            + Eval.JScriptEvaluate("Galviro.Script.Expression.InternalEvaluator.Eval('6*7')", engine));
    }
}
