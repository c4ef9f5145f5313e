using Galviro.Aop.JoinPoint;

namespace Galviro.Aop.Interceptor {
	/// <summary>
	/// Runs around one intercepted call; it calls invocation.Proceed to run the real method.
	/// </summary>
	public interface IMethodInterceptor {
		object Invoke(MethodInvocation invocation, out object[] outArguments);
	}
}
