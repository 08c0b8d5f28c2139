/*
 * Wraps Windows CryptoAPI functions from crypt32 and advapi32 through P/Invoke declarations and
 * sequential-layout structs. It builds three operations on them: hashing, PKCS#7 enveloped
 * encryption for a set of recipient certificate contexts, and signing that embeds the content.
 * EncryptMessage and SignMessage follow the same pattern. They copy the managed input into HGlobal
 * memory and call the native function once with a null output pointer to learn the size. They then
 * allocate that many bytes, call again, and copy the result into a byte array. ComputeHash tries
 * the managed MD5 provider first and falls back to a CryptoAPI verify context. The class keeps no
 * per-call state; its static fields are flag and OID values used to fill the structs.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace EASendMail
{
	#region Win API

	/// <summary>
	/// All shown members are static, so callers use the class only as a namespace for the native
	/// declarations and the three helpers.
	/// </summary>
	internal sealed class NativeCrypto
	{
		#region readonly variables
		public static readonly uint X509AsnEncodingType = 1;
		public static readonly uint Pkcs7AsnEncodingType = 2;

		/// <summary>
		/// Used by EncryptMessage as the last fallback when the per-user key container cannot be
		/// acquired or created.
		/// </summary>
		public static readonly uint CRYPT_MACHINE_KEYSET = 0x00000020;
		public static readonly uint CRYPT_USER_KEYSET    = 0x00001000;

		public static readonly uint EncodingFlagX509 = 1;
		public static readonly uint EncodingFlagPkcs7 = 2;

		/// <summary>
		/// OR'd with PkcsEncodingFlags to form the encoding type passed by EncryptMessage,
		/// SignMessage and the signing-time CryptEncodeObject calls.
		/// </summary>
		public static readonly uint X509AsnEncoding   =   0x00000001;

		public static readonly uint PkcsEncodingFlags =   0x00010000;

		#endregion

		#region md5
		/// <summary>
		/// Same OID that SignMessage writes as a literal when sha1 is false.
		/// </summary>
		public static string Md5AlgorithmOid = "1.2.840.113549.2.5";
		#endregion

		#region Struct Defintion
		/// <summary>
		/// The OID is marshalled as an ANSI string pointer. EncryptMessage and SignMessage both
		/// leave Parameters empty (size 0, null data).
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct AlgorithmIdentifier
		{
			[MarshalAs(UnmanagedType.LPStr)]public string Oid;
			public ByteBlob Parameters;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct SubjectPublicKeyInfo
		{
			public AlgorithmIdentifier  Algorithm;
			public BitStringBlob   PublicKey;
		}

		/// <summary>
		/// Size-then-pointer blob passed by reference to PFXImportCertStore.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct DataBlob
		{
			public uint DataSize;
			public IntPtr DataPointer;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct EncodeParams
		{
			public uint Version;
			public IntPtr Handle;
			public uint Count;
			public IntPtr Buffer;
			public IntPtr Reserved;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct ChainBuildParams
		{
			public IntPtr FirstHandle;
			public IntPtr SecondHandle;
			public uint Flags;
			public uint Mode;
			public uint Options;
			public IntPtr Extra;
			public uint Timeout;
		}

		/// <summary>
		/// StructSize is filled from Marshal.SizeOf of this struct, so the native function relies
		/// on this field order and packing. Reordering or adding fields changes what it reads.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SignMessagePara
		{
			public uint StructSize;
			public uint Flags;
			public IntPtr SigningCertificate;
			public AlgorithmIdentifier HashAlgorithm;
			public IntPtr Reserved;
			public uint CertificateCount;
			public IntPtr CertificateChain;
			public uint Unused;
			public IntPtr AuxInfo;
			public uint SignerFlags;
			public IntPtr AttributesPointer;
			public uint AttributeFlags;
			public IntPtr AttributesReserved;
			public uint ExtraFlags;
			public uint MoreFlags;
			public AlgorithmIdentifier AuthAttributeAlgorithm;
			public IntPtr UnusedPointer;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct FileTime
		{
			public uint    Low;
			public uint    High;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct BitStringBlob
		{
			public int UnusedBits;
			public IntPtr Bits;
			public uint ByteCount;
		}

		/// <summary>
		/// Also sized with Marshal.SizeOf before use, so its field order is part of the native
		/// contract.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct EncryptMessagePara
		{
			public uint				StructSize;
			public uint				Encoding;
			public IntPtr			CertStore;
			public AlgorithmIdentifier				Algorithm;
			public IntPtr			Reserved;
			public uint				Flags;
			public uint				MoreFlags;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CertificateInfo
		{
			public uint Version;
			public ByteBlob SerialNumber;
			public AlgorithmIdentifier SignatureAlgorithm;
			public ByteBlob Issuer;
			public FileTime NotBefore;
			public FileTime NotAfter;
			public ByteBlob Subject;
			public SubjectPublicKeyInfo PublicKeyInfo;
			public BitStringBlob IssuerUniqueId;
			public BitStringBlob SubjectUniqueId;
			public uint ExtensionCount;
			public IntPtr Extensions;
		}

		/// <summary>
		/// In SignMessage this holds the DER-encoded signing time: Size is the encoded length and
		/// Data points at the encoded bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct ByteBlob
		{
			public int Size;
			public IntPtr Data;
		}

		/// <summary>
		/// One attribute: an ANSI OID pointer plus a count and a pointer to that many ByteBlob
		/// values. SignMessage builds it with a single value.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct CryptAttribute
		{
			public IntPtr OidPointer;
			public uint ValueCount;
			public IntPtr ValuesPointer;
		}

		#endregion

		#region P/Invoke

		/// <summary>
		/// The password is a raw pointer, so the caller must supply and free the unmanaged string
		/// itself.
		/// </summary>
		[DllImport("crypt32", SetLastError = true)]
        public static extern IntPtr 
        PFXImportCertStore(     
        ref DataBlob pfx,
        IntPtr password,
        uint Flags);

        [DllImport("crypt32", SetLastError = true)]
		public static extern bool 
			CertCloseStore(
			IntPtr storeProvider,   //  A handle for the store provider to be closed.
			uint flags		//Must be 0 or CERT_CLOSE_STORE_FORCE_FLAG.
		);

        [DllImport("crypt32", SetLastError = true)]
        public static extern IntPtr
            CertCreateCertificateContext(
              uint dwCertEncodingType, //encoding type of the encoded certificate.
              IntPtr pbCertEncoded, // pointer to the encoded certificate.
              uint cbCertEncoded	// size, in bytes
            );

        [DllImport("crypt32", SetLastError = true)]
        public static extern IntPtr
            CertFindCertificateInStore(
            IntPtr certificateStore,
            uint encodingType,
            uint findFlags,
            uint findType,
            IntPtr findPara,
            IntPtr prevCertContext
            );

        [DllImport("crypt32", SetLastError = true)]
        public static extern IntPtr
            CertFindChainInStore(
            IntPtr certificateStore,
            uint encodingType,
            uint findFlags,
            uint findType,
            IntPtr findPara,
            IntPtr prevChainContext
            );

		[DllImport("crypt32", SetLastError = true)]
        public static extern bool CertCompareCertificate(
            uint dwCertEncodingType,
            IntPtr pCertId1,
            IntPtr pCertId2
            );

        [DllImport("crypt32", SetLastError = true)]
        public static extern bool
            CertFreeCertificateContext(
            IntPtr certificateContext
            );

        [DllImport("crypt32", SetLastError = true)]
        public static extern IntPtr
            CertDuplicateCertificateContext(
            IntPtr certificateContext
            );

        [DllImport("crypt32", SetLastError = true)]
        public static extern IntPtr
            CertOpenStore(
            IntPtr storeProvider,
            uint EncodingType,
            IntPtr cryptProv,
            uint Flags,
            IntPtr storePara
            );

        /// <summary>
        /// Taking a pointer plus a ref length allows the usual pattern of passing IntPtr.Zero to
        /// learn the required size first.
        /// </summary>
        [DllImport("crypt32", SetLastError = true)]
        public static extern bool
            CertGetCertificateContextProperty(
            IntPtr certificateContext,
            uint propId,
            IntPtr data,
            ref uint dataLen
            );

        /// <summary>
        /// Although the CharSet is Unicode, the store name is a raw pointer here, so the caller
        /// marshals the string.
        /// </summary>
        [DllImport("crypt32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr
            CertOpenSystemStoreW(
            IntPtr hCryptProv,
            IntPtr storeName
            );

        [DllImport("crypt32", SetLastError = true)]
        public static extern IntPtr
            CertGetIssuerCertificateFromStore(
            IntPtr hcertStore,
            IntPtr subject,
            IntPtr prevcert,
            ref uint flags
            );

		/// <summary>
		/// Both arrays are marshalled as native arrays of equal length. SignMessage passes one
		/// pointer and one length.
		/// </summary>
		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CryptSignMessage(
			ref SignMessagePara SignPara,
			bool bDetachedSignature,
			uint cToBeSigned,
			IntPtr []rgpbToBeSigned,
			uint []rgcbToBeSigned,
			IntPtr pbSignedBlob,
			ref uint pcbSignedBlob);

		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CryptEncryptMessage(
			ref EncryptMessagePara EncryptPara, 
			uint cRecipientCert,
			IntPtr[] handles,
			IntPtr pbToBeEncrypted,
			uint cbToBeEncrypted,
			IntPtr pbEncryptedBlob,
			ref uint pcbEncryptedBlob);

		/// <summary>
		/// The key spec comes back through the ref parameter. The last argument is a pointer, so
		/// callers pass IntPtr.Zero when they do not want the flag.
		/// </summary>
		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CryptAcquireCertificatePrivateKey(
			IntPtr certificateContext,
			uint flags,
			IntPtr reserved,
			ref IntPtr cryptProvOrNCryptKey,
			ref uint keySpecOrNull,
			IntPtr callerFreeProvOrNCryptKeyOrNull );

		// Crypt API - CryptoAPI wrapper

		[DllImport("advapi32.dll",
			 EntryPoint="CryptAcquireContextA",
			 CharSet=CharSet.Ansi,
			 SetLastError=true)]
		public static extern bool
			CryptAcquireContextA(
			ref IntPtr phProv,
			string szContainer,
			string szProvider,
			uint dwProvType,
			uint dwFlags);

		/// <summary>
		/// Unlike the ANSI overload, container and provider names are raw pointers, so IntPtr.Zero
		/// can be passed for either.
		/// </summary>
		[DllImport("advapi32.dll",
			 EntryPoint="CryptAcquireContextW",
			 CharSet=CharSet.Unicode,
			 SetLastError=true)]
		public static extern bool
			CryptAcquireContextW(
			ref IntPtr phProv,
			IntPtr szContainer,
			IntPtr szProvider,
			uint dwProvType,
			uint dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptReleaseContext(
			IntPtr hProv,
			uint dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptCreateHash(
			IntPtr hProv,
			uint ALGID,
			IntPtr hKey,
			uint dwFlags,
			ref IntPtr phHash);

		/// <summary>
		/// Overload for data already in unmanaged memory; the byte[] overload below is the one
		/// ComputeHash uses.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptHashData(
			IntPtr hHash,
			IntPtr buffer,
			uint len,
			uint flags);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptHashData(
			IntPtr hHash,
			byte[] buffer,
			uint len,
			uint flags);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptSignHash(
			IntPtr hHash,
			uint dwKeySpec,
			IntPtr description,
			uint flags,
			IntPtr pSignature,
			ref uint pdwSigLen);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptDestroyHash(
			IntPtr hHash);

		/// <summary>
		/// pdwDataLen is in/out: it carries the buffer size in and the number of bytes written out.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptGetHashParam(
			IntPtr hHash,
			uint dwParam,
			byte[] pbData,
			ref uint pdwDataLen,
			uint dwFlags);

		/// <summary>
		/// The structure type is an IntPtr so it can carry an ANSI OID string, as SignMessage does
		/// with the signing-time OID.
		/// </summary>
		[DllImport("crypt32", SetLastError = true)]
		public static extern bool
			CryptEncodeObject(
			uint dwCertEncodingType,
			IntPtr lpszStructureType,
			IntPtr pvStructInfo,
			IntPtr pbEncoded,
			ref uint pcbEncoded
			);

		[DllImport("crypt32", SetLastError = true)]
		public static extern bool
			CryptDecodeObject(
			uint dwCertEncodingType,
			IntPtr lpszStructureType,
			IntPtr pbEncoded,
			uint cbEncoded,
			uint flags,
			IntPtr pvStructInfo,
			ref uint pcbStructInfo
			);

		/// <summary>
		/// Returns the number of characters written, or the size needed when psz is zero.
		/// </summary>
		[DllImport("crypt32", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern uint
			CertNameToStrW(
			uint dwCertEncodingType,
			IntPtr pName,
			uint dwStrType,
			IntPtr psz,
			uint csz
			);

		#endregion
    
		#region GetLastErrorCode
	    /// <summary>
	    /// Valid only because every import above sets SetLastError = true. The failure branches
	    /// below read it before any cleanup P/Invoke that could overwrite it.
	    /// </summary>
	    public static int GetLastErrorCode()
	    {
			return Marshal.GetLastWin32Error();
	    }
		#endregion

		/// <summary>
		/// Returns the digest of message followed by salt when salt is non-empty, otherwise of
		/// message alone.
		/// </summary>
		internal static byte[] 
		ComputeHash(uint algorithmId, byte[] message, byte[] salt)
		{
			// The managed MD5 provider is tried first. Any exception, including the one a null
			// message causes, drops through to the CryptoAPI path below.
			try
			{
				MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

				if( salt == null || salt.Length == 0 )
				{
					byte[] digest = md5.ComputeHash(message);
					md5.Clear();
					return digest;
				}

				// Hashing the whole message and then the salt as the final block gives the digest
				// of message||salt, the same input order as the two CryptHashData calls in the
				// native path.
				md5.TransformBlock(message, 0, message.Length, message, 0);
				md5.TransformFinalBlock(salt, 0, salt.Length);
				byte[] saltedDigest = md5.Hash;
				md5.Clear();
				return saltedDigest;
			}
			catch (Exception)
			{
			}

			IntPtr hProv = IntPtr.Zero;
			uint PROV_RSA_FULL = 1;
			uint PROV_RSA_AES = 24;
			uint provType = PROV_RSA_FULL;	
			string providerName = null;
			uint CRYPT_NEWKEYSET = 8;
			uint CRYPT_VERIFYCONTEXT = 0xF0000000;
			uint CALG_SHA_256 = 0x800C;
			uint CALG_MD5 = 0x8003;

			// An algorithm id of 0 selects MD5.
			if( algorithmId == 0 )
			{
				algorithmId = CALG_MD5;
			}

			// SHA-256 needs the named AES-capable provider and its provider type; every other id
			// uses the default provider with PROV_RSA_FULL.
			if( algorithmId == CALG_SHA_256 )
			{
				providerName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
				provType = PROV_RSA_AES;
			}

			// A verify context needs no key container. If it fails, the second attempt adds
			// CRYPT_NEWKEYSET, and only a double failure throws, with the thread's last error.
			bool iRet = CryptAcquireContextA(ref hProv, null, providerName, provType, 
				CRYPT_VERIFYCONTEXT);

			if( !iRet )
			{
				iRet = CryptAcquireContextA(ref hProv, null, providerName, provType, 
					CRYPT_NEWKEYSET | CRYPT_VERIFYCONTEXT);

				if( !iRet )
				{
					throw new Win32Exception();
				}
			}

			IntPtr ptHash = IntPtr.Zero;

			if (!CryptCreateHash(hProv, algorithmId, IntPtr.Zero, 0, ref ptHash))
			{
				// The error is captured before CryptReleaseContext so the exception reports the
				// CreateHash failure.
				int iError = GetLastErrorCode();
				CryptReleaseContext( hProv, 0);
				throw new Win32Exception(iError);
			}
			
			// A null or empty message ends here with null. This is reached only on the native
			// path, since the managed path returns a digest for an empty message.
			if( message == null )
			{
				return null;
			}

			if (message.Length == 0)
			{
				return null;
			}

			if( !CryptHashData(ptHash, message, (uint)(message.Length), 0))
			{
				int iError = GetLastErrorCode();
				CryptDestroyHash( ptHash);
				CryptReleaseContext( hProv, 0);
				throw new Win32Exception(iError);
			}

			// The salt is fed in only when it is non-null and non-empty.
			if( salt != null )
			{
				if( salt.Length > 0 )
				{
					if( !CryptHashData(ptHash, salt, (uint)(salt.Length), 0))
					{
						int iError = GetLastErrorCode();
						CryptDestroyHash( ptHash);
						CryptReleaseContext( hProv, 0);
						throw new Win32Exception(iError);
					}
				}
			}

			// 128 bytes is the capacity offered. The call overwrites contentlen with the real
			// length, for example 16 for MD5 or 32 for SHA-256, and that many bytes are copied
			// into an exact-size array.
			byte[] pbHash = new byte[128];
			uint contentlen = 128;
			uint dataType = 2;

			if( !CryptGetHashParam(ptHash, dataType, pbHash, ref contentlen, 0))
			{
				int iError = GetLastErrorCode();
				CryptDestroyHash( ptHash);
				CryptReleaseContext( hProv, 0);
				throw new Win32Exception(iError);
			}

			byte[] hash = new byte[contentlen];

			Buffer.BlockCopy(pbHash, 0, hash, 0, (int)contentlen);

			CryptDestroyHash( ptHash);
			CryptReleaseContext( hProv, 0);
							
			return hash;
		}

		/// <summary>
		/// Encrypts message for every certificate context in rgpRecipientCert and returns the
		/// encoded envelope.
		/// </summary>
		internal static byte[] 
		EncryptMessage(IntPtr[] rgpRecipientCert, byte[] message, EncryptionAlgorithmType encAlgorithm)
		{
			uint PROV_RSA_FULL = 1;
			// RC2 is the default when encAlgorithm matches none of the cases below.
			string ALGORITHM_OID = "1.2.840.113549.3.2";

			switch(encAlgorithm)
			{
				case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:
					ALGORITHM_OID = "1.2.840.113549.3.2";
					break;
				case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:
					ALGORITHM_OID = "1.2.840.113549.3.4";
					break;
				case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
					ALGORITHM_OID = "1.3.14.3.2.7";
					break;
				case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
					ALGORITHM_OID = "1.2.840.113549.3.7";
					break;
			}

			uint provType = PROV_RSA_FULL;	
			uint CRYPT_NEWKEYSET = 8;

			IntPtr hProv = new IntPtr(0);

			// Tries four flag combinations in turn: default, then create a new key set, then
			// machine key set, then create a new machine key set. It throws only if all four fail.
			bool iRet = CryptAcquireContextA(ref hProv, null, null, provType,
				0);

			if(!iRet)
			{
				iRet = CryptAcquireContextA(ref hProv, null, null, provType,
					CRYPT_NEWKEYSET);

				if(!iRet)
				{
					iRet = CryptAcquireContextA(ref hProv, null, null, provType,
						CRYPT_MACHINE_KEYSET);

					if(!iRet)
					{
						iRet = CryptAcquireContextA(ref hProv, null, null, provType,
							CRYPT_NEWKEYSET | CRYPT_MACHINE_KEYSET);

						if( !iRet )
						{
							throw new Win32Exception();
						}
					}
				}
			}						

			EncryptMessagePara encryptPara;
			encryptPara = new EncryptMessagePara();

			encryptPara.StructSize = (uint)Marshal.SizeOf(typeof(EncryptMessagePara));
			encryptPara.Encoding = PkcsEncodingFlags | X509AsnEncoding;
			// The provider handle is placed in the field named CertStore.
			encryptPara.CertStore = hProv;
			encryptPara.Algorithm.Oid = ALGORITHM_OID;
			encryptPara.Algorithm.Parameters.Size = 0;
			encryptPara.Algorithm.Parameters.Data = IntPtr.Zero;
			encryptPara.Flags = 0;
			encryptPara.MoreFlags = 0;
			encryptPara.Reserved = IntPtr.Zero;

			// A null message throws here at message.Length, before any native call.
			IntPtr pbToBeEncrypted = Marshal.AllocHGlobal(message.Length);

			Marshal.Copy(message, 0, pbToBeEncrypted, message.Length);

			uint cbToBeEncrypted = (uint)message.Length;
				
			// A zero length with a null output pointer makes the first call only report the size
			// needed.
			uint cbencryptedBlob = 0;

			iRet = CryptEncryptMessage(
				ref encryptPara,
				(uint)rgpRecipientCert.Length,
				rgpRecipientCert,
				pbToBeEncrypted,
				cbToBeEncrypted,
				IntPtr.Zero,
				ref cbencryptedBlob);

			if(!iRet)
			{
				int iError = GetLastErrorCode();
				Marshal.FreeHGlobal(pbToBeEncrypted);
				CryptReleaseContext( hProv, 0);
				throw new Win32Exception(iError);
			}

			// The second call fills this buffer and may lower cbencryptedBlob to the bytes
			// actually written, so the copy below uses the updated value.
			IntPtr pencryptedBlob = Marshal.AllocHGlobal((int)cbencryptedBlob);

			iRet = CryptEncryptMessage(
				ref encryptPara,
				(uint)rgpRecipientCert.Length,
				rgpRecipientCert,
				pbToBeEncrypted,
				cbToBeEncrypted,
				pencryptedBlob,
				ref cbencryptedBlob);

			// The input buffer and provider are released before the result is checked because
			// neither is needed on either path.
			Marshal.FreeHGlobal(pbToBeEncrypted);
			CryptReleaseContext( hProv, 0);

			if(!iRet)
			{
				int iError = GetLastErrorCode();
				Marshal.FreeHGlobal(pencryptedBlob);
				throw new Win32Exception(iError);
			}

			byte[] encryptedBlob = new byte[(int)cbencryptedBlob];

			Marshal.Copy(pencryptedBlob, encryptedBlob, 0, (int)cbencryptedBlob);

			Marshal.FreeHGlobal(pencryptedBlob);

			return encryptedBlob;
		}
      
		/// <summary>
		/// Signs message with the certificate in certificateContext and includes certCollection in
		/// the certificate list. The signed blob embeds the content.
		/// </summary>
		public static byte[] 
		SignMessage(	IntPtr	 certificateContext,
			Certificate[] certCollection,
			byte[] message,
			string cspName,
			bool bSigningTime,
			bool sha1)
		{
			// A zero handle is rejected before any allocation, so nothing needs freeing here.
			if( certificateContext == IntPtr.Zero )
			{
				throw new NullReferenceException("Invalid certificate context!");
			}

			// Initialize the structure.
			SignMessagePara SignPara;
			SignPara = new SignMessagePara();

			SignPara.StructSize = (uint)Marshal.SizeOf(typeof(SignMessagePara));

			SignPara.Flags = PkcsEncodingFlags | X509AsnEncoding;

			SignPara.SigningCertificate = certificateContext;

			// Chooses the SHA-1 OID when sha1 is true, else the MD5 OID.
			if( sha1)
			{
				SignPara.HashAlgorithm.Oid = "1.3.14.3.2.26";
			}
			else
			{
				SignPara.HashAlgorithm.Oid = "1.2.840.113549.2.5";
			}
			
			SignPara.HashAlgorithm.Parameters.Size = 0;
			SignPara.HashAlgorithm.Parameters.Data = IntPtr.Zero;

			// The signer comes first, then each certCollection handle. With two extra certificates
			// the count is 3 and, on 64-bit, the handles sit at byte offsets 0, 8 and 16.
			SignPara.CertificateCount = (uint)(1 + certCollection.Length);

			IntPtr pointerAddress = Marshal.AllocHGlobal((1 + certCollection.Length) * Marshal.SizeOf(typeof(System.IntPtr)));

			Marshal.WriteIntPtr(pointerAddress, certificateContext);
		
			for( int i = 0; i < certCollection.Length; i++ )
			{
				Marshal.WriteIntPtr(pointerAddress, System.IntPtr.Size*(i+1), certCollection[i].Handle);
			}

			SignPara.CertificateChain = pointerAddress;

			SignPara.SignerFlags = 0;
			SignPara.AttributesPointer = IntPtr.Zero;
			SignPara.AttributeFlags = 0;
			SignPara.AttributesReserved = IntPtr.Zero;

			// Signing time
			IntPtr attrValue = IntPtr.Zero;
			IntPtr authattr = IntPtr.Zero;
			IntPtr pattr = IntPtr.Zero;
			uint encodedLength = 0;
			string szOID_RSA_signingTime = "1.2.840.113549.1.9.5";

			bool iRet;

			// Allocated on every call, including when no signing time is added. It serves as the
			// structure type for CryptEncodeObject and as the attribute OID, and it is freed at
			// both exits after signing.
			IntPtr	ptrOID = Marshal.StringToHGlobalAnsi(szOID_RSA_signingTime);

			if(bSigningTime)
			{
				// The local time as a 64-bit FILETIME value, written into an 8-byte buffer that
				// serves as the structure to encode.
				long st = DateTime.Now.ToFileTime();

				IntPtr systemTime = Marshal.AllocHGlobal(8);

				Marshal.WriteInt64(systemTime, st);

				// Figure out how many bytes are needed for
				// the encoded buffer.
				encodedLength = 0;
				// First call with a null output only sizes the encoding; the second, into pattr,
				// produces it.
				iRet = CryptEncodeObject(
					PkcsEncodingFlags | X509AsnEncoding,
					ptrOID, systemTime, IntPtr.Zero, ref encodedLength);

				if(false == iRet)
				{
					int iError = GetLastErrorCode();
					Marshal.FreeHGlobal(systemTime);
					throw new Win32Exception(iError);
				}

				// Allocate memory for the encoded buffer.
				pattr = Marshal.AllocHGlobal((int)encodedLength + 1);

				// Encode the attribute.
				iRet = CryptEncodeObject(
					PkcsEncodingFlags | X509AsnEncoding,
					ptrOID, systemTime, pattr, ref encodedLength);

				// The time buffer can go once encoded, because the attribute points only at pattr.
				Marshal.FreeHGlobal(systemTime);

				// Set to 1 only when the single signing-time attribute is attached; it stays 0
				// otherwise.
				SignPara.SignerFlags = 1;

				// The attribute points at a ByteBlob, which points at the encoded bytes. All three
				// unmanaged blocks must stay alive until the second CryptSignMessage returns.
				ByteBlob signingTimeValue = new ByteBlob();
				signingTimeValue.Size = (int)encodedLength;
				signingTimeValue.Data = pattr;

				attrValue = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ByteBlob)));

				Marshal.StructureToPtr(signingTimeValue, attrValue, true);

				CryptAttribute signingTime = new CryptAttribute();
				signingTime.OidPointer = ptrOID;
				signingTime.ValueCount = 1;
				signingTime.ValuesPointer = attrValue;

				authattr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CryptAttribute)));

				Marshal.StructureToPtr(signingTime, authattr, true);
				
				// Assign authattr.
				SignPara.AttributesPointer = authattr;
			}

			SignPara.MoreFlags = 0;
			SignPara.Unused = 0;
			SignPara.ExtraFlags = 0;
			SignPara.Reserved = IntPtr.Zero;
			
			// allocate memory
			IntPtr pbToBeSigned = Marshal.AllocHGlobal(message.Length);

			// copy message
			Marshal.Copy(message, 0, pbToBeSigned, message.Length);

			// One content buffer with its length. The false detached flag makes the signed blob
			// carry the content.
			IntPtr[] rgpbToBeSigned = new IntPtr[1] {pbToBeSigned};

			uint[] rgcbToBeSigned = new uint[1] {(uint)message.Length};

			uint cbSignedBlob = 0;

			// Call with pbSignedBlob == NULL.
			iRet = CryptSignMessage(
				ref SignPara,
				false,
				1,
				rgpbToBeSigned,
				rgcbToBeSigned,
				IntPtr.Zero, 
				ref cbSignedBlob);

			// Frees every buffer allocated so far. The three attribute pointers are still zero
			// when bSigningTime is false, so the checks skip them.
			if(false == iRet)
			{
				int iError = GetLastErrorCode();

				Marshal.FreeHGlobal(pbToBeSigned);

				Marshal.FreeHGlobal(pointerAddress);

				Marshal.FreeHGlobal(ptrOID);

				if (pattr != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pattr);
					pattr = IntPtr.Zero;
				}

				if (attrValue != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(attrValue);
					attrValue = IntPtr.Zero;
				}

				if (authattr != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(authattr);
					authattr = IntPtr.Zero;
				}
        
				// Compute failed.
				throw new Win32Exception(iError);
			}

			// Allocate memory for the signed BLOB.
			IntPtr pSignedBlob = Marshal.AllocHGlobal((int)cbSignedBlob);

			// Call the function to get the signed BLOB.
			iRet = CryptSignMessage(
				ref SignPara,
				false,
				1,
				rgpbToBeSigned,
				rgcbToBeSigned,
				pSignedBlob, 
				ref cbSignedBlob);

			// Inputs and attribute memory are freed before the result is checked, since the signed
			// output no longer needs them.
			Marshal.FreeHGlobal(pbToBeSigned);

			Marshal.FreeHGlobal(pointerAddress);

			Marshal.FreeHGlobal(ptrOID);

			if (pattr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(pattr);
				pattr = IntPtr.Zero;
			}

			if (attrValue != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(attrValue);
				attrValue = IntPtr.Zero;
			}

			if (authattr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(authattr);
				authattr = IntPtr.Zero;
			}
		
			if(false == iRet)
			{
				int iError = GetLastErrorCode();
				Marshal.FreeHGlobal(pSignedBlob);        
				// Compute failed.
				throw new Win32Exception(iError);
			}

			// Sized from the length the second call wrote, so only the bytes actually produced are
			// returned.
			byte[] pbFinalBlob = new byte[(int)cbSignedBlob];

			// Copy the signed BLOB to managed memory.
			Marshal.Copy(pSignedBlob, pbFinalBlob, 0, (int)cbSignedBlob);

			// Now free the unmanaged memory.
			Marshal.FreeHGlobal(pSignedBlob);

			// Return the signed BLOB as a byte array.
			return pbFinalBlob;
		}
	}

	#endregion
}
