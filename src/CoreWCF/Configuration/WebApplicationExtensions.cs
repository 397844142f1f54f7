/*
 * Lets UseServiceModel be called directly on a WebApplication by casting it to
 * IApplicationBuilder, then returns the same app so calls can be chained.
 */
using CoreWCF.Configuration;
namespace CoreWCF.Configuration {
    static class WebApplicationExtensions {
        public static IHost UseServiceModel(this WebApplication app, Action<IServiceBuilder> configureServices) {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }
            ((IApplicationBuilder)app).UseServiceModel(configureServices);
            return app;
        }
    }
}
