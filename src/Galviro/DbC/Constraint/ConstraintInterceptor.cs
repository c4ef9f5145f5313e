/*
 * Wraps an intercepted method call in design-by-contract checks: the target's class invariant and
 * the method's precondition are checked before the call proceeds, then the postcondition and the
 * invariant again afterwards. Each check goes through Debug.Assert, so in builds without DEBUG
 * defined the CheckConstraint calls are not made at all.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Galviro.Aop.Interceptor;
using Galviro.Aop.JoinPoint;

namespace Galviro.DbC.Constraint {
	/// <summary>
	/// ƒƒ\ƒbƒhŒÄ‚Ño‚µ‹¤’Ê‰ÓŠ‚ğƒeƒXƒg‚·‚é‚·‚é
	/// </summary>
	public class ConstraintInterceptor : IMethodInterceptor {
		/// <summary>
		/// Attributes are looked up with inheritance on, the invariant from the target's runtime
		/// type and the conditions from the called method; any attribute not found is null and its
		/// check is skipped.
		/// </summary>
		public object Invoke(MethodInvocation invocation, out object[] outArguments) {
			
			// ‘ÎÛ‚ÌƒNƒ‰ƒX‚ÉŠÜ‚Ü‚ê‚Ä‚¢‚éInވꫠŒÀ‚ğæ“¾
			InvariantConditionAttribute invariant = (InvariantConditionAttribute)Attribute.GetCustomAttribute(invocation.Target.GetType(), typeof(InvariantConditionAttribute), true);
			
			// ‘ÎÛ‚Ìƒƒ\ƒbƒh‚ÉŠÜ‚Ü‚ê‚Ä‚¢‚éMìŒÀ‚ğæ“¾
			PreConditionAttribute preCondition = (PreConditionAttribute)Attribute.GetCustomAttribute(invocation.Message.MethodBase, typeof(PreConditionAttribute), true);
			
			// ‘ÎÛ‚Ìƒƒ\ƒbƒh‚ÉŠÜ‚Ü‚ê‚Ä‚¢‚éŒãŒÀ‚ğæ“¾
			PostConditionAttribute postCondition = (PostConditionAttribute)Attribute.GetCustomAttribute(invocation.Message.MethodBase, typeof(PostConditionAttribute), true);
			
			// Contract‚ÉŠÜ‚Ü‚ê‚éŒÀ—Í‚ğ’²‚×‚é
			// bool‚ª•Ô‹p‚³‚ê‚éŒÀ‚èAtrue‚Å‚ ‚é‚±‚Æ‚ğŸ’ò‚·‚é
			if (invariant != null) Debug.Assert(invariant.CheckConstraint(invocation));
			if (preCondition != null) Debug.Assert(preCondition.CheckConstraint(invocation));
			
			// “Á‚ÉInv–Cù‹‚¨‚æ‚ÑPostŒÀ—Í“ú‹‚Ì«¨Œ‹‰Ê‚ª‹t“]‚·‚é‚Æ‚¢‚¤Ú’n‚É‚Í”õ‚¦‚é
			// t‚ÉŒ‹‰Ê‚ª•ª‚©‚ç‚È‚­‚È‚é‚ª‚¾A‚»‚Ì‚±‚¤
			object result = invocation.Proceed(out outArguments);
			
			// Contract‚ÉŠÜ‚Ü‚ê‚éŒÀ—Í‚ğ’²‚×‚é
			// bool‚ª•Ô‹p‚³‚ê‚éŒÀ‚èAtrue‚Å‚ ‚é‚±‚Æ‚ğŸ’ò‚·‚é
			if (postCondition != null) Debug.Assert(postCondition.CheckConstraint(invocation, result, outArguments));
			// The invariant is checked again because the call may have changed the target's state;
			// outArguments is only filled once Proceed has returned, so the postcondition sees it.
			if (invariant != null) Debug.Assert(invariant.CheckConstraint(invocation));
			
			// delegate•Ô‹p
			return result;
		}
	}
}
