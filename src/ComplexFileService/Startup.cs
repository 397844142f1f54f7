/*
 * Configures the CoreWCF services and one NetTcp address that carries both contracts, attaches the
 * message inspection behavior, then seeds the user and file databases. Seeding runs inside
 * Configure, so startup throws if the admin password file or any demo file is missing relative to
 * the working directory. Two accounts are registered, then logged in to get their ids, and those
 * ids become the owners of the demo files.
 */
using System;
using System.Text;
using CoreWCF;
using CoreWCF.Configuration;
using CoreWCF.Description;

using FileDatabase;
using UserDatabase;
using System.Collections.ObjectModel;

namespace ComplexFileService;

public class Startup
{
    public const int NETTCP_PORT = 1337;
    public const int HTTP_PORT = 8088;

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddServiceModelServices();
        services.AddServiceModelMetadata();
        services.AddSingleton<IServiceBehavior, UseRequestHeadersForMetadataAddressBehavior>();
    }

    /// <summary>
    /// Reads a whole file into memory. The returned stream is left positioned at its end, which
    /// WriteFile handles by resetting Position to zero before copying.
    /// </summary>
    public MemoryStream readFile(string filename)
    {
        MemoryStream mstream = new MemoryStream();
        using (FileStream file = File.Open(filename, FileMode.Open))
        {
            file.CopyTo(mstream);
        }

        return mstream;
    }

    public void Configure(IApplicationBuilder app) {
        app.UseServiceModel(serviceBuilder =>
        {
            NetTcpBinding binding = new NetTcpBinding();
            binding.Security.Mode = SecurityMode.None;
            binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;

            // Requests larger than 4096 bytes are rejected by the binding, so uploaded data must
            // fit within that limit together with the envelope and headers.
            binding.MaxReceivedMessageSize = 4096;

            serviceBuilder.AddService<FileService>(
                serviceOptions => 
                {
                    serviceOptions.BaseAddresses.Add(new Uri($"http://localhost:{HTTP_PORT}/FileService"));
                    serviceOptions.DebugBehavior.IncludeExceptionDetailInFaults = false;
            })
            .AddServiceEndpoint<FileService, IFileService>(binding, $"net.tcp://localhost:{NETTCP_PORT}/netTcp")
            .AddServiceEndpoint<FileService, IUserService>(binding, $"net.tcp://localhost:{NETTCP_PORT}/netTcp");


            serviceBuilder.ConfigureServiceHostBase<FileService>(serviceHost =>
            {   
                Collection<IServiceBehavior> behaviors = serviceHost.Description.Behaviors;
                behaviors.Add(new MessageMiddleware());
            });
        });

        var serviceMetadataBehavior = app.ApplicationServices.GetRequiredService<ServiceMetadataBehavior>();
        serviceMetadataBehavior.HttpGetEnabled = false;

        // Init the DB and demo files
        Console.WriteLine("[*] Setting up DB...");
        string admin_pw = Encoding.ASCII.GetString(readFile("admin_pw.txt").ToArray());
        UserDatabase.UserDatabase u_db = UserDatabase.UserDatabase.Instance;
        // On a later run the database files already hold these users, so registration returns -1
        // from the UNIQUE constraint. The login that follows still finds the stored id as long as
        // the password is unchanged.
        u_db.registerNewUser("Admin", admin_pw);
        u_db.registerNewUser("UI_User", "UI_User");

        long admin_id = u_db.loginUser("Admin", admin_pw);
        long agent_id = u_db.loginUser("UI_User", "UI_User");

        FileDatabase.FileDatabase f_db = FileDatabase.FileDatabase.Instance; 

        f_db.WriteFile("flag", readFile("./DemoFiles/flag.txt"), admin_id);
        f_db.WriteFile("flower.jpg", readFile("./DemoFiles/flower.jpg"), agent_id);
        f_db.WriteFile("README.md", readFile("./DemoFiles/README.md"), agent_id);
        f_db.WriteFile("globe.mov", readFile("./DemoFiles/globe.mov"), agent_id);
    }

}
