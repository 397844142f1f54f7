using System.IO.Hashing;
using System.Security;
using System.Text;
using CoreWCF;
using CoreWCF.Channels;
using CoreWCF.Dispatcher;
using CoreWCF.Description;

namespace ComplexFileService;

/// <summary>
/// Runs on every incoming request before dispatch. Throwing a SecurityException rejects the call.
/// </summary>
public class MessageInspection : IDispatchMessageInspector
{
    const ulong psk_header = 0x21185D560A987F3A; // This is a random static number that the client must use to access the API.

    public object? AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
    {
        // Step 1: Verify PSK is present
        var pskheader_index = request.Headers.FindHeader("PSK", "ComplexFileService");
        if (pskheader_index == -1)
        {
            throw new SecurityException("Missing PSK Header!");
        }

        // Step 2: Verify PSK value is valid
        var psk_string = request.Headers.GetHeader<string>("PSK", "ComplexFileService");
        // Convert.ToUInt64 parses decimal text. Non-numeric or out-of-range text throws
        // FormatException or OverflowException, not SecurityException.
        var psk_value = Convert.ToUInt64(psk_string);
        if (psk_value != psk_header)
        {
            throw new SecurityException("Incorrect PSK value!");
        }

        // Step 3: Verify CRC is Present
        var crcheader_index = request.Headers.FindHeader("CRC", "ComplexFileService");
        if (crcheader_index == -1)
        {
            throw new SecurityException("Missing CRC Header!");
        }

        // Step 4: Verify valid CRC at the end
        uint crc_header = request.Headers.GetHeader<uint>("CRC", "ComplexFileService");
        // CreateBufferedCopy consumes the original request, so it must be replaced from this
        // buffer below. 8128 is the largest body in bytes the buffer will hold.
        MessageBuffer buffer = request.CreateBufferedCopy(8128);
        using (Message duplicate = buffer.CreateMessage())
        {
            var body = duplicate.GetReaderAtBodyContents();
            var body_string = body.ReadInnerXml();
            // The CRC covers the ASCII bytes of the body's inner XML. Non-ASCII characters become
            // '?', so a client must hash the same text the same way.
            var body_array = Encoding.ASCII.GetBytes(body_string);
            var crc_value = Crc32.HashToUInt32(body_array);

            if (crc_value != crc_header)
            {
                throw new SecurityException("Bad CRC value!");
            }
        }

        // Copy the request so that it can be written to and read from
        // Do NOT dispose buffer!  We will be in trouble!
        request = buffer.CreateMessage();

        return null;
    }

    public void BeforeSendReply(ref Message reply, object? correlationState)
    {

    }
}
