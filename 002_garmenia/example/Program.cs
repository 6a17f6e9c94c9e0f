/*
 * Signs a file with a certificate found by name and writes the detached signature as base64 to a
 * .sig file beside it. It then reads that file back, verifies it and prints the signer, the
 * signing time, the certificate expiry and the issuer. Run without exactly two arguments, it
 * prints usage and the key container names, or the error text if none can be listed.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using garmenia;

namespace SignExample
{
    /// <summary>
    /// Подписывает файл сертификатом из хранилища My, пишет открепленную подпись (base64) в файл .sig рядом,
    /// проверяет её и выводит подписавшего и время подписи. Без аргументов перечисляет ключевые контейнеры.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            string error;
            if (args.Length != 2)
            {
                Console.WriteLine("Использование: garmenia.SignExample.exe ФАЙЛ ИМЯ_СЕРТИФИКАТА");
                string[] containers = CcCryptoPro.GetExistContainerNames(out error);
                Console.WriteLine(containers == null ? error : "Ключевые контейнеры: " + string.Join(", ", containers));
                return 2;
            }
            X509Certificate2 cert = CcCryptoPro.GetSignerCert(args[1]);
            if (cert == null)
            {
                Console.WriteLine("Не найден сертификат с именем " + args[1]);
                return 1;
            }
            byte[] msg = File.ReadAllBytes(args[0]);
            // A detached signature does not carry the message, so msg must be passed again to
            // verify it.
            byte[] sign = Sign.AddSignatureDetached(msg, cert, out error);
            if (sign == null)
            {
                Console.WriteLine(error);
                return 1;
            }
            File.WriteAllText(args[0] + ".sig", Convert.ToBase64String(sign));
            Console.WriteLine("Подпись записана: " + args[0] + ".sig");

            string info, dateCert, issuer;
            DateTime dateSign;
            // The signature is decoded from the saved file, so the base64 written above is what
            // gets checked.
            bool ok = Sign.VerifyDetached(msg, Convert.FromBase64String(File.ReadAllText(args[0] + ".sig")), out info, out dateCert, out dateSign, out issuer);
            Console.WriteLine(ok ? "Подпись верна" : "Подпись неверна");
            Console.WriteLine("Подписал: " + info);
            // The default DateTime stands for a signature without a signing time.
            Console.WriteLine("Время подписи: " + (dateSign == default(DateTime) ? "в подписи не указано" : dateSign.ToString()));
            Console.WriteLine("Сертификат действителен до: " + dateCert + ", издатель: " + issuer);
            return ok ? 0 : 1;
        }
    }
}
