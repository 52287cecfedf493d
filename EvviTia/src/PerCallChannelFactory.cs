using System;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Channels;
using DalmeTro;

namespace EvviTia
{
    /// <summary>
    /// Under Mono a streamed net.tcp channel answers only its first call, so there each call made
    /// through a channel of this factory goes over a fresh channel of its own. A call that returns
    /// a stream leaves its channel open for the caller to read the stream.
    /// </summary>
    public class PerCallChannelFactory : ChannelFactory<IEvviTia>
    {
        private PerCallChannelFactory(Binding binding, EndpointAddress address)
            : base(binding, address)
        {
        }

        /// <summary>
        /// A plain channel factory, or under Mono one that gives each call a fresh channel.
        /// </summary>
        public static ChannelFactory<IEvviTia> Create(Binding binding, EndpointAddress address)
        {
            return Type.GetType("Mono.Runtime") == null
                ? new ChannelFactory<IEvviTia>(binding, address)
                : new PerCallChannelFactory(binding, address);
        }

        public override IEvviTia CreateChannel(EndpointAddress address, Uri via)
        {
            return (IEvviTia)new PerCallProxy(() => base.CreateChannel(address, via)).GetTransparentProxy();
        }

        private class PerCallProxy : RealProxy, IRemotingTypeInfo
        {
            private readonly Func<IEvviTia> _createChannel;

            public PerCallProxy(Func<IEvviTia> createChannel)
                : base(typeof(IEvviTia))
            {
                _createChannel = createChannel;
            }

            public string TypeName { get; set; }

            /// <summary>
            /// Callers cast the channel to IClientChannel to close it; nothing is left open then.
            /// </summary>
            public bool CanCastTo(Type fromType, object o)
            {
                return true;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                if (call.MethodBase.DeclaringType != typeof(IEvviTia))
                {
                    return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
                }

                var channel = (IClientChannel)_createChannel();
                try
                {
                    object[] args = call.Args;
                    object result = call.MethodBase.Invoke(channel, args);
                    if (!(result is Stream))
                    {
                        channel.Close();
                    }

                    return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
                }
                catch (TargetInvocationException e)
                {
                    channel.Abort();
                    return new ReturnMessage(e.InnerException, call);
                }
            }
        }
    }
}
