// Stand-in for CoreWCF, which the package registry does not serve: the contracts, binding settings, messages,
// dispatchers and behaviours that the service's code uses. Messages are those of System.ServiceModel.Primitives.
using System.Collections.ObjectModel;
using System.ServiceModel.Channels;
using System.Xml;
using CoreWCF.Configuration;
using CoreWCF.Description;
using CoreWCF.Dispatcher;

namespace CoreWCF
{
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class ServiceContractAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OperationContractAttribute : Attribute;

    /// <summary>
    /// Here the attribute is only a marker; in CoreWCF it is itself a service behaviour, which
    /// applies its settings when the host opens.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceBehaviorAttribute : Attribute
    {
        public AddressFilterMode AddressFilterMode { get; set; }
    }

    // The net.tcp listener serves every message that reaches an endpoint's path, whatever its To header says.
    public enum AddressFilterMode { Any }

    // Only unsecured net.tcp is spoken.
    public enum SecurityMode { None }

    public enum TcpClientCredentialType { None }

    public class NetTcpBinding
    {
        public NetTcpSecurity Security { get; } = new();
        public long MaxReceivedMessageSize { get; set; } = 65536;
    }

    public class NetTcpSecurity
    {
        /// <summary>
        /// Mode starts as None here, whereas a CoreWCF NetTcpBinding built without arguments starts
        /// with Transport security.
        /// </summary>
        public SecurityMode Mode { get; set; }
        public TcpTransportSecurity Transport { get; } = new();
    }

    public class TcpTransportSecurity
    {
        public TcpClientCredentialType ClientCredentialType { get; set; }
    }

    public interface IClientChannel;

    public class InstanceContext;

    public class ServiceHostBase(Type serviceType)
    {
        public ServiceDescription Description { get; } = new();
        public Collection<ChannelDispatcher> ChannelDispatchers { get; } = new();
        internal Type ServiceType => serviceType;
        internal ServiceOptions Options { get; } = new();
        internal Action<ServiceHostBase>? Configure;
    }
}

namespace CoreWCF.Channels
{
    public class Message(System.ServiceModel.Channels.Message inner) : IDisposable
    {
        internal System.ServiceModel.Channels.Message Inner => inner;
        public MessageHeaders Headers => inner.Headers;
        public MessageBuffer CreateBufferedCopy(int maxBufferSize) => new(inner.CreateBufferedCopy(maxBufferSize));
        public XmlDictionaryReader GetReaderAtBodyContents() => inner.GetReaderAtBodyContents();
        public void Dispose() => inner.Close();
    }

    public class MessageBuffer(System.ServiceModel.Channels.MessageBuffer inner)
    {
        public Message CreateMessage() => new(inner.CreateMessage());
    }

    public class BindingParameterCollection;
}

namespace CoreWCF.Dispatcher
{
    public interface IDispatchMessageInspector
    {
        object? AfterReceiveRequest(ref Channels.Message request, IClientChannel channel, InstanceContext instanceContext);
        void BeforeSendReply(ref Channels.Message reply, object? correlationState);
    }

    public class ChannelDispatcher(Uri listenUri, NetTcpBinding binding, ServiceHostBase host)
    {
        public Uri ListenUri => listenUri;
        public Collection<EndpointDispatcher> Endpoints { get; } = new();
        internal NetTcpBinding Binding => binding;
        internal ServiceHostBase Host => host;
    }

    public class EndpointDispatcher(Type contract)
    {
        public DispatchRuntime DispatchRuntime { get; } = new();
        internal Type Contract => contract;
    }

    public class DispatchRuntime
    {
        public Collection<IDispatchMessageInspector> MessageInspectors { get; } = new();
    }
}

namespace CoreWCF.Description
{
    public interface IServiceBehavior
    {
        void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, Channels.BindingParameterCollection bindingParameters);
        void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase);
        void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase);
    }

    public class ServiceDescription
    {
        public Collection<IServiceBehavior> Behaviors { get; } = new();
    }

    public class ServiceEndpoint;

    public class ServiceDebugBehavior
    {
        public bool IncludeExceptionDetailInFaults { get; set; }
    }

    // No metadata is served.
    public class ServiceMetadataBehavior
    {
        public bool HttpGetEnabled { get; set; }
    }

    /// <summary>
    /// All three methods are empty here; in CoreWCF this behaviour makes served metadata take its
    /// addresses from the host header of the request.
    /// </summary>
    public class UseRequestHeadersForMetadataAddressBehavior : IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, Channels.BindingParameterCollection bindingParameters) { }
        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }
        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }
    }
}
