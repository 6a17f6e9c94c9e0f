/*
 * Creates and checks CMS/PKCS #7 signatures with .NET SignedCms. Each public signing method finds
 * a certificate (passed in, looked up by key container name, or looked up by certificate name) and
 * hands it to the private AddSignature, whose two flags choose detached or attached output and
 * whether only the end certificate is embedded. Failures return null or false and put a Russian
 * message in an out string instead of throwing. The VerifyDetached overloads stack: the shorter
 * ones call the one that returns the signer certificate, then derive its expiry string and issuer
 * name. Progress is logged through the static CcCryptoPro, whose log settings are shared state.
 */
using System;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace garmenia
{
    public static class Sign
    {
        private static byte[] AddSignature(byte[] msg, X509Certificate2 signerCert, bool flgDetached, bool flgX509IncludeOption, out string error)
        {
            // The error is preset so both empty-input exits return it; it is reset to null once
            // the message is known to be non-empty.
            error = "Пустое сообщение не подписывается";
            if (msg == null)
                return null;
            if (msg.Length == 0)
                return null;
            error = null;
            CcCryptoPro.WriteToLog("Сообщение не пустое\r\n");
            ContentInfo contentInfo = new ContentInfo(msg);
            // With flgDetached true, the encoded result holds only the signature, so a verifier
            // must supply msg again (as VerifyDetached does).
            SignedCms signedCms = new SignedCms(contentInfo, flgDetached);
            CcCryptoPro.WriteToLog("Упаковали сообщение для подписи\r\n");
            CmsSigner cmsSigner = new CmsSigner(signerCert);
            // When false, the signer keeps CmsSigner's default certificate inclusion; the
            // certificate-name and key-search variants take that path.
            if (flgX509IncludeOption)
            {
                cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
            }
            try
            {
                // Passing false for silent allows the provider to show prompts, such as for a key
                // container password.
                signedCms.ComputeSignature(cmsSigner, false);
            }
            catch (Exception ex)
            {
                error = "Ошибка подписи сообщения:" + ex.Message + "\r\nStackTrace:" + ex.StackTrace;
                return null;
            }
            CcCryptoPro.WriteToLog("Подписали\r\n");
            // Encode yields the DER bytes of the signed message; an empty result is treated as a
            // failure below.
            byte[] res = signedCms.Encode();
            if (res == null || res.Length == 0)
            {
                error = "Не удалось подписать сообщение. Ошибка X-123;";
                return null;
            }
            CcCryptoPro.WriteToLog("Кодируем CMS/PKCS #7 сообщение\r\n");
            return res;
        }
        /// <summary>
        /// Выполняет открепленную подпись
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="signerCert"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static byte[] AddSignatureDetached(byte[] msg, X509Certificate2 signerCert, out string error)
        {
            // Detached output with only the end certificate embedded.
            return AddSignature(msg, signerCert, true, true, out error);
        }
        /// <summary>
        /// Выполняет подпись в прикрепленном виде
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="signerCert"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static byte[] AddSignatureAttached(byte[] msg, X509Certificate2 signerCert, out string error)
        {
            // Attached output: the message content is embedded in the result alongside the
            // signature.
            return AddSignature(msg, signerCert, false, true, out error);
        }
        /// <summary>
        /// Выполняет открепленную подпись
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="nmSigner"></param>
        /// <param name="logFile"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static byte[] AddSignatureKeyDetached(byte[] msg, string nmSigner, string logFile, out string error)
        {
            // Sets the static log target and time before delegating, so it affects every later
            // logging call, not just this one.
            CcCryptoPro.LogFile = logFile;
            CcCryptoPro.Dt = DateTime.Now;
            return AddSignatureKeyDetached(msg, nmSigner, out error);
        }
        /// <summary>
        /// Выполняет открепленную подпись
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="nmSigner">Имя ключа</param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static byte[] AddSignatureKeyDetached(byte[] msg, string nmSigner, out string error)
        {
            // The lookup may set its own error text; it is replaced only when the lookup returns
            // null with an empty message.
            X509Certificate2 signCert = CcCryptoPro.GetCertFromKey(nmSigner, out error);
            if (signCert == null)
            {
                if (String.IsNullOrEmpty(error))
                {
                    error = "Не найден контейнер с ключами '" + nmSigner + "'";
                }
                return null;
            }
            CcCryptoPro.WriteToLog("Нашли ключи\r\n");
            // AddSignature overwrites error, so on success it is null again.
            return AddSignature(msg, signCert, true, true, out error);
        }

        /// <summary>
        /// Выполняет подпись с помощью сертификата в любом варианте
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="nmCert">Имя сертификата</param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static byte[] AddSignatureCertAll(byte[] msg, string nmCert, out string error)
        {
            X509Certificate2 signCert = CcCryptoPro.GetSignerCert(nmCert);
            if (signCert == null)
            {
                error = "Не найден сертификат с именем " + nmCert;
                return null;
            }
            CcCryptoPro.WriteToLog("Нашли ключи\r\n");
            // Attached output without setting IncludeOption, unlike AddSignatureAttached.
            return AddSignature(msg, signCert, false, false, out error);
        }

        public static byte[] AddSignatureKeyAll(byte[] msg, string nmSigner, out string error)
        {
            X509Certificate2 signCert;
            // The returned string only signals success when it is non-null; the certificate
            // actually used comes from signCert.
            string cert = CcCryptoPro.FindCertificateInKeys(nmSigner, out signCert, out error);
            if (cert == null)
            {
                if (String.IsNullOrWhiteSpace(error))
                    error = "Не найден ключевой контейнер с сертификатом " + nmSigner;
                return null;
            }
            CcCryptoPro.WriteToLog("Нашли ключи\r\n");
            return AddSignature(msg, signCert, false, false, out error);
        }


        public static bool VerifyDetached(byte[] msg, byte[] sign, out string resultText, out string dateCert, out DateTime dateSign)
        {
            string issuer;
            return VerifyDetached(msg, sign, out resultText, out dateCert, out dateSign, out issuer);
        }

        public static bool VerifyDetached(byte[] msg, byte[] sign, out string resultText, out string dateCert, out DateTime dateSign, out string issuer)
        {
            // Defaults to empty strings so callers get "" rather than null when no signer
            // certificate was found.
            dateCert = "";
            issuer = "";
            X509Certificate2 cert;
            bool res = VerifyDetached(msg, sign, out resultText, out dateSign, out cert);
            if (cert != null)
            {
                // The expiry is returned as a formatted string, not a DateTime.
                dateCert = cert.GetExpirationDateString();
                issuer = cert.GetNameInfo(X509NameType.SimpleName, true);
            }
            return res;
        }
        /// <summary>
        /// Возвращает истину, если подпись успешна. Если подпись не успешна, в возвращаемом параметре записываем причину
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="sign"></param>
        /// <param name="resultText"></param>
        /// <returns></returns>
        public static bool VerifyDetached(byte[] msg, byte[] sign, out string resultText, out DateTime dateSign, out X509Certificate2 cert)
        {
            resultText = "Пустое сообщение";
            // dateSign stays at DateTime's default value when the signature carries no
            // signing-time attribute.
            cert = null; dateSign = new DateTime();
            if (msg == null)
                return false;
            if (msg.Length == 0)
                return false;
            resultText = "Нет подписи";
            if (sign == null)
                return false;
            if (sign.Length == 0)
                return false;
            ContentInfo contentInfo = new ContentInfo(msg);
            // true marks the content as detached, so Decode below attaches msg as the signed
            // content rather than expecting it inside sign.
            SignedCms signedCms = new SignedCms(contentInfo, true);
            try
            {
                signedCms.Decode(sign);
            }
            catch (Exception ex)
            {
                resultText = "Не удалось разобрать подпись:" + ex.Message;
                return false;
            }
            // Only the first signer is examined; additional SignerInfos are ignored.
            if (signedCms.SignerInfos.Count == 0)
            {
                resultText = "Документ не подписан";
                return false;
            }

            string subjectName;
            SignerInfo signerInfo = signedCms.SignerInfos[0];

            // A signature whose SignerInfo has no certificate attached is rejected, since the
            // chain check needs one.
            if (signerInfo.Certificate != null)
            {
                subjectName = signerInfo.Certificate.SubjectName.Name;
                cert = signerInfo.Certificate;
            }
            else
            {
                resultText = "Подпись без сертификата";
                return false;
            }

            int i;
            Pkcs9SigningTime signTime;

            try
            {
                // true means only the signature math is checked, not the certificate; the chain
                // build below covers certificate validity.
                signerInfo.CheckSignature(true);
                // The signer's certificate must be in its validity period and chain to a trusted
                // root; revocation is not checked, as in GetIssuer.
                X509Chain chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                if (!chain.Build(cert))
                    throw new System.Security.Cryptography.CryptographicException("Сертификат не прошёл проверку: " + chain.ChainStatus[0].StatusInformation);
                // Takes the first signed attribute whose first value is a Pkcs9SigningTime; other
                // attributes are skipped.
                for (i = 0; i < signerInfo.SignedAttributes.Count; i++)
                {
                    signTime = signerInfo.SignedAttributes[i].Values[0] as Pkcs9SigningTime;
                    if (signTime != null)
                    {
                        dateSign = signTime.SigningTime;
                        break;
                    }
                }
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                resultText = "Ошибка:  " + e.Message;
                return false;
            }
            // On success resultText carries the signer's subject name instead of a message, so
            // callers read it differently depending on the return value.
            resultText = subjectName;
            return true;
        }

        public static X509Certificate2 GetIssuer(X509Certificate2 currCert)
        {
            // A certificate whose subject equals its issuer is treated as self-signed and returned
            // as its own issuer.
            if (currCert.Subject.Equals(currCert.Issuer))
            {
                return currCert;
            }

            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // The Build result is not checked; chain element 1 is the issuer when the chain has at
            // least two elements, otherwise null is returned.
            chain.Build(currCert);
            X509Certificate2 issuerCertificate = null;
            if (chain.ChainElements.Count > 1)
                issuerCertificate = chain.ChainElements[1].Certificate;
            // Reset clears the chain's elements and state once the issuer has been taken from it.
            chain.Reset();
            return issuerCertificate;
        }


    }
}
