using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Galviro.Aop.Interceptor;
using Galviro.Aop.JoinPoint;

namespace Galviro.Aop {
	/// <summary>
	/// Hands each call on the transparent proxy to the interceptor, which runs the real method on
	/// the target.
	/// </summary>
	public class InterceptorProxy : RealProxy {
		private object target;
		private IMethodInterceptor interceptor;

		public InterceptorProxy(object target, Type type, IMethodInterceptor interceptor) : base(type) {
			this.target = target;
			this.interceptor = interceptor;
		}

		public override IMessage Invoke(IMessage msg) {
			IMethodCallMessage call = (IMethodCallMessage)msg;
			try {
				object[] outArguments;
				object result = this.interceptor.Invoke(new MethodInvocation(this.target, call), out outArguments);
				// The return message takes every argument, the out and ref values at their positions.
				object[] args = (object[])call.Args.Clone();
				ParameterInfo[] parameters = call.MethodBase.GetParameters();
				for (int i = 0, j = 0; i < parameters.Length; i++) {
					if (parameters[i].ParameterType.IsByRef) args[i] = outArguments[j++];
				}
				return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
			} catch (Exception e) {
				return new ReturnMessage(e, call);
			}
		}
	}
}
