/*
 * Hashes a string's UTF-8 bytes with MD5 and returns the 16-byte digest as 32 lowercase hex
 * characters.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BRIVELIN.Common.Base.Helpers
{
	public class AlgorithmHelper
	{
		/// <summary>
		/// 计算MD5
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		public static string ComputeMD5Hash(string input)
		{
			using (MD5 md5 = MD5.Create())
			{
				byte[] data = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < data.Length; i++)
				{
					// The x2 format pads each byte to two digits, so 0x0A becomes 0a and the
					// output length stays fixed.
					sb.Append(data[i].ToString("x2"));
				}
				return sb.ToString();
			}
		}
	}
}
