/*
 * Exposes file and user operations to remote callers by forwarding each call to the shared
 * FileDatabase and UserDatabase singletons. Every file operation takes a caller-supplied user id,
 * which the database layer compares with a file's stored owner id. Login and SignUp return the id
 * that later calls pass in. The class keeps no state beyond the two singleton references.
 */
using CoreWCF;
using CoreWCF.Channels;

using FileDatabase;
using UserDatabase;

namespace ComplexFileService;

[ServiceBehavior(AddressFilterMode = AddressFilterMode.Any)]
public class FileService : IFileService, IUserService
{
    FileDatabase.FileDatabase file_db_ref;
    UserDatabase.UserDatabase user_db_ref;

    public FileService()
    {
        file_db_ref = FileDatabase.FileDatabase.Instance;
        user_db_ref = UserDatabase.UserDatabase.Instance;
    }

    ~FileService()
    {
    }

    public byte[] DownloadFile(string fileIdentifier, long user_id)
    {
        return file_db_ref.ReadFile(fileIdentifier, user_id);
    }


    public FileStatusEnum UploadFile(string fileIdentifier, byte[] data, long user_id)
    {
        // The bytes are wrapped in a MemoryStream because WriteFile copies from a stream. A false
        // result, such as a duplicate name breaking the UNIQUE constraint, maps to Bad.
        return file_db_ref.WriteFile(fileIdentifier, new MemoryStream(data), user_id) ? FileStatusEnum.Good : FileStatusEnum.Bad;
    }

    public FileStatusEnum CheckFile(string fileIdentifier, long user_id)
    {
        // FindFile returns -1 when no row matches, so an unknown name gives Bad rather than
        // AccessDenied.
        long owner_id = file_db_ref.FindFile(fileIdentifier);
        if (owner_id == -1)
        {
            return FileStatusEnum.Bad;
        }
        else if (owner_id == user_id)
        {
            return FileStatusEnum.Good;
        }
        else
        {
            return FileStatusEnum.AccessDenied;
        }
    }

    long IUserService.Login(string username, string password)
    {
        return user_db_ref.loginUser(username, password);
    }

    long IUserService.SignUp(string username, string password)
    {
        return user_db_ref.registerNewUser(username, password);
    }

    public string[] GetFiles(long user_id)
    {
        return file_db_ref.GetUserFiles(user_id);
    }
}
