/*
 * Encrypts the text argument with the password argument into a fixed file in the temporary folder,
 * decrypts that file back in memory and hashes the text, then prints the ciphertext in hex, the
 * recovered text and the hash in hex.
 */
namespace Dratalin.Example
{
	// Encrypts a text to a file, decrypts that file and hashes the text
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				System.Console.WriteLine("usage: dotnet run --project example -- PASSWORD TEXT");
				return 1;
			}

			string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dratalin-example.enc");
			EncryptString encrypt = new EncryptString { Password = args[0], Input = args[1], DestinationFile = file };
			byte[] encrypted = encrypt.Encrypt();

			// SaveToFile is false, so the decrypted bytes are only returned and no file is
			// written.
			DecryptFile decrypt = new DecryptFile { Password = args[0], FileName = file, SaveToFile = false };
			byte[] decrypted = decrypt.Decrypt();

			CreateStringHash hash = new CreateStringHash { Input = args[1] };

			System.Console.WriteLine(System.Convert.ToHexString(encrypted));
			System.Console.WriteLine(System.Text.Encoding.UTF8.GetString(decrypted));
			System.Console.WriteLine(System.Convert.ToHexString(hash.Hash()));
			return 0;
		}
	}
}
