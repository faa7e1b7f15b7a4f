/*
 * Encrypts the contents of a file with a key derived from Password and can save the ciphertext to
 * another file. Encrypt reads the whole of FileName into memory and passes it to Crypto.Encrypt.
 * It writes the result to DestinationFile when SaveToFile is true and a destination is set, and
 * returns the ciphertext either way. A missing source yields null, and provider errors surface as
 * SystemException.
 */
using System.ComponentModel;

namespace Dratalin
{
	/// <summary>
	/// Summary description for EncryptFile.
	/// </summary>
	public class EncryptFile : System.ComponentModel.Component
	{
		private string m_FileName = "";
		private string m_Password = "";
		private string m_Provider = "Microsoft Base Cryptographic Provider v1.0";
		private ProviderType m_ProviderType = ProviderType.PROV_RSA_FULL;
		private string m_DestinationFile = "";
		private bool m_SaveToFile = true;

		public EncryptFile()
		{
		}

		#region Properties

		public string FileName
		{
			set
			{
				m_FileName = value;
			}
			get
			{
				return m_FileName;
			}
		}

		public string DestinationFile
		{
			set
			{
				m_DestinationFile = value;
			}
			get
			{
				return m_DestinationFile;
			}
		}

		public string Password
		{
			set
			{
				m_Password = value;
			}
			get
			{
				return m_Password;
			}
		}

		public string Provider
		{
			set
			{
				m_Provider = value;
			}
			get
			{
				return m_Provider;
			}
		}

		public ProviderType ProviderType
		{
			set
			{
				m_ProviderType = value;
			}
			get
			{
				return m_ProviderType;
			}
		}

		public bool SaveToFile
		{
			set
			{
				m_SaveToFile = value;
			}
			get
			{
				return m_SaveToFile;
			}
		}

		#endregion

		#region Methods

		public byte[] Encrypt()
		{
			// Make sure the input file name is valid and retrieve file data as byte[]
			if (!System.IO.File.Exists(m_FileName)) return null;

			// Make sure the file is not read-only
			System.IO.FileInfo info = new System.IO.FileInfo(m_FileName);
			// The read-write open below would be refused on a read-only file, so that attribute is
			// cleared first and stays cleared.
			if ((info.Attributes & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly) info.Attributes -= System.IO.FileAttributes.ReadOnly;

			System.IO.FileStream fsInSource = new System.IO.FileStream(m_FileName, System.IO.FileMode.Open);
			if (fsInSource == null) return null;
			byte[] inputdata = new byte[(int)fsInSource.Length];
			try
			{
				fsInSource.Read(inputdata,0,(int)fsInSource.Length);
			}
			finally
			{
				fsInSource.Close();
			}
		
			// Encrypt
			byte[] outputdata = Crypto.Encrypt(m_Password, inputdata, m_Provider, (uint)m_ProviderType);

			// Save
			if ((outputdata != null) && m_SaveToFile && (m_DestinationFile != ""))
			{
				// The ciphertext is padded to whole cipher blocks, so it can be longer than the
				// file. With the 8-byte RC2 blocks of the key Crypto derives, a 10-byte file gives
				// 16 bytes and a 16-byte file gives 24.
				fsInSource = new System.IO.FileStream(m_DestinationFile, System.IO.FileMode.Create);
				if (fsInSource == null) return outputdata;
				try
				{
					fsInSource.Write(outputdata,0,outputdata.Length);
				}
				finally
				{
					fsInSource.Close();
				}
			}

			return outputdata;
		}

		#endregion
	}
}
