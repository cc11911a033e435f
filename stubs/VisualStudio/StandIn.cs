// Stands in for Visual Studio's COM services: an object that answers only the members given to it by
// name, for the interfaces named; any other member throws, naming itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Stubs.VisualStudio
{
    /// <summary>
    /// A transparent proxy answers for the named interfaces, with Create's first type reported by
    /// GetType. Each call is routed by method name to the delegates given, unlike a Visual Studio
    /// service, which implements every member. A member with no delegate throws
    /// NotImplementedException naming itself.
    /// </summary>
    public sealed class StandIn : RealProxy, IRemotingTypeInfo
    {
        private readonly Type[] m_interfaces;
        private readonly Dictionary<string, Func<object[], object>> m_members;

        private StandIn(Type[] interfaces, Dictionary<string, Func<object[], object>> members) : base(interfaces[0])
        {
            m_interfaces = interfaces;
            m_members = members;
        }

        /// <summary>
        /// Each member gets the call's arguments; it may set ref and out ones in the array.
        /// </summary>
        public static T Create<T>(Dictionary<string, Func<object[], object>> members, params Type[] moreInterfaces)
        {
            return (T)new StandIn(new[] { typeof(T) }.Concat(moreInterfaces).ToArray(), members).GetTransparentProxy();
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o) => m_interfaces.Any(i => fromType.IsAssignableFrom(i));

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var args = call.Args.ToArray();
            if (m_members.TryGetValue(call.MethodName, out var own) && call.MethodName == "ToString")
            {
                return new ReturnMessage(own(args)?.ToString(), args, args.Length, call.LogicalCallContext, call);
            }
            switch (call.MethodName)
            {
                case "GetType": return new ReturnMessage(m_interfaces[0], args, args.Length, call.LogicalCallContext, call);
                case "GetHashCode": return new ReturnMessage(GetHashCode(), args, args.Length, call.LogicalCallContext, call);
                case "Equals": return new ReturnMessage(ReferenceEquals(GetTransparentProxy(), args[0]), args, args.Length, call.LogicalCallContext, call);
                case "ToString": return new ReturnMessage($"stand-in {m_interfaces[0].Name}", args, args.Length, call.LogicalCallContext, call);
            }
            if (!m_members.TryGetValue(call.MethodName, out var member))
            {
                return new ReturnMessage(new NotImplementedException($"The Visual Studio stand-in has no {call.MethodBase.DeclaringType.Name}.{call.MethodName}"), call);
            }
            try
            {
                var result = member(args);
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
            catch (Exception ex)
            {
                return new ReturnMessage(ex, call);
            }
        }
    }
}
