/*
 * Registers a MessageInspection on every endpoint of every channel dispatcher, so each incoming
 * request passes through it before reaching FileService. The other IServiceBehavior members do
 * nothing.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;

using CoreWCF;
using CoreWCF.Channels;
using CoreWCF.Description;
using CoreWCF.Dispatcher;

namespace ComplexFileService;

public class MessageMiddleware : IServiceBehavior
{
    public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
    {
    }

    public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
    {
        foreach(var item in serviceHostBase.ChannelDispatchers)
        {
            // The cast assumes each channel dispatcher is a ChannelDispatcher; an item of any
            // other type would throw InvalidCastException here.
            ChannelDispatcher dispatcher = (ChannelDispatcher)item;
            foreach(var endpoint in dispatcher.Endpoints)
            {
                endpoint.DispatchRuntime.MessageInspectors.Add(new MessageInspection());
            }
        }
    }

    public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
    {

    }
}
