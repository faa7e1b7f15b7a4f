/*
 * Encrypts a string and can save the ciphertext to a file. Encrypt encodes Input as UTF-8 and
 * encrypts the bytes through Crypto.Encrypt with a key derived from Password. It writes the result
 * to DestinationFile when SaveToFile is true and a destination is set, and returns the ciphertext
 * either way.
 */
using System.ComponentModel;

namespace Dratalin
{
	/// <summary>
	/// Summary description for EncryptString.
	/// </summary>
	public class EncryptString : System.ComponentModel.Component
	{
		private string m_Input = "";
		private string m_Password = "";
		private string m_Provider = "Microsoft Base Cryptographic Provider v1.0";
		private ProviderType m_ProviderType = ProviderType.PROV_RSA_FULL;
		private string m_DestinationFile = "";
		private bool m_SaveToFile = true;

		public EncryptString()
		{
		}

		#region Properties

		public string Input
		{
			set
			{
				m_Input = value;
			}
			get
			{
				return m_Input;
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
			// Empty Input returns null without touching the provider or any file.
			if (m_Input == "") return null;

			// Encrypt
			System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding();
			// Decrypting the result gives back these UTF-8 bytes, not a string, so a reader must
			// decode them as UTF-8 to recover Input. For example, "é" is encrypted from the two
			// bytes 0xC3 0xA9.
			byte[] inputdata = utf8.GetBytes(m_Input);
			byte[] outputdata = Crypto.Encrypt(m_Password, inputdata, m_Provider, (uint)m_ProviderType);

			// Save
			if ((outputdata != null) && m_SaveToFile && (m_DestinationFile != ""))
			{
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
