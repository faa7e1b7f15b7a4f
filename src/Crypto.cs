using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Dratalin
{
	// Crypto class is written from ground-up to use the
	// Microsoft CryptoAPI for encryption/decryption routines
	internal class Crypto
	{
		#region CryptoApi class

		// The CryptoApi class wraps all available API calls and constants
		internal class CryptoApi
		{
			#region Constants

			/// <summary>
			/// An ALG_ID is a class, a type and a sub-id combined with OR. For example CALG_MD5 =
			/// (4&lt;&lt;13)|0|3 = 0x8003 and CALG_RC2 = (3&lt;&lt;13)|(3&lt;&lt;9)|2 = 0x6602.
			/// </summary>
			private const uint ALG_CLASS_HASH = (4 << 13);
			private const uint ALG_TYPE_ANY = (0);
			private const uint ALG_CLASS_DATA_ENCRYPT = (3 << 13);
			private const uint ALG_TYPE_STREAM = (4 << 9);
			private const uint ALG_TYPE_BLOCK = (3 << 9);
			private const uint ALG_SID_DES = 1;
			private const uint ALG_SID_RC4 = 1;
			private const uint ALG_SID_RC2 = 2;
			private const uint ALG_SID_MD5 = 3;

			public static readonly uint CALG_MD5 =			(ALG_CLASS_HASH | ALG_TYPE_ANY | ALG_SID_MD5);
			public static readonly uint CALG_DES =			(ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_DES);
			public static readonly uint CALG_RC2 =			(ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_RC2);
			public static readonly uint CALG_RC4 =			(ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_STREAM | ALG_SID_RC4);

			public const string MS_DEF_PROV = "Microsoft Base Cryptographic Provider v1.0";
			public const uint PROV_RSA_FULL = 1;
			/// <summary>
			/// Opens a context without a key container, which is why every call passes null for
			/// pszContainer. Keys made in it are not persisted.
			/// </summary>
			public const uint CRYPT_VERIFYCONTEXT = (0xF0000000);
			public const uint CRYPT_EXPORTABLE = 0x00000001;

			public const uint HP_HASHVAL = 0x0002;
			public const uint HP_HASHSIZE = 0x0004;

			/// <summary>
			/// Both names resolve to the same library, so every import below loads from one module.
			/// </summary>
			private const string CryptDll = "coredll.dll";
			private const string KernelDll = "coredll.dll";

			// Flags for the Formatmessage function [winbase.h]
			public const uint FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
			public const uint FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
			public const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

			#endregion

			#region API Imports

			[DllImport(CryptDll)]
			public static extern bool CryptAcquireContext(
				ref IntPtr phProv,
				string pszContainer,
				string pszProvider,
				uint dwProvType,
				uint dwFlags
				);

			[DllImport(CryptDll)]
			public static extern bool CryptReleaseContext(
				IntPtr hProv,
				uint dwFlags
				);

			[DllImport(CryptDll)]
			public static extern bool CryptDeriveKey(
				IntPtr hProv,
				uint Algid,
				IntPtr hBaseData,
				uint dwFlags,
				ref IntPtr phKey
				);
	
			[DllImport(CryptDll)]
			public static extern bool CryptCreateHash(
				IntPtr hProv,
				uint Algid,
				IntPtr hKey,
				uint dwFlags,
				ref IntPtr phHash
				);
	
			[DllImport(CryptDll)]
			public static extern bool CryptHashData(
				IntPtr hHash,
				byte[] pbData,
				uint dwDataLen,
				uint dwFlags
				);

			[DllImport(CryptDll)]
			public static extern bool CryptEncrypt(
				IntPtr hKey,
				IntPtr hHash,
				bool Final,
				uint dwFlags,
				byte[] pbData,
				ref uint pdwDataLen,
				uint dwBufLen
				);
	
			[DllImport(CryptDll)]
			public static extern bool CryptDecrypt(
				IntPtr hKey,
				IntPtr hHash,
				bool Final,
				uint dwFlags,
				byte[] pbData,
				ref uint pdwDataLen
				);
	
			[DllImport(CryptDll)]
			public static extern bool CryptGetHashParam(
				IntPtr hHash,
				uint dwParam,
				byte[] pbData,
				ref uint pdwDataLen,
				uint dwFlags
				);

			[DllImport(CryptDll)]
			public static extern bool CryptDestroyHash(
				IntPtr hHash
				);

			[DllImport(CryptDll)]
			public static extern bool CryptDestroyKey(
				IntPtr hKey
				);

			[DllImport(KernelDll)]
			public static extern uint GetLastError();
			
			[DllImport(KernelDll, SetLastError=true)]
			public static extern uint FormatMessage(
				uint dwFlags, 
				IntPtr lpSource, 
				uint dwMessageId, 
				uint dwLanguageId, 
				ref IntPtr lpBuffer, 
				uint nSize,
				IntPtr pArguments);


			[DllImport(KernelDll,SetLastError=true)]
			public static extern IntPtr LocalFree(IntPtr hMem);

			#endregion
		}

		#endregion

		private Crypto()
		{
		}

		#region Methods

		// Encrypt data byte[] and return encrypted output
		public static byte[] Encrypt(string passphrase, byte[] data, string provider, uint type)
		{
			// Encrypt calls CryptEncrypt twice. The first call passes a null buffer to learn the
			// output size, which with Final set includes block padding; for example 10 input bytes
			// need 16. The second call encrypts in place.
			byte[] outputdata = null;
			IntPtr hCryptProv = IntPtr.Zero;
			IntPtr hKey = IntPtr.Zero;
			try
			{
				// Acquire the correct provider context
				if (!CryptoApi.CryptAcquireContext(
					ref hCryptProv,
					null,
					provider,
					type,
					CryptoApi.CRYPT_VERIFYCONTEXT
					)) Failed("CryptAcquireContext");

				// Generate the key from the password
				hKey = GetCryptoKey(hCryptProv, passphrase);

				// Need to make an oversized array to hold the encrypted data
				// and then copy data into oversized array
				uint encryptlength = (uint)data.Length;
				uint bufferlength = (uint)data.Length;

				// Work out the encrypted data length
				if (!CryptoApi.CryptEncrypt(
					hKey,
					IntPtr.Zero,
					true,
					0, 
					null,
					ref encryptlength,
					bufferlength
					)) Failed("CryptEncrypt");

				outputdata = new byte[encryptlength];
				// CryptEncrypt works in place, so the plaintext is copied into the larger buffer
				// before encrypting.
				System.Buffer.BlockCopy(data,0,outputdata,0,data.Length);

				// Encrypt the data
				encryptlength = (uint)data.Length;
				// The first call overwrote encryptlength with the padded size, so it is reset to
				// the plaintext length. bufferlength gives the room available for padding.
				bufferlength = (uint)outputdata.Length;
				if (!CryptoApi.CryptEncrypt(
					hKey,
					IntPtr.Zero,
					true,
					0, 
					outputdata,
					ref encryptlength,
					bufferlength
					)) Failed("CryptEncrypt");
			}
			finally
			{
				// Release the key
				if (hKey != IntPtr.Zero)
					CryptoApi.CryptDestroyKey(hKey);

				// Release the context
				if (hCryptProv != IntPtr.Zero)
					CryptoApi.CryptReleaseContext(hCryptProv,0);
			}
			// Failed always throws, so this never returns null after an API failure. Callers get
			// the full ciphertext or a SystemException.
			return outputdata;
		}

		// Decrypt data byte[] and return decrypted output
		public static byte[] Decrypt(string passphrase, byte[] data, string provider, uint type)
		{
			// CryptDecrypt overwrites its buffer in place. Without the clone, the caller's
			// ciphertext array would be turned into plaintext.
			byte[] indata = data.Clone() as byte[];
			byte[] outputdata = null;
			IntPtr hCryptProv = IntPtr.Zero;
			IntPtr hKey = IntPtr.Zero;
			
			try
			{
				// Acquire the correct provider context
				if (!CryptoApi.CryptAcquireContext(
					ref hCryptProv,
					null,
					provider,
					type,
					CryptoApi.CRYPT_VERIFYCONTEXT
					)) Failed("CryptAcquireContext");

				// Generate the key from the password
				hKey = GetCryptoKey(hCryptProv, passphrase);

				// Decrypt the data
				uint decryptlength = (uint)indata.Length;
				// decryptlength goes in as the ciphertext length and comes back as the length with
				// padding removed; for example 16 bytes in gives 10 bytes out.
				if (!CryptoApi.CryptDecrypt(
					hKey,
					IntPtr.Zero,
					true,
					0, 
					indata,
					ref decryptlength
					)) Failed("CryptDecrypt");

				// Copy only the un-encrypted data i.e. the original size into output array
				outputdata = new byte[decryptlength];
				System.Buffer.BlockCopy(indata,0,outputdata,0,(int)decryptlength);
			}
			finally
			{
				// Release the key
				if (hKey != IntPtr.Zero)
					CryptoApi.CryptDestroyKey(hKey);

				// Release the context
				if (hCryptProv != IntPtr.Zero)
					CryptoApi.CryptReleaseContext(hCryptProv,0);
			}
			return outputdata;
		}

		// Get encryption key from hash
		private static IntPtr GetCryptoKey(IntPtr hProv, string passphrase)
		{
			// Derives an RC2 key from the MD5 of the passphrase. Encryption and decryption
			// recompute it, so both need the same passphrase, provider and type. Encoding.ASCII
			// turns every non-ASCII character into '?', so "é" and "ü" give the same key.
			IntPtr hKey = IntPtr.Zero;
			IntPtr hHash = IntPtr.Zero;
			try
			{
				// Create the hash object
				if (!CryptoApi.CryptCreateHash(hProv,CryptoApi.CALG_MD5,IntPtr.Zero,0, ref hHash))
						Failed("CryptCreateHash");

				// Add in the passphrase data
				byte[] rgbTemp = Encoding.ASCII.GetBytes(passphrase);
				if (!CryptoApi.CryptHashData(hHash,rgbTemp,(uint)rgbTemp.Length,0))
					Failed("CryptHashData");

				// Get the key from the hash
				if (!CryptoApi.CryptDeriveKey(hProv, CryptoApi.CALG_RC2,hHash, CryptoApi.CRYPT_EXPORTABLE, ref hKey))
						Failed("CryptDeriveKey");
			}
			finally
			{
				// Destroy the hash object
				if (hHash != IntPtr.Zero)
					CryptoApi.CryptDestroyHash(hHash);
			}
			// The caller owns the returned key handle and must destroy it. Encrypt and Decrypt do
			// this in their finally blocks. The hash used to derive the key is already destroyed
			// here.
			return hKey;
		}

		// Create the hash of the passed in string
		public static byte[] CreateHash(string passphrase, byte[] data, string provider, uint type)
		{
			// The digest depends only on data. Each call opens its own context and releases it
			// even when hashing throws.
			byte[] hash = null;
			IntPtr hCryptProv = IntPtr.Zero;
			try
			{
				// Acquire the correct provider context
				if (!CryptoApi.CryptAcquireContext(
					ref hCryptProv,
					null,
					provider,
					type,
					CryptoApi.CRYPT_VERIFYCONTEXT
					)) Failed("CryptAcquireContext");

				// Create the hash
				hash = CreateHash(hCryptProv,data);
			}
			finally
			{
				// Release the context
				if (hCryptProv != IntPtr.Zero)
					CryptoApi.CryptReleaseContext(hCryptProv,0);
			}		
			return hash;
		}

		// Create the hash
		private static byte[] CreateHash(IntPtr hProv, byte[] data)
		{
			IntPtr hHash = IntPtr.Zero;
			byte[] outputdata = null;
			try
			{
				// Crete the hash
				if (!CryptoApi.CryptCreateHash(hProv,CryptoApi.CALG_MD5,IntPtr.Zero,0, ref hHash))
					Failed("CryptCreateHash");

				// Hash up the data
				if (!CryptoApi.CryptHashData(hHash,data,(uint)data.Length,0))
					Failed("CryptHashData");

				// Retrieve the hash length
				uint HashLength = 4;
				// HP_HASHSIZE returns a 4-byte DWORD. Only its low byte is read, which holds the
				// size on little-endian hardware for sizes under 256. MD5 gives 16.
				byte[] hashbytes = new byte[4];
				if (!CryptoApi.CryptGetHashParam(hHash,CryptoApi.HP_HASHSIZE,hashbytes,ref HashLength,0))
					Failed("CryptGetHashParam");
				outputdata = new byte[hashbytes[0]];
				HashLength = hashbytes[0];

				// Retrieve the hash
				if (!CryptoApi.CryptGetHashParam(hHash,CryptoApi.HP_HASHVAL,outputdata,ref HashLength,0))
					Failed("CryptGetHashParam");
			}
			finally
			{
				// Destroy the hash object
				if (hHash != IntPtr.Zero)
					CryptoApi.CryptDestroyHash(hHash);
			}
		
			return outputdata;
		}

		/// <summary>
		/// Always throws a SystemException. The error code is read first, before any other call can
		/// overwrite it.
		/// </summary>
		private static void Failed(string command)
		{
			uint errorval = CryptoApi.GetLastError();
			StringBuilder message = new StringBuilder(2048);
			try
			{
				// Get the error message from API
				IntPtr MsgBuffer = IntPtr.Zero;
				// ALLOCATE_BUFFER makes the system allocate the message buffer. IGNORE_INSERTS
				// keeps messages that contain placeholders from needing arguments.
				uint retcode =  CryptoApi.FormatMessage(
					CryptoApi.FORMAT_MESSAGE_FROM_SYSTEM | CryptoApi.FORMAT_MESSAGE_ALLOCATE_BUFFER | CryptoApi.FORMAT_MESSAGE_IGNORE_INSERTS,
					IntPtr.Zero,
					errorval,
					0,
					ref MsgBuffer,
					0,
					IntPtr.Zero
					);

				// Return a message if the error can't be found
				if (retcode == 0)
				{
					message.Append("N/A.");
				}
				else
				{
					// Copy message from API into local structure
					message.Append(Marshal.PtrToStringUni(MsgBuffer));
					// A buffer allocated by FormatMessage must be released with LocalFree.
					MsgBuffer = CryptoApi.LocalFree(MsgBuffer);
				}
			}
			catch(Exception)
			{
				// A failure while looking up the message must not hide the original error, so it
				// still reaches the throw below.
				message.Append("N/A.");
			}

			// {1:x} prints lowercase hex without padding; for example 255 appears as 0xff.
			throw new SystemException(String.Format("{0} failed.\r\nLast error - 0x{1:x}.\r\nError message - {2}",command,errorval,message.ToString()));
		}

		#endregion
	}
}
