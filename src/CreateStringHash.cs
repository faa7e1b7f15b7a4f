/*
 * Computes an MD5 digest of a string: Hash encodes Input as UTF-8, passes the bytes to
 * Crypto.CreateHash and returns the digest, which is 16 bytes for MD5.
 */
using System.ComponentModel;

namespace Dratalin
{
	/// <summary>
	/// Summary description for CreateStringHash.
	/// </summary>
	public class CreateStringHash : System.ComponentModel.Component
	{
		private string m_Input = "";
		private string m_Password = "";
		private string m_Provider = "Microsoft Base Cryptographic Provider v1.0";
		private ProviderType m_ProviderType = ProviderType.PROV_RSA_FULL;

		public CreateStringHash()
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
			// An empty Input returns null rather than the digest of zero bytes. Equal strings
			// always give equal digests because the UTF-8 bytes are fixed; for example "abc"
			// becomes the three bytes 0x61 0x62 0x63.
			if (m_Input == "") return null;

			System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding();
			byte[] inputdata = utf8.GetBytes(m_Input);

			// Create hash
			byte[] outputdata = Crypto.CreateHash(m_Password, inputdata, m_Provider, (uint)m_ProviderType);

			return outputdata;
		}

		#endregion

	}
}
