/*
 * Computes an MD5 digest of a whole file's bytes through the platform cryptographic provider.
 * Callers set FileName and optionally Provider and ProviderType, then call Hash. Hash reads the
 * file into memory and hands the bytes to Crypto.CreateHash, which returns the digest (16 bytes
 * for MD5). A missing file yields null, while any provider failure surfaces as a SystemException
 * thrown from Crypto.
 */
using System.ComponentModel;
using System.IO;


namespace Dratalin
{
	/// <summary>
	/// Summary description for CreateFileHash.
	/// </summary>
	public class CreateFileHash : System.ComponentModel.Component
	{
		private string m_FileName = "";
		private string m_Password = "";
		private string m_Provider = "Microsoft Base Cryptographic Provider v1.0";
		private ProviderType m_ProviderType = ProviderType.PROV_RSA_FULL;

		public CreateFileHash()
		{	
		}

		#region Properties

		public string FileName
		{
			get 
			{  
				return m_FileName; 
			}
			set  
			{ 
				m_FileName = value; 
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

		#endregion

		#region Methods

		public byte[] Hash()
		{
			// Make sure the input file name is valid and retrieve file data as byte[]
			if (!System.IO.File.Exists(m_FileName)) return null;

			// Make sure the file is not read-only
			System.IO.FileInfo info = new System.IO.FileInfo(m_FileName);
			// FileStream(path, FileMode.Open) asks for read-write access, which a read-only file
			// refuses, so the attribute is cleared first. It is not set back afterwards, so the
			// file stays writable once Hash returns.
			if ((info.Attributes & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly) info.Attributes -= System.IO.FileAttributes.ReadOnly;

			System.IO.FileStream fsInSource = new System.IO.FileStream(m_FileName, System.IO.FileMode.Open);
			if (fsInSource == null) return null;
			byte[] inputdata = new byte[(int)fsInSource.Length];
			try
			{
				fsInSource.Read(inputdata, 0, (int)fsInSource.Length);
			}
			finally
			{
				fsInSource.Close();
			}

			// Create hash
			byte[] outputdata = Crypto.CreateHash(m_Password, inputdata, m_Provider, (uint)m_ProviderType);

			return outputdata;
		}


		#endregion
	}
}
