/*
 * Tests contract checking by calling Account and Calculator through an InterceptorProxy. Each test
 * instance registers itself as a Debug listener, so every Fail message a broken condition raises
 * lands in failures for the tests to count. The Capture interceptor instead runs the real call and
 * keeps its MethodInvocation and out values, which tests then hand straight to condition
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Galviro.Aop;
using Galviro.Aop.Interceptor;
using Galviro.Aop.JoinPoint;
using Galviro.DbC.Constraint;
using Microsoft.JScript;
using Microsoft.JScript.Vsa;
using Xunit;

[InvariantCondition("target.Balance >= 0")]
public class Account : MarshalByRefObject
{
    public int Balance;

    [PreCondition("amount > 0")]
    [PostCondition("ret == target.Balance")]
    public int Deposit(int amount) { Balance += amount; return Balance; }

    /// <summary>
    /// Withdraw(6) on Balance 7 returns 1, which is not above 6, so this postcondition fails.
    /// </summary>
    [PostCondition("ret > amount")]
    public int Withdraw(int amount) { Balance -= amount; return Balance; }
}

public class Calculator : MarshalByRefObject
{
    /// <summary>
    /// outArg0 and outArg1 are the ref b and out sum values in parameter order, while b names the
    /// incoming 4: Split(3, 4) gives 8 == 2 * 4 and 7 == 3 + 4.
    /// </summary>
    [PostCondition("outArg0 == 2 * b && outArg1 == a + b")]
    public void Split(int a, ref int b, out int sum) { sum = a + b; b = 2 * b; }

    public int Fail() { throw new InvalidOperationException("boom"); }
}

public class ConstraintTests : TraceListener
{
    private readonly List<string> failures = new List<string>();
    private MethodInvocation invocation;
    private object[] outArguments;

    /// <summary>
    /// xUnit makes a new instance for each test and disposes it, so the listener added here is
    /// removed after its test.
    /// </summary>
    public ConstraintTests() { Debug.Listeners.Add(this); }

    protected override void Dispose(bool disposing) { Debug.Listeners.Remove(this); }

    public override void Fail(string message, string detailMessage) { failures.Add(message); }
    public override void Write(string message) { }
    public override void WriteLine(string message) { }

    /// <summary>
    /// T must derive from MarshalByRefObject, as RealProxy cannot stand in for other classes.
    /// </summary>
    private static T Wrap<T>(T target, IMethodInterceptor interceptor)
    {
        return (T)new InterceptorProxy(target, typeof(T), interceptor).GetTransparentProxy();
    }

    private class Capture : IMethodInterceptor
    {
        private readonly ConstraintTests test;
        public Capture(ConstraintTests test) { this.test = test; }
        public object Invoke(MethodInvocation invocation, out object[] outArguments)
        {
            test.invocation = invocation;
            object result = invocation.Proceed(out outArguments);
            test.outArguments = outArguments;
            return result;
        }
    }

    /// <summary>
    /// Runs Split(3, ref 4) through Capture, leaving outArguments as {8, 7}.
    /// </summary>
    private MethodInvocation CaptureSplit()
    {
        int b = 4, sum;
        Wrap(new Calculator(), new Capture(this)).Split(3, ref b, out sum);
        return invocation;
    }

    [Fact]
    public void KeptContractReturnsTheValue()
    {
        Account account = Wrap(new Account(), new ConstraintInterceptor());
        Assert.Equal(10, account.Deposit(10));
        Assert.Empty(failures);
    }

    [Fact]
    public void BrokenPreconditionPostconditionAndInvariantAreEachRecorded()
    {
        Account real = new Account { Balance = 10 };
        Account account = Wrap(real, new ConstraintInterceptor());
        // Deposit(-3) on Balance 10 gives 7: only the precondition fails, and the value still
        // comes back.
        Assert.Equal(7, account.Deposit(-3));
        Assert.Single(failures);
        failures.Clear();
        Assert.Equal(1, account.Withdraw(6));
        Assert.Single(failures);
        failures.Clear();
        // Set on the real object, past the proxy; after Deposit(5) Balance is 4 and every
        // condition holds, so the one failure is the invariant seeing -1 before the call.
        real.Balance = -1;
        Assert.Equal(4, account.Deposit(5));
        Assert.Single(failures);
    }

    [Fact]
    public void OutRefValuesAndExceptionsReachTheCaller()
    {
        Calculator calculator = Wrap(new Calculator(), new ConstraintInterceptor());
        int b = 4, sum;
        calculator.Split(3, ref b, out sum);
        Assert.Equal(8, b);
        Assert.Equal(7, sum);
        // The exception arrives with its own type and message, not wrapped in a
        // TargetInvocationException.
        Assert.Equal("boom", Assert.Throws<InvalidOperationException>(() => calculator.Fail()).Message);
        Assert.Empty(failures);
    }

    [Fact]
    public void PreConditionSeesInArgumentsByName()
    {
        MethodInvocation split = CaptureSplit();
        Assert.True(new PreConditionAttribute("a == 3 && b == 4").CheckConstraint(split));
        Assert.False(new PreConditionAttribute("a > b").CheckConstraint(split));
    }

    [Fact]
    public void PostConditionSeesReturnValueAndOutArguments()
    {
        MethodInvocation split = CaptureSplit();
        // The return value is passed in, so 42 serves for the void Split; outArg1 == a compares 7
        // with 3.
        Assert.True(new PostConditionAttribute("ret == 42 && outArg0 == 8 && outArg1 == 7").CheckConstraint(split, 42, outArguments));
        Assert.False(new PostConditionAttribute("outArg1 == a").CheckConstraint(split, 42, outArguments));
    }

    [Fact]
    public void InvariantSeesTheTargetsState()
    {
        Wrap(new Account { Balance = 5 }, new Capture(this)).Deposit(1);
        Assert.True(new InvariantConditionAttribute("target.Balance == 6").CheckConstraint(invocation));
        Assert.False(new InvariantConditionAttribute("target.Balance < 0").CheckConstraint(invocation));
    }

    [Theory]
    [InlineData("0", false)]
    [InlineData("NaN", false)]
    [InlineData("null", false)]
    [InlineData("''", false)]
    [InlineData("'no'", true)]
    [InlineData("target", true)]
    public void NonBooleanValuesFollowJScriptRules(string expression, bool expected)
    {
        // Expected values follow JScript truth: 0, NaN, null and the empty string are false, a
        // non-empty string or an object is true.
        Assert.Equal(expected, new InvariantConditionAttribute(expression).CheckConstraint(CaptureSplit()));
    }

    [Fact]
    public void SetEngineHandsAConditionTheGalviroPackage()
    {
        VsaEngine engine = VsaEngine.CreateEngineWithType(typeof(ConstraintTests).TypeHandle);
        PreConditionAttribute condition = new PreConditionAttribute("Galviro.Script.Expression.InternalEvaluator.Eval('6*7') == 42");
        ((INeedEngine)condition).SetEngine(engine);
        MethodInvocation split = CaptureSplit();
        // Without the package the script cannot resolve the Galviro namespace, so the check is
        // expected to throw.
        Assert.ThrowsAny<Exception>(() => condition.CheckConstraint(split));
        new GalviroGlobalScope((GlobalScope)engine.ScriptObjectStackTop()).RegisterPackage();
        Assert.True(condition.CheckConstraint(split));
    }
}
