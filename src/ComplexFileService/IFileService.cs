/*
 * Declares the file operations contract and the status values it returns; each status has a
 * numeric value (100, 500, 401) and is serialized under the contract name FileStatus.
 */
using CoreWCF;
using System.Runtime.Serialization;

namespace ComplexFileService;

[DataContract(Name = "FileStatus")]
public enum FileStatusEnum
{
    [EnumMember]
    Good = 100,

    [EnumMember] 
    Bad = 500,

    [EnumMember]
    AccessDenied = 401
}

[ServiceContract]
public interface IFileService
{
    [OperationContract]
    FileStatusEnum CheckFile(string fileIdentifier, long user_id);

    [OperationContract]
    FileStatusEnum UploadFile(string fileIdentifier, byte[] data, long user_id);

    /// <summary>
    /// An unknown name yields an empty array rather than a fault.
    /// </summary>
    [OperationContract]
    byte[] DownloadFile(string fileIdentifier, long user_id);

    [OperationContract]
    string[] GetFiles(long user_id);
}
