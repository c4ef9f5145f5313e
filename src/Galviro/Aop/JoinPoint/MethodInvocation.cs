using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Remoting.Messaging;

namespace Galviro.Aop.JoinPoint {
	/// <summary>
	/// One intercepted call: the real object and the call's message.
	/// </summary>
	public class MethodInvocation {
		private object target;
		private IMethodCallMessage message;

		public MethodInvocation(object target, IMethodCallMessage message) {
			this.target = target;
			this.message = message;
		}

		public object Target {
			get { return this.target; }
		}

		public IMethodCallMessage Message {
			get { return this.message; }
		}

		/// <summary>
		/// Runs the real method on Target with the message's arguments and returns its return
		/// value; its out and ref values come back in parameter order in outArguments.
		/// </summary>
		public object Proceed(out object[] outArguments) {
			object[] args = (object[])this.message.Args.Clone();
			object result;
			try {
				result = this.message.MethodBase.Invoke(this.target, args);
			} catch (TargetInvocationException e) {
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
			List<object> outValues = new List<object>();
			foreach (ParameterInfo parameter in this.message.MethodBase.GetParameters()) {
				if (parameter.ParameterType.IsByRef) outValues.Add(args[parameter.Position]);
			}
			outArguments = outValues.ToArray();
			return result;
		}
	}
}
