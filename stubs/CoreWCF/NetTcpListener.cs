// Stand-in for CoreWCF, which the package registry does not serve: listens for net.tcp, speaks .NET Message Framing
// with the binary session encoder of System.ServiceModel.Primitives and dispatches each request to the service.
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using CoreWCF.Dispatcher;
using Microsoft.Extensions.Hosting;
using ServiceMessage = CoreWCF.Channels.Message;

namespace CoreWCF.Configuration;

sealed class NetTcpListener(int port, ServiceBuilder services) : IHostedService
{
    const string Namespace = "http://tempuri.org/";
    static readonly BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
    readonly TcpListener listener = TcpListener.Create(port);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        listener.Start();
        _ = AcceptAsync();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        listener.Stop();
        return Task.CompletedTask;
    }

    async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Factory.StartNew(() => Serve(client), TaskCreationOptions.LongRunning);
            }
        }
        catch (Exception) // the listener was stopped
        {
        }
    }

    void Serve(TcpClient client)
    {
        using var connection = client;
        client.NoDelay = true;
        var reader = new BinaryReader(client.GetStream());
        var writer = new BinaryWriter(client.GetStream());
        var encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
        ChannelDispatcher? dispatcher = null;
        object? instance = null;
        try
        {
            while (true)
            {
                switch (reader.ReadByte())
                {
                    case 0x00: // version
                        reader.ReadBytes(2);
                        break;
                    case 0x01: // mode
                    case 0x03: // known encoding
                        reader.ReadByte();
                        break;
                    case 0x02: // via
                        var via = new Uri(reader.ReadString());
                        dispatcher = services.Hosts.Values.SelectMany(h => h.ChannelDispatchers)
                            .FirstOrDefault(d => d.ListenUri.Port == port && d.ListenUri.AbsolutePath == via.AbsolutePath);
                        if (dispatcher == null)
                        {
                            return;
                        }
                        instance = Activator.CreateInstance(dispatcher.Host.ServiceType);
                        break;
                    case 0x0C: // preamble end
                        writer.Write((byte)0x0B);
                        break;
                    case 0x06: // sized envelope
                        int size = reader.Read7BitEncodedInt();
                        if (dispatcher == null || size > dispatcher.Binding.MaxReceivedMessageSize)
                        {
                            return;
                        }
                        var request = encoder.ReadMessage(new ArraySegment<byte>(reader.ReadBytes(size)), buffers);
                        var reply = encoder.WriteMessage(Dispatch(dispatcher, instance!, request), int.MaxValue, buffers);
                        writer.Write((byte)0x06);
                        writer.Write7BitEncodedInt(reply.Count);
                        writer.Write(reply.AsSpan());
                        break;
                    case 0x07: // end
                        writer.Write((byte)0x07);
                        return;
                    default:
                        return;
                }
            }
        }
        catch (IOException) // the client went away
        {
        }
    }

    static Message Dispatch(ChannelDispatcher dispatcher, object instance, Message received)
    {
        Message reply;
        try
        {
            // Actions are matched only as the tempuri.org namespace, the contract's type name and
            // the method's name, whereas CoreWCF also honours the names, namespaces and actions
            // set on the contract and operation attributes.
            var (endpoint, operation) = dispatcher.Endpoints
                .SelectMany(e => e.Contract.GetMethods().Select(m => (e, m)))
                .FirstOrDefault(o => o.m.IsDefined(typeof(OperationContractAttribute)) && $"{Namespace}{o.e.Contract.Name}/{o.m.Name}" == received.Headers.Action);
            if (operation == null)
            {
                throw new ActionNotSupportedException($"No operation has the action {received.Headers.Action}.");
            }

            var inspectors = endpoint.DispatchRuntime.MessageInspectors;
            var states = new object?[inspectors.Count];
            var request = new ServiceMessage(received);
            for (int i = 0; i < inspectors.Count; i++)
            {
                // The channel and the instance context are passed as null here, whereas CoreWCF
                // hands each inspector the live channel and instance context.
                states[i] = inspectors[i].AfterReceiveRequest(ref request, null!, null!);
            }

            using (request)
            {
                var body = request.GetReaderAtBodyContents();
                body.ReadStartElement(operation.Name, Namespace);
                var arguments = operation.GetParameters()
                    .Select(p => new DataContractSerializer(p.ParameterType, p.Name!, Namespace).ReadObject(body)).ToArray();
                var result = operation.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, arguments, null);
                var response = new ServiceMessage(Message.CreateMessage(received.Version, received.Headers.Action + "Response",
                    new OperationResult(operation.Name, operation.ReturnType, result)));
                for (int i = 0; i < inspectors.Count; i++)
                {
                    inspectors[i].BeforeSendReply(ref response, states[i]);
                }
                reply = response.Inner;
            }
        }
        catch (Exception e)
        {
            // With IncludeExceptionDetailInFaults set, this stub puts only the exception's message
            // into the fault reason, whereas CoreWCF sends an ExceptionDetail fault that also
            // carries the exception's type and stack trace.
            reply = Message.CreateMessage(received.Version, new FaultCode("Receiver"),
                dispatcher.Host.Options.DebugBehavior.IncludeExceptionDetailInFaults ? e.Message : "The server was unable to process the request due to an internal error.",
                "http://www.w3.org/2005/08/addressing/soap/fault");
        }
        reply.Headers.RelatesTo = received.Headers.MessageId;
        return reply;
    }

    sealed class OperationResult(string operation, Type type, object? result) : BodyWriter(true)
    {
        protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
        {
            writer.WriteStartElement(operation + "Response", Namespace);
            new DataContractSerializer(type, operation + "Result", Namespace).WriteObject(writer, result);
            writer.WriteEndElement();
        }
    }
}
