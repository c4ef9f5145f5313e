/*
 * Checks that InternalEvaluator.Eval returns a script's value, reaches .NET types only when its
 * flag is true, and lets a syntax error reach the caller.
 */
using System;
using Galviro.Script.Expression;
using Xunit;

public class InternalEvaluatorTests
{
    [Fact]
    public void EvalReturnsTheExpressionsValue()
    {
        // Script numbers come back as double, hence 7.0.
        Assert.Equal(7.0, InternalEvaluator.Eval("1 + 2 * 3"));
    }

    [Fact]
    public void OnlyUnsafeEvalReachesDotNetTypes()
    {
        Assert.Equal(9.0, InternalEvaluator.Eval("System.Math.Max(2, 9)", true));
        Assert.ThrowsAny<Exception>(() => InternalEvaluator.Eval("System.Math.Max(2, 9)", false));
        Assert.ThrowsAny<Exception>(() => InternalEvaluator.Eval("System.Math.Max(2, 9)"));
    }

    [Fact]
    public void ScriptErrorReachesTheCaller()
    {
        Assert.ThrowsAny<Exception>(() => InternalEvaluator.Eval("1 +"));
    }
}
