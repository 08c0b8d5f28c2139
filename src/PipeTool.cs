/*
 * Gives the library a way to talk to a local service over a named pipe. It also declares SSPI
 * entry points, struct layouts and status constants in SspiNative. NamedPipeClient keeps one pipe
 * handle, so Connect must succeed before any read or send, and Close releases the handle. Every
 * frame starts with big-endian 32-bit fields: magic, type and length. ReadMessage expects a
 * 12-byte header, while each Send method writes a 16-byte header that adds a payload length.
 * SendMailMessage sends pseudo-header lines and an optional server block ahead of the encoded
 * mail, and their write order must match the length written in the header.
 */
using System;
using System.Text;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Net;

namespace EASendMail
{
/// <summary>
/// Static Secur32 entry points, the sequential struct layouts they take, and the flag and status
/// constants they are called with; nothing here holds state.
/// </summary>
internal class SspiNative
{
    #region API declaration

    /// <summary>
    /// The package name is a raw pointer, so the caller marshals the string in the encoding that
    /// matches the W or A variant; the info block returned through ppPackageInfo is allocated by
    /// SSPI and is released with FreeContextBuffer.
    /// </summary>
    [DllImport ("Secur32.dll", SetLastError=true)]
    public static extern Int32 QuerySecurityPackageInfoW(IntPtr pszPackageName, 
        ref IntPtr ppPackageInfo); 

    [DllImport ("Secur32.dll", SetLastError=true)]
    public extern static Int32 QuerySecurityPackageInfoA (
        IntPtr pszPackageName,
        ref IntPtr ppPackageInfo
    );

    [DllImport ("Secur32.dll", SetLastError=true)]
    public static extern Int32 FreeContextBuffer( IntPtr pvContextBuffer );  

    /// <summary>
    /// fCredentialUse takes one of the SECPKG_CRED_* values below; the handle comes back through
    /// phCredential and is released with FreeCredentialsHandle.
    /// </summary>
    [DllImport ("Secur32.dll", SetLastError=true)]
    public static extern Int32 AcquireCredentialsHandleW(IntPtr pszPrincipal, 
        IntPtr pszPackage, UInt32 fCredentialUse, IntPtr pvLogonId, 
        IntPtr pAuthData, IntPtr pGetKeyFn, IntPtr pvGetKeyArgument, 
        ref SecurityHandle phCredential, IntPtr ptsExpiry) ;

    /// <summary>
    /// phContext is a plain IntPtr, so IntPtr.Zero can be passed on the first call; fContextReq is
    /// an OR of ISC_REQ_* bits, and the Int32 result is compared with the SEC_I_* and SEC_E_*
    /// codes.
    /// </summary>
    [DllImport ("Secur32.dll", SetLastError=true)]
    public static extern Int32 InitializeSecurityContextW(ref SecurityHandle phCredential, 
        IntPtr phContext, IntPtr pszTargetName, UInt32 fContextReq, 
        UInt32 Reserved1, UInt32 TargetDataRep, IntPtr pInput, 
        UInt32 Reserved2, ref SecurityHandle phNewContext, 
        IntPtr pOutput, ref UInt32 contextAttr, IntPtr ptsExpiry);
  
    [DllImport ("Secur32.dll", SetLastError=true)]
    public static extern Int32 CompleteAuthToken(ref SecurityHandle phContext,
        IntPtr pToken );

    [DllImport ("Secur32.dll", SetLastError=true)]
    public static extern Int32 DeleteSecurityContext(ref SecurityHandle phContext ) ;  

    [DllImport ("Secur32.dll", SetLastError=true)]
    public static extern Int32 FreeCredentialsHandle(ref SecurityHandle phCredential );

    [DllImport ("Secur32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    public static extern Int32 QueryContextAttributes(ref SecurityHandle phContext, 
        UInt32 ulAttribute, IntPtr pBuffer);

    /// <summary>
    /// pMessage points, through SecBufferDesc.Buffers, to Count SecBuffer entries typed with the
    /// SECBUFFER_* values.
    /// </summary>
    [DllImport ("Secur32.dll", SetLastError=true)]
    public static extern Int32 EncryptMessage(ref SecurityHandle phContext,
        UInt32 qop, ref SecBufferDesc pMessage, UInt32 MessageSeqNo );

    [DllImport ("Secur32.dll", SetLastError=true)]
    public static extern Int32 DecryptMessage(ref SecurityHandle phContext,
        ref SecBufferDesc pMessage, UInt32 MessageSeqNo, 
        ref UInt32 pfQOP);

    /// <summary>
    /// A credential or context handle made of two pointer-sized words, passed by ref so the native
    /// call can fill it in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct SecurityHandle 
    {
        public IntPtr LowerHandle; 
        public IntPtr UpperHandle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ChannelBindings 
    {
        public UInt32 Capabilities;
        public UInt16 Version;
        public UInt16 RpcId;
        public UInt32 MaxToken;
        public IntPtr Name;
        public IntPtr Comment;
    }

    /// <summary>
    /// Count gives the number of SecBuffer entries in the array at Buffers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=4, CharSet = CharSet.Ansi)]
    public struct SecBufferDesc 
    {
        public UInt32 Version; 
        public UInt32 Count; 
        public IntPtr Buffers;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ContextAttributeBlock 
    {
        /// <summary>
        /// The padding int places the bindings pointer after 8 bytes on both 32-bit and 64-bit
        /// layouts.
        /// </summary>
        private UInt32 bindingsLength;
        private int padding;
        private IntPtr bindings; 
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct SecBuffer 
    {
        public UInt32 BufferSize;
        public UInt32 BufferType;
        public IntPtr BufferPointer ;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct AuthIdentity 
    {
        public IntPtr User;
        public UInt32 UserLength;
        public IntPtr Domain;
        public UInt32 DomainLength; 
        public IntPtr Password; 
        public UInt32 PasswordLength; 
        public UInt32 Flags; 
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct NativeBlob
    {
        public IntPtr Pointer;
        public UInt32 Length;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct SecurityTokenInfo
    {
        public UInt32 Length;
        public IntPtr Pointer;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct SecurityCredentialInfo
    {
        public UInt32 Version;
        public UInt32 CredentialFormat;
        public UInt32 Flags;
        public IntPtr Name2;
        public UInt32 Size;
        public IntPtr PointerOne;
        public IntPtr PointerTwo;
        public IntPtr PointerThree;
        public IntPtr PointerFour;
        public IntPtr PointerFive;
    }

    /// <summary>
    /// Filled by QueryContextAttributes with SECPKG_ATTR_STREAM_SIZES; the header and trailer sizes
    /// bound the SECBUFFER_STREAM_HEADER and SECBUFFER_STREAM_TRAILER buffers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct StreamSizes
    {
        public UInt32 HeaderSize;
        public UInt32 TrailerSize;
        public UInt32 MaximumMessageSize;
        public UInt32 BufferCount;
        public UInt32 BlockSize;
    }

    /// <summary>
    /// Protocols takes SP_PROT_* bits, Flags takes SCH_CRED_* bits, and Version takes
    /// SCHANNEL_CRED_VERSION.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct SchannelCredentials
    {
        public UInt32 Version;
        public UInt32 CredentialCount;
        public IntPtr Certificates;
        public IntPtr RootStore;
        public UInt32 MapperCount;
        public IntPtr Mappers;
        public UInt32 AlgorithmCount;
        public IntPtr Algorithms;
        public UInt32 Protocols;
        public UInt32 MinCipherStrength;
        public UInt32 MaxCipherStrength;
        public UInt32 SessionLifespan;
        public UInt32 Flags;
        public UInt32 CredentialFormat;
    }

    /// <summary>
    /// Being a struct, a NegotiationState is copied on assignment, so updates must be made to the
    /// stored instance, not to a local copy.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct NegotiationState
    {
        /// <summary>
        /// Under default marshaling, a bool field in a struct becomes a 4-byte Win32 BOOL.
        /// </summary>
        public bool Initialized;
        public bool CredentialAcquired;
        public bool ContextCreated;
        public SecurityHandle CredentialHandle;
        public SecurityHandle ContextHandle;
    }

    #region Types and constants

    public static readonly string UnifiedSecurityProviderName = "Microsoft Unified Security Protocol Provider";
    public static readonly uint CredentialFlagsBase = 41984;

    //Credential use flag
    public static readonly uint SECPKG_CRED_INBOUND = 1;
    public static readonly uint SECPKG_CRED_OUTBOUND = 2;
    public static readonly uint SECPKG_CRED_BOTH = 3;
    public static readonly uint SECPKG_CRED_DEFAULT = 4;

    /// <summary>
    /// Masks the top four bits of a status code. SEC_E_INCOMPLETE_MESSAGE (0x80090318) masks to
    /// 0x80000000, while SEC_I_CONTINUE_NEEDED (590610, which is 0x00090312) masks to 0, which
    /// separates errors from informational results.
    /// </summary>
    public static readonly uint ErrorSeverityMask = 0xF0000000;

    public static readonly uint SCH_CRED_NO_DEFAULT_CREDS = 16;
    public static readonly uint SCH_CRED_MANUAL_CRED_VALIDATION = 8;
    public static readonly uint SP_PROT_SSL3_CLIENT = 32;
    public static readonly uint SCHANNEL_CRED_VERSION = 4;
    public static readonly uint SP_PROT_TLS1_CLIENT = 128;
    public static readonly uint SP_PROT_SSL2_CLIENT = 8;
    public static readonly uint SEC_E_OK = 0;

    /// <summary>
    /// These are uint, but the extern functions return Int32, so comparisons need a cast;
    /// SEC_E_INCOMPLETE_MESSAGE exceeds int.MaxValue and shows up as a negative Int32.
    /// </summary>
    public static readonly uint SEC_I_CONTINUE_NEEDED = 590610;
    public static readonly uint SEC_I_COMPLETE_AND_CONTINUE = 590612;
    public static readonly uint SEC_I_COMPLETE_NEEDED = 590611;
    public static readonly uint SEC_E_INCOMPLETE_MESSAGE = 0x80090318;
    public static readonly uint SEC_I_INCOMPLETE_CREDENTIALS = 590624;

    public static readonly uint SECPKG_ATTR_STREAM_SIZES = 4;
    /// <summary>
    /// Each ISC_REQ value is a single bit meant to be ORed together; for example
    /// 8|4|16|256|16384|32768 gives 49436.
    /// </summary>
    public static readonly uint ISC_REQ_SEQUENCE_DETECT = 8;
    public static readonly uint ISC_REQ_REPLAY_DETECT = 4;
    public static readonly uint ISC_REQ_CONFIDENTIALITY = 16;
    public static readonly uint ISC_REQ_ALLOCATE_MEMORY = 256;
    public static readonly uint ISC_REQ_EXTENDED_ERROR = 16384;
    public static readonly uint ISC_REQ_STREAM = 32768;
    public static readonly uint SECURITY_NATIVE_DREP = 16;
    public static readonly uint SECBUFFER_VERSION = 0;
    /// <summary>
    /// SECBUFFER_EMPTY and SECBUFFER_VERSION share the value 0 but go in different fields
    /// (BufferType and Version).
    /// </summary>
    public static readonly uint SECBUFFER_EMPTY = 0;
    public static readonly uint SECBUFFER_DATA = 1;
    public static readonly uint SECBUFFER_TOKEN = 2;
    public static readonly uint SECBUFFER_EXTRA = 5;
    public static readonly uint SECBUFFER_STREAM_TRAILER = 6;
    public static readonly uint SECBUFFER_STREAM_HEADER = 7;
    /// <summary>
    /// Declared as int, unlike the uint constants around it, so it may need a cast before it is
    /// stored in AuthIdentity.Flags.
    /// </summary>
    public static readonly int SEC_WINNT_AUTH_IDENTITY_UNICODE = 2;

    #endregion;

    #endregion;
}

/// <summary>
/// Owns one pipe handle in hPipe; every read and write goes through that handle, so calls must
/// follow Connect and precede Close.
/// </summary>
internal sealed class NamedPipeClient
{
    #region API declaration

    /// <summary>
    /// CharSet.Ansi marshals pipeName as an ANSI string; with OPEN_EXISTING the call fails unless a
    /// server has already created the pipe.
    /// </summary>
    [DllImport("Kernel32.dll", SetLastError=true, CharSet=CharSet.Ansi)] 
    private static extern IntPtr CreateFileA( 
        String lpFileName,
        UInt32 dwDesiredAccess,
        UInt32 dwShareMode,
        IntPtr lpSecurityAttributes,
        UInt32 dwCreationDisposition,
        UInt32 dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    /// <summary>
    /// Callers pass no OVERLAPPED, so the read is synchronous, and they judge progress by the byte
    /// count rather than by the bool result.
    /// </summary>
    [DllImport("Kernel32.dll", SetLastError=true, CharSet=CharSet.Ansi)]
    private static extern bool ReadFile(IntPtr hFile,         
        IntPtr lpBuffer,
        UInt32 nNumberOfBytesToRead,  
        ref UInt32 lpNumberOfBytesRead,  
        IntPtr lpOverlapped);

    /// <summary>
    /// Synchronous like ReadFile; WriteBytes checks lpNumberOfBytesWritten rather than the return
    /// value.
    /// </summary>
    [DllImport("Kernel32.dll", SetLastError=true, CharSet=CharSet.Ansi)]
    private static extern bool WriteFile(IntPtr hFile,         
        IntPtr lpBuffer,
        UInt32 nNumberOfBytesToWrite,  
        ref UInt32 lpNumberOfBytesWritten,  
        IntPtr lpOverlapped);

    [DllImport("Kernel32.dll", SetLastError=true, CharSet=CharSet.Ansi)]
    private static extern bool CloseHandle( 
        IntPtr hFile);
    
    /// <summary>
    /// Blocks for up to nTimeOut milliseconds until an instance of the pipe can accept a
    /// connection.
    /// </summary>
    [DllImport("Kernel32.dll", SetLastError=true, CharSet=CharSet.Ansi)]
    private static extern bool WaitNamedPipeA(
        String lpNamedPipeName,
        UInt32 nTimeOut);

    /// <summary>
    /// The two null pointers leave the collection count and timeout unchanged, so only the mode
    /// passed in lpMode is applied.
    /// </summary>
    [DllImport("Kernel32.dll", SetLastError=true, CharSet=CharSet.Ansi)]
    private static extern bool SetNamedPipeHandleState(
        IntPtr hNamedPipe,
        ref UInt32 lpMode,
        IntPtr lpMaxCollectionCount,
        IntPtr lpCollectDataTimeout);

    #endregion;

    /// <summary>
    /// The "." server part names a pipe on the local machine.
    /// </summary>
    private static String pipeName = @"\\.\pipe\{60D44363-67D1-48ba-96A2-600D04F4F228}";

    /// <summary>
    /// Static fields are initialized before any instance exists, so hPipe starts as -1 even though
    /// it is declared above INVALID_HANDLE_VALUE; -1 means "no open handle".
    /// </summary>
    private IntPtr hPipe = INVALID_HANDLE_VALUE;
    private static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    private static uint OPEN_EXISTING = 3;
    private static uint GENERIC_READ = 0x80000000;
    private static uint GENERIC_WRITE = 0x40000000;
    private static uint ERROR_PIPE_BUSY = 231;
    private static uint PIPE_READMODE_MESSAGE = 0x00000002;
    private static uint SECURITY_IDENTIFICATION = 0x00000000;
    /// <summary>
    /// The incoming header is three 32-bit fields (magic, type, length), 12 bytes in all; outgoing
    /// frames add a fourth field and use 16.
    /// </summary>
    private static int headerLength = 12;
    /// <summary>
    /// Written first in every outgoing frame and compared with the first field of every incoming
    /// one.
    /// </summary>
    public static int MagicNumber = 61185;

    /// <summary>
    /// After ReadMessage these fields hold host-order values; SendDataMessage converts them back to
    /// network order when it writes them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct PipeMessageHeader
    {
        public int Magic;
        public PipeMessageType Type;
        public int Length;
    }

    /// <summary>
    /// PayloadLength is Header.Length minus the 4-byte inner length field, and data is the payload
    /// decoded with Encoding.Default.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct PipeMessage
    {
        public PipeMessageHeader Header;
        public int PayloadLength;
        public String data;
    }

    /// <summary>
    /// Values travel on the pipe as big-endian int32; the senders here set Mail or Instance
    /// themselves, while SendDataMessage sends whatever type the message carries.
    /// </summary>
    public enum PipeMessageType
    {
        Kind0 = 0,
        Mail = 1,
        Disconnect = 2,
        Kind3 = 3,
        Kind4 = 4,
        Kind5 = 5,
        Cancel = 6,
        Kind7 = 7,
        Instance = 8,
    }

    /// <summary>
    /// The loop ends only when a handle opens or an exception is thrown. A successful
    /// WaitNamedPipeA does not reserve the instance for this client, so the open is retried instead
    /// of assumed.
    /// </summary>
    public void Connect()
    {
        while (true)
        {

            // Share mode 0, default security and no flags give an exclusive, synchronous handle.
            hPipe = CreateFileA(pipeName, GENERIC_READ | GENERIC_WRITE,
                0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);

            // Break if the pipe handle is valid. 

            if (hPipe != INVALID_HANDLE_VALUE)
            {
                // SECURITY_IDENTIFICATION is 0, so the mode passed is 2, PIPE_READMODE_MESSAGE,
                // which makes reads follow message boundaries.
                uint Server = SECURITY_IDENTIFICATION | PIPE_READMODE_MESSAGE;
                SetNamedPipeHandleState(hPipe, ref Server, (IntPtr)0, (IntPtr)0);
                break;
            }

            // Exit if an error other than ERROR_PIPE_BUSY occurs. 

            int err = NativeCrypto.GetLastErrorCode();
            // Any failure other than "all instances busy" is final and becomes a Win32Exception
            // carrying the code.
            if (err != (int)ERROR_PIPE_BUSY) 
            {
                throw new Win32Exception(err);
            } 

            // All pipe instances are busy, so wait for 10 seconds. 

            if (!WaitNamedPipeA(pipeName, 10 * 1000)) 
            {   
                // The wait failed or timed out after 10 seconds; the code from that failure is
                // thrown.
                err = NativeCrypto.GetLastErrorCode();
                throw new Win32Exception(err);
            } 
        }//end of while(true)       
    }

    /// <summary>
    /// Reads exactly 12 header bytes, converts each field from big-endian, and checks magic and
    /// length before reading the body. It then reads Header.Length bytes and decodes everything
    /// after the first 4. For example, a Length of 10 reads 10 bytes and decodes bytes 4 to 9 as a
    /// 6-byte string.
    /// </summary>
    public PipeMessage ReadMessage()
    {
        byte[] databuffer = new byte[headerLength];
        ReadBytes(databuffer, 0, headerLength);

        // ReadInt32 uses native byte order and NetworkToHostOrder swaps it. On a little-endian
        // host the bytes 00 00 00 08 read as 0x08000000 and swap back to 8, which is Instance.
        IntPtr headerBuffer =  Marshal.AllocHGlobal(headerLength);

        Marshal.Copy(databuffer, 0, headerBuffer, headerLength);

        int sig, type, dataLen;

        sig = Marshal.ReadInt32(headerBuffer);
        type = Marshal.ReadInt32(IntPtr.Add(headerBuffer, 4));
        dataLen = Marshal.ReadInt32(IntPtr.Add(headerBuffer, 8));

        PipeMessage data = new PipeMessage();

        data.Header.Magic = IPAddress.NetworkToHostOrder(sig);
        data.Header.Type = (PipeMessageType)IPAddress.NetworkToHostOrder(type);
        data.Header.Length = IPAddress.NetworkToHostOrder(dataLen);

        Marshal.FreeHGlobal(headerBuffer);

        // The signature is checked only after the unmanaged buffer is freed, so the exception does
        // not leave it allocated.
        if (data.Header.Magic != MagicNumber)
        {
            throw new InvalidDataException("Invalid pipe message signature.");
        }

        // The body must at least hold the 4-byte inner length field that is skipped below; a
        // Length of exactly 4 yields an empty string.
        if (data.Header.Length < 4)
        {
            throw new InvalidDataException("Invalid pipe message length.");
        }

        databuffer = new byte[data.Header.Length];
        ReadBytes(databuffer, 0, data.Header.Length);

        // The inner length bytes are skipped, not decoded, so PayloadLength comes from the header
        // alone.
        data.PayloadLength = data.Header.Length - 4;
        data.data = Encoding.Default.GetString(databuffer, 4, data.PayloadLength);
        return data;
    }

    /// <summary>
    /// Frames "inst: {str}\r\n" as an Instance message. For str "A" the body is 9 bytes, so the
    /// length fields are 13 and 9 and the whole frame is 25 bytes.
    /// </summary>
    public void SendInstanceMessage(String str)
    {
        int magic = IPAddress.HostToNetworkOrder(MagicNumber);
        int t = IPAddress.HostToNetworkOrder((int)PipeMessageType.Instance);

        String str2 = String.Format("inst: {0}\r\n", str);
        byte[] bstr = Encoding.Default.GetBytes(str2);
        int bstrLen = bstr.Length;

        // The outer length counts the 4-byte inner length field plus the body, matching what
        // ReadMessage expects at the receiving end.
        int tlen = IPAddress.HostToNetworkOrder(4 + bstrLen);
        int dlen = IPAddress.HostToNetworkOrder(bstrLen); 

        // Values already swapped to network order are written with native-order WriteInt32 and
        // then copied out, which leaves big-endian bytes in b.
        IntPtr buffer = Marshal.AllocHGlobal(16);
        Marshal.WriteInt32(buffer, magic);
        Marshal.WriteInt32(IntPtr.Add(buffer, 4), t);
        Marshal.WriteInt32(IntPtr.Add(buffer, 8), tlen);
        Marshal.WriteInt32(IntPtr.Add(buffer, 12), dlen);

        byte[] b = new byte[16 + bstrLen];

        Marshal.Copy(buffer, b, 0, 16);
        Marshal.FreeHGlobal(buffer);

        Buffer.BlockCopy(bstr, 0, b, 16, bstrLen);

        WriteBytes(b, 0, b.Length);
    }

    /// <summary>
    /// Sends a Mail frame whose body is the optional server block followed by data; data must not
    /// be null because its Length is read first.
    /// </summary>
    public void SendConfigMessage(SmtpServer server, byte[] data)
    {
        int magic = IPAddress.HostToNetworkOrder(MagicNumber);
        int t = IPAddress.HostToNetworkOrder((int)PipeMessageType.Mail);
        int dataLen = data.Length; 
        byte[] svrData = null;

        // With a null server the body is data alone, and dlen counts only data.Length.
        if (server != null)
        {
            svrData = SmtpServerToByte(server);
        }

        if (svrData != null)
        {
            dataLen += svrData.Length;
        }

        int tlen = IPAddress.HostToNetworkOrder(4 + dataLen);
        int dlen = IPAddress.HostToNetworkOrder(dataLen); 

        IntPtr buffer = Marshal.AllocHGlobal(16);
        Marshal.WriteInt32(buffer, magic);
        Marshal.WriteInt32(IntPtr.Add(buffer, 4), t);
        Marshal.WriteInt32(IntPtr.Add(buffer, 8), tlen);
        Marshal.WriteInt32(IntPtr.Add(buffer, 12), dlen);

        byte[] b = new byte[16];
        Marshal.Copy(buffer, b, 0, 16);
        Marshal.FreeHGlobal(buffer);

        // The header, server block and data go out in separate WriteBytes calls, so dlen must
        // equal the combined size of the later two.
        WriteBytes(b, 0, b.Length);

        if (svrData != null)
        {
            WriteBytes(svrData, 0, svrData.Length);
        }

        WriteBytes(data, 0, data.Length);
    }

    /// <summary>
    /// Frames a mail as a Mail message. The body holds pseudo-header lines followed by the encoded
    /// mail, in this order: X-DK-File, server block, X-Charset, X-DeliveryNotification, X-Sender,
    /// X-Rcpt-To. dataLen must equal their total, because the write sequence at the end has to
    /// match it.
    /// </summary>
    public void SendMailMessage(SmtpServer server, SmtpMail oMail)
    {
        //remove X-DK-File if existed
        String strDKFile = oMail.Headers.GetValueOfKey("X-DK-File");
        // X-DK-File is blanked before encoding so the encoded content does not carry it, then
        // restored afterwards so oMail ends up unchanged.
        if (strDKFile.Length > 0)
        {
            oMail.Headers.ReplaceHeader("X-DK-File", "");
        }

        // Without a server the content is encoded for SMTP.
        ServerProtocol protocol = ServerProtocol.SMTP;
        if (server != null)
        {
            protocol = server.Protocol;
        }

        byte[] data = oMail.GetEncodedContent(protocol);

        //append X-DK-File header
        if (strDKFile.Length > 0)
        {
            oMail.Headers.ReplaceHeader("X-DK-File", strDKFile);
        }

        int magic = IPAddress.HostToNetworkOrder(MagicNumber);
        int t = IPAddress.HostToNetworkOrder((int)PipeMessageType.Mail);
        int dataLen = data.Length; 

        byte[] dkData = null;
        Encoding ec;
        if (strDKFile.Length > 0)
        {
            // The X-DK-File, X-Sender and X-Rcpt-To lines use the mail's own charset; the
            // X-Charset and notification lines use Encoding.Default; the server block is UTF-8.
            ec = Encoding.GetEncoding(oMail.Charset);
            dkData = ec.GetBytes(string.Format("X-DK-File: {0}\r\n", strDKFile));
        }

        if (dkData != null)
        {
            dataLen += dkData.Length;
        }

        byte[] svrData = null;
        if (server != null)
        {
            svrData = SmtpServerToByte(server);
        }

        if (svrData != null)
        {
            dataLen += svrData.Length;
        }

        //x-sender
        String strSender = "";
        byte[] senderdata = null;
        // X-Sender is added only when the mail has no non-blank X-Sender; it uses ReturnPath if
        // its address is non-empty, otherwise From.
        if (oMail.Headers.GetValueOfKey("X-Sender").Trim().Length == 0)
        {
            strSender = "X-Sender:";
            if (oMail.ReturnPath.Address.Length == 0)
            {
                strSender += oMail.From.ToEncodedString(oMail.HeaderEncoding, oMail.Charset);
            }
            else
            {
                strSender += oMail.ReturnPath.ToEncodedString(oMail.HeaderEncoding, oMail.Charset);
            }

            strSender += "\r\n";
            ec = Encoding.GetEncoding(oMail.Charset);
            senderdata = ec.GetBytes(strSender);
        }

        //x-charset
        string strCharset = string.Format("X-Charset:{0}\r\n", oMail.Charset);
        byte[] charsetdata = Encoding.Default.GetBytes(strCharset);
        dataLen += charsetdata.Length;

        // The option is sent as its integer value; for example, 0 gives
        // "X-DeliveryNotification:0\r\n", which is 26 bytes.
        string strNotify = string.Format("X-DeliveryNotification:{0}\r\n", (int)oMail.DeliveryNotification);
        byte[] notifydata = Encoding.Default.GetBytes(strNotify);
        dataLen += notifydata.Length;

        if (senderdata != null)
        {
            dataLen += senderdata.Length;
        }

        //x-rcpt-to
        string strRcpt = "";
        byte[] rcptdata = null;
        // As with X-Sender, X-Rcpt-To is generated from Recipients only when the mail does not
        // already carry it.
        if (oMail.Headers.GetValueOfKey("X-Rcpt-To").Trim().Length == 0)
        {
            strRcpt = "X-Rcpt-To:";
            strRcpt += oMail.Recipients.ToEncodedString(oMail.HeaderEncoding, oMail.Charset);
            strRcpt += "\r\n";
            ec = Encoding.GetEncoding(oMail.Charset);
            rcptdata = ec.GetBytes(strRcpt);
        }
        
        if (rcptdata != null)
        {
            dataLen += rcptdata.Length;
        }

        // For example, with 100 bytes of content, charset "utf-8" (a 17-byte line), the 26-byte
        // notification line and no other lines, dataLen is 143 and tlen is 147.
        int tlen = IPAddress.HostToNetworkOrder(4 + dataLen);
        int dlen = IPAddress.HostToNetworkOrder(dataLen);


        IntPtr buffer = Marshal.AllocHGlobal(16);
        Marshal.WriteInt32(buffer, magic);
        Marshal.WriteInt32(IntPtr.Add(buffer, 4), t);
        Marshal.WriteInt32(IntPtr.Add(buffer, 8), tlen);
        Marshal.WriteInt32(IntPtr.Add(buffer, 12), dlen);

        byte[] b = new byte[16];
        Marshal.Copy(buffer, b, 0, 16);
        Marshal.FreeHGlobal(buffer);

        // This write order must match the parts added into dataLen above, or the receiving end
        // will misread the frame.
        WriteBytes(b, 0, b.Length);
        if (dkData != null)
        {
            WriteBytes(dkData, 0, dkData.Length);
        }
        if (svrData != null)
        {
            WriteBytes(svrData, 0, svrData.Length);
        }
        WriteBytes(charsetdata, 0, charsetdata.Length);
        WriteBytes(notifydata, 0, notifydata.Length);
        if (senderdata != null)
        {
            WriteBytes(senderdata, 0, senderdata.Length);
        }
        if (rcptdata != null)
        {
            WriteBytes(rcptdata, 0, rcptdata.Length);
        }
        WriteBytes(data, 0, data.Length);

    }

    /// <summary>
    /// The struct arrives by value, so overwriting Magic changes only this copy. The lengths are
    /// taken as stored and are not recomputed from data.data, so the caller must keep Header.Length
    /// and PayloadLength consistent with the encoded string.
    /// </summary>
    public void SendDataMessage(PipeMessage data)
    {
        data.Header.Magic = IPAddress.HostToNetworkOrder(MagicNumber);
        int type = IPAddress.HostToNetworkOrder((int)data.Header.Type);
        int tlen = IPAddress.HostToNetworkOrder(data.Header.Length);
        int dlen = IPAddress.HostToNetworkOrder(data.PayloadLength);

        IntPtr buffer = Marshal.AllocHGlobal(16);
        Marshal.WriteInt32(buffer, data.Header.Magic);
        Marshal.WriteInt32(IntPtr.Add(buffer, 4), type);
        Marshal.WriteInt32(IntPtr.Add(buffer, 8), tlen);
        Marshal.WriteInt32(IntPtr.Add(buffer, 12), dlen);

        byte[] b = new byte[16];
        Marshal.Copy(buffer, b, 0, 16);
        Marshal.FreeHGlobal(buffer);

        // The body is encoded with Encoding.Default, the same encoding ReadMessage uses to decode.
        byte[] bstr = Encoding.Default.GetBytes(data.data);
        WriteBytes(b, 0, b.Length);
        WriteBytes(bstr, 0, bstr.Length);
    }

    /// <summary>
    /// Writes len bytes starting at offset, in chunks of at most 8194 bytes, each copied through an
    /// unmanaged buffer. For example, 20000 bytes go out as 8194, 8194 and 3612. A write that
    /// reports zero bytes throws.
    /// </summary>
    public void WriteBytes(byte[] b, int offset, int len)
    {
        int allLen = len;
        int remainLen = allLen;
        UInt32 dwWrite = 0;
        int nWrite = 8194;
        int nUse = 0;

        while (remainLen > 0)
        {
            if (remainLen > nWrite)
            {
                nUse = nWrite;
            }
            else
            {
                nUse = remainLen;
            }
            
            IntPtr buffer =  Marshal.AllocHGlobal(nUse);

            // The source position is offset plus the bytes already written, so a short write is
            // resumed from where it stopped.
            Marshal.Copy(b, offset + (allLen - remainLen), buffer, nUse);
            dwWrite = 0;

            WriteFile(hPipe, buffer, (uint)nUse, ref dwWrite, IntPtr.Zero); 
            Marshal.FreeHGlobal(buffer);

            if (dwWrite == 0)
            {
                throw new Win32Exception(NativeCrypto.GetLastErrorCode());
            }
            // Only the bytes actually written are subtracted, so a partial write makes the next
            // pass resend the rest.
            remainLen -= (int)dwWrite;
        }
    }

    /// <summary>
    /// Fills b from offset until len bytes have arrived, asking each pass only for the remainder.
    /// Because this is a do-while, a len of 0 still makes one read, gets nothing back and throws.
    /// </summary>
    public void ReadBytes(byte[] b, int offset, int len)
    {
        int allLen = 0;
        do
        {
            UInt32 dwReceived = 0;
            UInt32 bufLen = (uint)(len - allLen);
            IntPtr buffer =  Marshal.AllocHGlobal((int)bufLen);
            // In message mode a read into a buffer smaller than the message reports failure with
            // more data pending but a nonzero count; since only the count is checked, that still
            // counts as progress.
            ReadFile(hPipe, buffer, bufLen, ref dwReceived, IntPtr.Zero);            
            if (dwReceived == 0)
            {
                Marshal.FreeHGlobal(buffer);
                throw new Win32Exception(NativeCrypto.GetLastErrorCode());
            }
            
            // Received bytes land after those already stored, so successive reads assemble one
            // contiguous block.
            Marshal.Copy(buffer, b, offset + allLen, (int)dwReceived);
            Marshal.FreeHGlobal(buffer);
            allLen += (int)dwReceived;
        }
        while (allLen < len);      
    }

    /// <summary>
    /// Builds a folded "X-Delivery-Server:;" header of name="value" pairs, with pairs separated by
    /// ";\r\n\t" continuations and the last one ending in "\r\n". The header is encoded as UTF-8.
    /// </summary>
    private static byte[] SmtpServerToByte(SmtpServer server)
    {
        StringBuilder sb = new StringBuilder();

        sb.Append("X-Delivery-Server:;");
        // Trim is used only for the test; when host is written it keeps the untrimmed value, and
        // when the server is blank the host pair is left out.
        if (server.Server.Trim().Length > 0)
        {
            sb.Append(string.Format("host=\"{0}\";\r\n\t", server.Server));
        }

        sb.Append(string.Format("port=\"{0}\";\r\n\t", server.Port));
        sb.Append(string.Format("user=\"{0}\";\r\n\t", server.User));
        sb.Append(string.Format("password=\"{0}\";\r\n\t", server.Password));
        sb.Append(string.Format("mailfrom=\"{0}\";\r\n\t", server.MailFrom));
        sb.Append(string.Format("helodomain=\"{0}\";\r\n\t", server.HeloDomain));
        // Booleans and enums are written as integers; EHLO becomes 1 or 0.
        sb.Append(string.Format("ehlo=\"{0}\";\r\n\t", server.EHLO ? 1 : 0));
        sb.Append(string.Format("connectType=\"{0}\";\r\n\t", (int)server.ConnectType));
        sb.Append(string.Format("authType=\"{0}\";\r\n\t", (int)server.AuthType));
        sb.Append(string.Format("socksProxyServer=\"{0}\";\r\n\t", server.SocksProxyServer));
        sb.Append(string.Format("socksProxyPort=\"{0}\";\r\n\t", server.SocksProxyPort));
        sb.Append(string.Format("socksProxyUser=\"{0}\";\r\n\t", server.SocksProxyUser));
        sb.Append(string.Format("socksProxyPassword=\"{0}\";\r\n\t", server.SocksProxyPassword));
        sb.Append(string.Format("proxyProtocol=\"{0}\";\r\n\t", (int)server.ProxyProtocol));
        sb.Append(string.Format("protocol=\"{0}\";\r\n\t", (int)server.Protocol));
        sb.Append(string.Format("alias=\"{0}\";\r\n\t", server.Alias));
        sb.Append(string.Format("drafts=\"{0}\";\r\n", server.Drafts));
        byte[] b = Encoding.UTF8.GetBytes(sb.ToString());

        return b;
    }

    /// <summary>
    /// Resetting hPipe makes a second Close a no-op.
    /// </summary>
    public void Close()
    {
        if (hPipe != INVALID_HANDLE_VALUE)
        {
            CloseHandle(hPipe);
            hPipe = INVALID_HANDLE_VALUE;
        }
    }
}

}
