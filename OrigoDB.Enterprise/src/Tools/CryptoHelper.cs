/*
 * Creates DSA key pairs and signs and verifies strings: each string is encoded as UTF-16
 * (Encoding.Unicode), hashed with SHA-1, and the signature travels as uppercase hex. Keys move as
 * CSP blobs, the private blob from GenerateKeyPair feeding CalculateSignature and the public one
 * SignatureIsValid.
 */
using System.Security.Cryptography;
using System.Text;

namespace OrigoDB.Enterprise.Tools
{
	public static class CryptoHelper
	{
		/// <summary>
		/// Note that if randomness matter when keySize is large.
		/// Ensure you have adequte entropy. 
		/// See http://stackoverflow.com/questions/105762/blockingcollection-rngcryptoserviceprovider-blocking-even-with-high-entropy
		/// </summary>
		public const int KeySize = 1024;
		
		public static void GenerateKeyPair(out byte[] publicKey, out byte[] privateKey, int keySize = KeySize)
		{
            var dsa = new DSACryptoServiceProvider(keySize);
            // true includes the private parameters; false exports only the public ones.
            privateKey = dsa.ExportCspBlob(true);
            publicKey = dsa.ExportCspBlob(false);
		}

		public static string CalculateSignature(string data, byte[] privateKey)
		{
			var hash = Hash(data);
			var dsa = new DSACryptoServiceProvider(KeySize);
			dsa.ImportCspBlob(privateKey);
		    byte[] signature = dsa.SignHash(hash, "SHA1");
			return ConvertToHexString(signature);
		}

		public static bool SignatureIsValid(string data, string signature, byte[] publicKey)
		{
			using(var provider = new DSACryptoServiceProvider())
			{
				provider.ImportCspBlob(publicKey);
				return provider.VerifyHash(Hash(data), null, FromHex(signature));
			}
		}

		private static byte[] Hash(string data)
		{
			var bytes = Encoding.Unicode.GetBytes(data);
            return new SHA1CryptoServiceProvider().ComputeHash(bytes);
		}

		public static string ConvertToHexString(byte[] bytes)
		{
			var hexString = new StringBuilder(bytes.Length * 2);
			foreach (byte b in bytes)
				hexString.AppendFormat("{0:X2}", b);
			return hexString.ToString();
		}

		public static byte[] FromHex(string hexString)
		{
			// Reads the string as pairs of hex digits, one byte per pair: "0AFF" gives bytes 10
			// and 255.
			var bytes = new byte[hexString.Length/2];
			for (int i = 0; i < hexString.Length; i += 2)
				bytes[i/2] = byte.Parse(hexString.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
			return bytes;
		}

	}
}
