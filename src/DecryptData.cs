/*
 * Decrypts an in-memory byte array with a key derived from Password and can write the plaintext to
 * a file. Decrypt passes Data to Crypto.Decrypt, which works on a clone, so the caller's array is
 * left unchanged. The returned array holds only the recovered bytes, with padding dropped.
 */
using System.ComponentModel;

namespace Dratalin
{
	/// <summary>
	/// Summary description for DecryptData.
	/// </summary>
	public class DecryptData : System.ComponentModel.Component
	{
		private byte[] m_Data;
		private string m_Password = "";
		private string m_Provider = "Microsoft Base Cryptographic Provider v1.0";
		private ProviderType m_ProviderType = ProviderType.PROV_RSA_FULL;
		private string m_DestinationFile = "";
		/// <summary>
		/// SaveToFile starts true, but DestinationFile starts empty, so nothing is written until a
		/// destination is also set.
		/// </summary>
		private bool m_SaveToFile = true;

		public DecryptData()
		{
		}

		#region Properties

		public byte[] Data
		{
			set
			{
				m_Data = value;
			}
			get
			{
				return m_Data;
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

		public byte[] Decrypt()
		{
			if (m_Data == null) return null;

			// Decrypt
			byte[] outputdata = Crypto.Decrypt(m_Password, m_Data, m_Provider, (uint)m_ProviderType);

			// Save
			if ((outputdata != null) && m_SaveToFile && (m_DestinationFile != ""))
			{
				// FileMode.Create makes a new file or truncates an existing one, so an older,
				// longer file leaves no trailing bytes. A decryption failure throws before this
				// point, so no file is touched.
				System.IO.FileStream fsInSource = new System.IO.FileStream(m_DestinationFile, System.IO.FileMode.Create);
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
