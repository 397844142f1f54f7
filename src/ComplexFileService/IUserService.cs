/*
 * Declares the login and sign-up operations, each returning a user id, or -1 on failure.
 */
using CoreWCF;

namespace ComplexFileService;

[ServiceContract]
public interface IUserService
{

    [OperationContract]
    long Login(string username, string password);

    [OperationContract]
    long SignUp(string username, string password);
}
