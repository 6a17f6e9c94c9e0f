/*
 * Computes MD5 digests of a file or a byte array as hexadecimal strings. On failure the methods
 * return null and put a message in the err reference.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace garmenia
{
    public class FileSendingHelper
    {
        public const int BlockSize = 3000;

        public static string GetFileHash(string nmFile, ref string err)
        {
            try
            {
                using (var stream = File.OpenRead(nmFile))
                {
                    // The whole file is loaded into one buffer sized from its length, so memory
                    // use grows with file size.
                    var buff = new byte[stream.Length];
                    stream.Read(buff, 0, (int)stream.Length);
                    return GetBufferHash(buff, ref err);
                }
            }
            catch (Exception e)
            {
                err = "Не удалось прочитать файл для вычисления hash " + e.Message;
            }
            return null;
        }

        public static string GetBufferHash(byte[] buff, ref string err)
        {
            try
            {
                using (MD5 md5 = new MD5CryptoServiceProvider())
                {
                    byte[] hash = md5.ComputeHash(buff);
                    // BitConverter writes the bytes as hyphen-separated pairs. Removing the
                    // hyphens leaves 32 uppercase hex characters for the 16-byte MD5 digest.
                    return BitConverter.ToString(hash).Replace("-", String.Empty);
                }
            }
            catch (Exception e)
            {
                err = "Не удалось вычислить hash массива байтов:\r\n" + e.Message;
            }
            return null;
        }
    }
}
