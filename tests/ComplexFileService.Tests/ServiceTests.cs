/*
 * The tests start the service host once per test class in a fresh copy of its working files, then
 * call it over unsecured net.tcp through WCF client channels to localhost:1337/netTcp. Every
 * request passes through AuthHeaders, which adds a PSK header and a CRC-32 of the body before
 * sending. The fixture's host, working directory and data stay shared by all tests of the class,
 * so users and files that one test creates are still there for the others. The tests cover login,
 * sign-up, listing, checking, downloading and uploading files, and check that missing or wrong
 * headers bring a fault.
 */
using System.IO.Hashing;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace ComplexFileService.Tests;

[ServiceContract]
public interface IUserService
{
    [OperationContract]
    long Login(string username, string password);

    [OperationContract]
    long SignUp(string username, string password);
}

[ServiceContract]
public interface IFileService
{
    [OperationContract]
    FileStatusEnum CheckFile(string fileIdentifier, long user_id);

    [OperationContract]
    FileStatusEnum UploadFile(string fileIdentifier, byte[] data, long user_id);

    [OperationContract]
    byte[] DownloadFile(string fileIdentifier, long user_id);

    [OperationContract]
    string[] GetFiles(long user_id);
}

// Adds the PSK and CRC headers as MessageInspection checks them; a test may leave either out or spoil it.
class AuthHeaders(string? psk, uint? crcOffset) : IEndpointBehavior, IClientMessageInspector
{
    public object? BeforeSendRequest(ref Message request, IClientChannel channel)
    {
        // A message body can be read only once, so the request is buffered: one copy is read for
        // the CRC and a second one replaces request, so the channel still has an unread body to
        // send.
        MessageBuffer buffer = request.CreateBufferedCopy(8128);
        using (Message copy = buffer.CreateMessage())
        {
            request = buffer.CreateMessage();
            // The CRC covers only the ASCII bytes of the body's inner XML and is computed before
            // the headers are added, so the headers never change it.
            uint crc = Crc32.HashToUInt32(Encoding.ASCII.GetBytes(copy.GetReaderAtBodyContents().ReadInnerXml()));
            if (psk != null) request.Headers.Add(MessageHeader.CreateHeader("PSK", "ComplexFileService", psk));
            // The unsigned sum wraps around, so an offset of 1 on a CRC of 0xFFFFFFFF sends 0; a
            // null offset leaves the header out, as a null psk leaves out PSK.
            if (crcOffset != null) request.Headers.Add(MessageHeader.CreateHeader("CRC", "ComplexFileService", crc + crcOffset.Value));
        }
        return null;
    }

    public void AfterReceiveReply(ref Message reply, object? correlationState) { }
    /// <summary>
    /// Registering here makes the inspector run for every channel the factory creates; the other
    /// behaviour methods have nothing to do.
    /// </summary>
    public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) => clientRuntime.ClientMessageInspectors.Add(this);
    public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
    public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
    public void Validate(ServiceEndpoint endpoint) { }
}

// Starts the service as Program joins it, in a fresh working directory with the demo files.
public sealed class ServiceFixture : IDisposable
{
    readonly IHost host;

    public ServiceFixture()
    {
        // The current directory is process-wide, so both the service and the tests, such as the
        // read of DemoFiles/README.md, resolve relative paths inside this copy.
        string directory = Directory.CreateTempSubdirectory().FullName;
        CopyDirectory(Path.Combine(AppContext.BaseDirectory, "service"), directory);
        Directory.SetCurrentDirectory(directory);
        // Start returns only after the hosted services have started, so the listener is accepting
        // before the first test connects.
        host = Program.CreateHostBuilder([]).Build();
        host.Start();
    }

    static void CopyDirectory(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // Keeping the relative path preserves subfolders, and the parent directories are
            // created first because File.Copy does not create them.
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    public void Dispose() => host.StopAsync().Wait();
}

public class ServiceTests : IClassFixture<ServiceFixture>
{
    const string Psk = "2384758626819014458"; // MessageInspection's psk_header, 0x21185D560A987F3A

    /// <summary>
    /// The defaults send the right PSK and the exact CRC. WCF derives each action from the
    /// contract's interface and method names under tempuri.org, so these interfaces must keep the
    /// service's names for their calls to reach an operation.
    /// </summary>
    static T Client<T>(string? psk = Psk, uint? crcOffset = 0)
    {
        var factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://localhost:1337/netTcp"));
        factory.Endpoint.EndpointBehaviors.Add(new AuthHeaders(psk, crcOffset));
        return factory.CreateChannel();
    }

    /// <summary>
    /// Each read logs in again through a new client, so every test uses the current id of the demo
    /// user.
    /// </summary>
    static long UiUser => Client<IUserService>().Login("UI_User", "UI_User");

    [Fact]
    public void Login_AnswersUserIdOrMinusOne()
    {
        Assert.True(UiUser > 0);
        Assert.Equal(-1, Client<IUserService>().Login("UI_User", "wrong"));
    }

    [Fact]
    public void GetFiles_ListsTheUsersDemoFiles()
    {
        // Contains is used because tests sharing the fixture, such as the upload test, may add
        // files to this user's list.
        string[] files = Client<IFileService>().GetFiles(UiUser);
        Assert.Contains("flower.jpg", files);
        Assert.Contains("README.md", files);
        Assert.Contains("globe.mov", files);
    }

    [Fact]
    public void CheckFile_TellsOwnOthersAndMissingFiles()
    {
        var files = Client<IFileService>();
        Assert.Equal(FileStatusEnum.Good, files.CheckFile("README.md", UiUser));
        Assert.Equal(FileStatusEnum.AccessDenied, files.CheckFile("flag", UiUser));
        Assert.Equal(FileStatusEnum.Bad, files.CheckFile("missing.txt", UiUser));
    }

    [Fact]
    public void DownloadFile_GivesTheOwnerItsBytesAndOthersAFault()
    {
        var files = Client<IFileService>();
        Assert.Equal(File.ReadAllBytes("DemoFiles/README.md"), files.DownloadFile("README.md", UiUser));
        // The service's SOAP fault reaches the client as a FaultException.
        Assert.Throws<FaultException>(() => files.DownloadFile("flag", UiUser));
    }

    [Fact]
    public void SignUp_AnswersANewIdOnceAName()
    {
        var users = Client<IUserService>();
        long id = users.SignUp("New_User", "secret");
        Assert.Equal(id, users.Login("New_User", "secret"));
        // Sign-up depends on the fixture's fresh copy of the data, where New_User does not exist
        // yet; a second sign-up with the same name gives -1.
        Assert.Equal(-1, users.SignUp("New_User", "other"));
    }

    [Fact]
    public void UploadFile_StoresANewNameForItsOwner()
    {
        var files = Client<IFileService>();
        byte[] data = [1, 2, 3];
        Assert.Equal(FileStatusEnum.Good, files.UploadFile("new.bin", data, UiUser));
        Assert.Contains("new.bin", files.GetFiles(UiUser));
        Assert.Equal(data, files.DownloadFile("new.bin", UiUser));
        // Uploading under a name that already exists gives Bad, so a stored file is not
        // overwritten.
        Assert.Equal(FileStatusEnum.Bad, files.UploadFile("new.bin", data, UiUser));
    }

    [Theory]
    [InlineData(null, 0u)]
    [InlineData("1", 0u)]
    [InlineData(Psk, null)]
    [InlineData(Psk, 1u)]
    public void MessageInspection_RefusesMissingOrWrongHeaders(string? psk, uint? crcOffset)
    {
        Assert.Throws<FaultException>(() => Client<IUserService>(psk, crcOffset).Login("UI_User", "UI_User"));
    }
}
