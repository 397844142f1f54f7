/*
 * Starts a generic host whose Kestrel listener takes HTTP on Startup.HTTP_PORT and whose NetTcp
 * listener takes Startup.NETTCP_PORT, with Startup supplying the services and the request
 * pipeline.
 */
using CoreWCF.Configuration;
using LocalDB;

namespace ComplexFileService;

public class Program
{

    public static void Main(string[] args)
    {

        CreateHostBuilder(args).Build().Run();
    }


    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseKestrel(options => {
                        // We're using 8088 because 8080 has stinking HTTP bindings built into CoreWCF itself.  Eurgh.
                        options.ListenAnyIP(Startup.HTTP_PORT);
                    }).UseStartup<Startup>().UseNetTcp(Startup.NETTCP_PORT);
                });
}
