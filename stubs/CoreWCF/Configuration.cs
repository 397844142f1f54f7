// Stand-in for CoreWCF, which the package registry does not serve: registers the services, builds their hosts
// and runs their behaviours, and serves them over net.tcp.
using CoreWCF.Description;
using CoreWCF.Dispatcher;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CoreWCF.Configuration;

public interface IServiceBuilder
{
    IServiceBuilder AddService<TService>(Action<ServiceOptions>? configureServiceOptions = null) where TService : class;
    IServiceBuilder AddServiceEndpoint<TService, TContract>(NetTcpBinding binding, string address);
    IServiceBuilder ConfigureServiceHostBase<TService>(Action<ServiceHostBase> configureServiceHostBase);
}

public class ServiceOptions
{
    public ICollection<Uri> BaseAddresses { get; } = new List<Uri>();
    public ServiceDebugBehavior DebugBehavior { get; } = new();
}

sealed class ServiceBuilder : IServiceBuilder
{
    internal readonly Dictionary<Type, ServiceHostBase> Hosts = new();

    public IServiceBuilder AddService<TService>(Action<ServiceOptions>? configureServiceOptions = null) where TService : class
    {
        var host = Hosts[typeof(TService)] = new ServiceHostBase(typeof(TService));
        configureServiceOptions?.Invoke(host.Options);
        return this;
    }

    public IServiceBuilder AddServiceEndpoint<TService, TContract>(NetTcpBinding binding, string address)
    {
        var host = Hosts[typeof(TService)];
        var dispatcher = host.ChannelDispatchers.FirstOrDefault(d => d.ListenUri == new Uri(address));
        if (dispatcher == null)
        {
            host.ChannelDispatchers.Add(dispatcher = new ChannelDispatcher(new Uri(address), binding, host));
        }
        dispatcher.Endpoints.Add(new EndpointDispatcher(typeof(TContract)));
        return this;
    }

    public IServiceBuilder ConfigureServiceHostBase<TService>(Action<ServiceHostBase> configureServiceHostBase)
    {
        Hosts[typeof(TService)].Configure += configureServiceHostBase;
        return this;
    }
}

public static class ServiceModelExtensions
{
    public static IServiceCollection AddServiceModelServices(this IServiceCollection services) =>
        services.AddSingleton<ServiceBuilder>();

    public static IServiceCollection AddServiceModelMetadata(this IServiceCollection services) =>
        services.AddSingleton<ServiceMetadataBehavior>();

    public static IApplicationBuilder UseServiceModel(this IApplicationBuilder app, Action<IServiceBuilder> configureServices)
    {
        var builder = app.ApplicationServices.GetRequiredService<ServiceBuilder>();
        configureServices(builder);
        foreach (var host in builder.Hosts.Values)
        {
            host.Configure?.Invoke(host);
            // Only ApplyDispatchBehavior is called on each behaviour here, whereas CoreWCF, like
            // WCF, also calls AddBindingParameters and Validate on every service behaviour.
            foreach (var behavior in host.Description.Behaviors.Concat(app.ApplicationServices.GetServices<IServiceBehavior>()))
            {
                behavior.ApplyDispatchBehavior(host.Description, host);
            }
        }
        return app;
    }

    public static IWebHostBuilder UseNetTcp(this IWebHostBuilder webHostBuilder, int port) =>
        webHostBuilder.ConfigureServices(services => services.AddSingleton<IHostedService>(
            provider => new NetTcpListener(port, provider.GetRequiredService<ServiceBuilder>())));
}
