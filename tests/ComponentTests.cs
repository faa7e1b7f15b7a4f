/*
 * Drives the encrypt, decrypt and hash components through object initializers and checks both the
 * bytes they return and the files they write. The files go in a temporary folder that each test
 * instance creates and Dispose deletes. Error tests check two things: a missing input gives null,
 * and a failing call raises a SystemException whose message names that call.
 */
using System;
using Xunit;

namespace Dratalin.Tests
{
	// The components as a caller uses them, through Crypto and the stand-in for coredll.dll
	public class ComponentTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own folder, and
		/// Dispose removes it recursively.
		/// </summary>
		private readonly string m_Folder = System.IO.Directory.CreateTempSubdirectory("dratalin").FullName;

		public void Dispose()
		{
			System.IO.Directory.Delete(m_Folder, true);
		}

		private string PathOf(string name)
		{
			return System.IO.Path.Combine(m_Folder, name);
		}

		private static string Hex(byte[] data)
		{
			// Convert.ToHexString gives uppercase digits, so they are lowered to match the
			// expected digests written in lowercase.
			return Convert.ToHexString(data).ToLowerInvariant();
		}

		#region Round trips and hashes

		[Fact]
		public void EncryptStringThenDecryptDataGivesTheTextBack()
		{
			EncryptString encrypt = new EncryptString { Input = "attack at dawn", Password = "secret", DestinationFile = PathOf("text.enc") };
			byte[] encrypted = encrypt.Encrypt();

			Assert.Equal(encrypted, System.IO.File.ReadAllBytes(PathOf("text.enc")));
			// The asserted sizes, 14 bytes to 16 here and 256 to 264 below, are each the next
			// multiple of 8 above the input length.
			Assert.Equal(16, encrypted.Length);
			// The first 14 output bytes must differ from the ASCII text, which shows the input was
			// not just copied through.
			Assert.NotEqual(System.Text.Encoding.ASCII.GetBytes("attack at dawn"), encrypted[..14]);

			DecryptData decrypt = new DecryptData { Data = encrypted, Password = "secret", DestinationFile = PathOf("text.dec") };
			Assert.Equal("attack at dawn", System.Text.Encoding.ASCII.GetString(decrypt.Decrypt()));
			Assert.Equal("attack at dawn", System.IO.File.ReadAllText(PathOf("text.dec")));

			// At their defaults (SaveToFile, no DestinationFile) they still give the result, and keep accented letters
			byte[] accented = new EncryptString { Input = "café", Password = "secret" }.Encrypt();
			Assert.Equal("café", System.Text.Encoding.UTF8.GetString(new DecryptData { Data = accented, Password = "secret" }.Decrypt()));
		}

		[Fact]
		public void EncryptFileThenDecryptFileGivesTheBytesBack()
		{
			byte[] original = new byte[256];
			// Each byte value from 0 to 255 appears exactly once.
			for (int i = 0; i < original.Length; i++) original[i] = (byte)i;
			System.IO.File.WriteAllBytes(PathOf("plain.bin"), original);
			// Marking the source read-only lets the next assertion show that EncryptFile clears
			// this flag.
			System.IO.File.SetAttributes(PathOf("plain.bin"), System.IO.FileAttributes.ReadOnly);

			EncryptFile encrypt = new EncryptFile { FileName = PathOf("plain.bin"), Password = "pw", DestinationFile = PathOf("plain.enc") };
			Assert.Equal(264, encrypt.Encrypt().Length);
			Assert.False(System.IO.File.GetAttributes(PathOf("plain.bin")).HasFlag(System.IO.FileAttributes.ReadOnly));

			DecryptFile decrypt = new DecryptFile { FileName = PathOf("plain.enc"), Password = "pw", DestinationFile = PathOf("plain.dec") };
			Assert.Equal(original, decrypt.Decrypt());
			Assert.Equal(original, System.IO.File.ReadAllBytes(PathOf("plain.dec")));

			// At their defaults (SaveToFile, no DestinationFile) they still give the result
			Assert.Equal(System.IO.File.ReadAllBytes(PathOf("plain.enc")), new EncryptFile { FileName = PathOf("plain.bin"), Password = "pw" }.Encrypt());
			// The defaults still decrypt the file that was encrypted above.
			Assert.Equal(original, new DecryptFile { FileName = PathOf("plain.enc"), Password = "pw" }.Decrypt());
		}

		[Fact]
		public void HashesAreTheMD5OfTheInput()
		{
			CreateStringHash stringHash = new CreateStringHash { Input = "abc" };
			// These are the standard MD5 digests of "abc" and "hello".
			Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Hex(stringHash.Hash()));

			System.IO.File.WriteAllText(PathOf("hello.txt"), "hello");
			CreateFileHash fileHash = new CreateFileHash { FileName = PathOf("hello.txt") };
			Assert.Equal("5d41402abc4b2a76b9719d911017c592", Hex(fileHash.Hash()));
		}

		#endregion

		#region Error paths

		[Fact]
		public void MissingInputGivesNull()
		{
			// A missing input gives null instead of an exception, whether it is an unset property
			// or a file that does not exist.
			Assert.Null(new EncryptString().Encrypt());
			Assert.Null(new CreateStringHash().Hash());
			Assert.Null(new EncryptFile { FileName = PathOf("none") }.Encrypt());
			Assert.Null(new DecryptFile { FileName = PathOf("none") }.Decrypt());
			Assert.Null(new CreateFileHash { FileName = PathOf("none") }.Hash());
			Assert.Null(new DecryptData().Decrypt());
		}

		[Fact]
		public void SaveToFileFalseWritesNoFile()
		{
			EncryptString encrypt = new EncryptString { Input = "text", Password = "pw", DestinationFile = PathOf("out"), SaveToFile = false };
			Assert.NotNull(encrypt.Encrypt());
			// With SaveToFile false, DestinationFile is ignored.
			Assert.False(System.IO.File.Exists(PathOf("out")));
		}

		[Fact]
		public void WrongPasswordFailsInCryptDecrypt()
		{
			byte[] encrypted = new EncryptString { Input = "attack at dawn", Password = "secret", SaveToFile = false }.Encrypt();

			DecryptData decrypt = new DecryptData { Data = encrypted, Password = "guess", SaveToFile = false };
			// Assert.Throws passes only on exactly SystemException, not on a subclass.
			SystemException error = Assert.Throws<SystemException>(() => decrypt.Decrypt());
			Assert.StartsWith("CryptDecrypt failed.", error.Message);
			Assert.EndsWith("Error message - Bad Data.", error.Message);
		}

		[Fact]
		public void UnknownProviderFailsInCryptAcquireContext()
		{
			// An unknown provider name fails while the context is being acquired, before any
			// hashing starts.
			CreateStringHash hash = new CreateStringHash { Input = "abc", Provider = "No Such Provider" };
			SystemException error = Assert.Throws<SystemException>(() => hash.Hash());
			Assert.StartsWith("CryptAcquireContext failed.", error.Message);
			Assert.EndsWith("Error message - The requested provider does not exist.", error.Message);
		}

		#endregion
	}
}
