/*
 * Finds signing certificates in the key containers of a GOST R 34.10-2001 provider through Windows
 * CryptoAPI and uses them to sign and verify text. It also offers a ping check and a
 * password-based DES string cipher. A Connector constructor asks CcCryptoPro.FindCertificateInKeys
 * for a match; that method lists container names with GetExistContainerNames, reads each
 * container's certificate with GetCertFromKey and compares subjects. The certificate found is kept
 * in Connector._cert for signing through the Sign helper. CcCryptoPro's static LogFile and Dt are
 * shared by every caller, and most methods report failure as a returned message string, with null
 * meaning success.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace garmenia
{
    /// <summary>
    /// Holds at most one signer certificate. Its methods return null on success and a message on
    /// failure, except the constructors that search containers, which throw.
    /// </summary>
    public class Connector
    {
        /// <summary>
        /// Null until a constructor or SetCertificate supplies a certificate; the SingString
        /// overloads without a key name refuse to sign while it is null.
        /// </summary>
        private X509Certificate2 _cert;
        /// <summary>
        /// Takes the first container whose certificate subject contains signerFio, ignoring case.
        /// If none matches, it throws with the search's error text, so an instance built this way
        /// always holds a certificate.
        /// </summary>
        public Connector(string signerFio)
        {
            string er;
            string res = CcCryptoPro.FindCertificateInKeys(signerFio, out _cert, out er);
            if (res == null) throw new Exception(er);
        }
        /// <summary>
        /// LogFile is static, so flgJurn true turns logging on for every later CcCryptoPro call in
        /// the process, not just this instance. Resetting Dt makes the first logged interval count
        /// from construction.
        /// </summary>
        public Connector(string signerFio, bool flgJurn)
        {
            if (flgJurn) CcCryptoPro.LogFile = "cryptoHelper.txt";
            CcCryptoPro.Dt = DateTime.Now;
            string er;
            string res = CcCryptoPro.FindCertificateInKeys(signerFio, out _cert, out er);
            if (res == null) throw new Exception(er);
        }
        /// <summary>
        /// Accepts the certificate as given, without checking it or its private key.
        /// </summary>
        public Connector(X509Certificate2 cert)
        {
            _cert = cert;
        }
        /// <summary>
        /// Leaves _cert null; call SetCertificate first, or use the SingString overload that takes
        /// a key name.
        /// </summary>
        public Connector()
        {
        }

        /// <summary>
        /// Searches the certificate stores rather than the key containers. On failure _cert becomes
        /// null, so an earlier certificate is lost.
        /// </summary>
        public string SetCertificate(string certName)
        {
            _cert = CcCryptoPro.GetSignerCert(certName);
            if (_cert == null) return "Сертификат '" + certName + "' не найден в  в хранилище сертификатов My (текущего пользователя или локального компьютера)";
            return null;
        }

        /// <summary>
        /// Signs with the named key instead of _cert. The text is encoded as UTF-16
        /// (Encoding.Unicode), which the VerifyStringDetached overloads also use; a verifier using
        /// another encoding would hash different bytes. A null signature from Sign means failure,
        /// and its error text is returned.
        /// </summary>
        public string SingString(string text, string keyName, out string sign)
        {
            sign = null;
            string error;
            byte[] signature = Sign.AddSignatureKeyDetached(Encoding.Unicode.GetBytes(text), keyName, out error);
            if (signature == null) return error;
            sign = Convert.ToBase64String(signature);
            return null;
        }

        /// <summary>
        /// Same as the key-name overload, but signs with _cert and returns the signature as Base64.
        /// </summary>
        public string SingString(string text, out string sign)
        {
            sign = null;
            if (_cert == null) return "Не найден сертификат пользователя";
            string error;
            byte[] signature = Sign.AddSignatureDetached(Encoding.Unicode.GetBytes(text), _cert, out error);
            if (signature == null) return error;
            sign = Convert.ToBase64String(signature);
            return null;
        }
        /// <summary>
        /// Returns the raw signature bytes instead of Base64.
        /// </summary>
        public string SingString(string text, out byte[] sign)
        {
            sign = null;
            if (_cert == null) return "Не найден сертификат пользователя";
            string error;
            byte[] signature = Sign.AddSignatureDetached(Encoding.Unicode.GetBytes(text), _cert, out error);
            if (signature == null) return error;
            sign = signature;
            return null;
        }

        /// <summary>
        /// Convert.FromBase64String throws FormatException on malformed input; nothing here catches
        /// it. The result and all out values come from Sign.VerifyDetached.
        /// </summary>
        public bool VerifyStringDetached(string text, string sign, out string info, out string dateCert, out DateTime dateSign)
        {
            byte[] txt = Encoding.Unicode.GetBytes(text);
            byte[] sgn = Convert.FromBase64String(sign);
            return Sign.VerifyDetached(txt, sgn, out info, out dateCert, out dateSign);
        }
        /// <summary>
        /// Also returns the issuer reported by Sign.VerifyDetached.
        /// </summary>
        public bool VerifyStringDetached(string text, string sign, out string info, out string dateCert, out DateTime dateSign, out string issuer)
        {
            byte[] txt = Encoding.Unicode.GetBytes(text);
            byte[] sgn = Convert.FromBase64String(sign);
            return Sign.VerifyDetached(txt, sgn, out info, out dateCert, out dateSign, out issuer);
        }
        /// <summary>
        /// Takes the signature as raw bytes, so no Base64 decoding happens.
        /// </summary>
        public bool VerifyStringDetached(string text, byte[] sign, out string info, out string dateCert, out DateTime dateSign)
        {
            byte[] txt = Encoding.Unicode.GetBytes(text);
            return Sign.VerifyDetached(txt, sign, out info, out dateCert, out dateSign);
        }
        public bool VerifyStringDetached(string text, byte[] sign, out string info, out string dateCert, out DateTime dateSign, out string issuer)
        {
            byte[] txt = Encoding.Unicode.GetBytes(text);
            return Sign.VerifyDetached(txt, sign, out info, out dateCert, out dateSign, out issuer);
        }

    }
    public class ConnectToWebService
    {
        /// <summary>
        /// Sends one ICMP echo with a 120 ms timeout, a 24-byte payload and DontFragment set. It
        /// returns true only when the reply status is Success. Exceptions raised by Ping.Send, for
        /// example for a host name that cannot be resolved, are not caught.
        /// </summary>
        public static bool CheckAccessToWebService(string host)
        {
            using (var ping = new System.Net.NetworkInformation.Ping())
            {
                var options = new System.Net.NetworkInformation.PingOptions { DontFragment = true };

                var buffer = Encoding.ASCII.GetBytes("AAAAAAAAAAAAAAAAAAAAAAAA");

                var reply = ping.Send(host, 120, buffer, options);

                if (reply == null) return false;

                if (reply.Status != System.Net.NetworkInformation.IPStatus.Success) return false;

                return true;
            }
        }

        
    }
    /// <summary>
    /// P/Invoke declarations and native structures for advapi32 and crypt32, used by CcCryptoPro.
    /// </summary>
    public class CryptoImport
    {

        /// <summary>
        /// Sequential layout and field order must match the native CRYPT_KEY_PROV_INFO, because
        /// GetCertFromKey copies it to unmanaged memory with StructureToPtr. The two LPWStr fields
        /// become separately allocated wide strings, which is why DestroyStructure is called before
        /// the block is freed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CRYPT_KEY_PROV_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszContainerName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public KeySpecifier dwKeySpec;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CRYPTOAPI_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// Passed to CryptGetUserKey to pick a key pair, and stored in
        /// CRYPT_KEY_PROV_INFO.dwKeySpec.
        /// </summary>
        [Flags]
        public enum KeySpecifier : uint
        {
            AT_KEYEXCHANGE = 1,
            AT_SIGNATURE = 2,
        }
        /// <summary>
        /// Tells CertCreateCertificateContext how the certificate bytes are encoded.
        /// </summary>
        public enum CertEncodingType : uint
        {
            X509_ASN_ENCODING = 0x00000001,
            PKCS_7_ASN_ENCODING = 0x00010000
        }
        /// <summary>
        /// Parameter ids for CryptGetKeyParam; GetCertFromKey reads KP_CERTIFICATE.
        /// </summary>
        public enum KeyParameter : uint
        {
            KP_IV = 1,
            KP_SALT = 2,
            KP_PADDING = 3,
            KP_MODE = 4,
            KP_MODE_BITS = 5,
            KP_PERMISSIONS = 6,
            KP_ALGID = 7,
            KP_BLOCKLEN = 8,
            KP_KEYLEN = 9,
            KP_SALT_EX = 10,
            KP_P = 11,
            KP_G = 12,
            KP_Q = 13,
            KP_X = 14,
            KP_Y = 15,
            KP_RA = 16,
            KP_RB = 17,
            KP_INFO = 18,
            KP_EFFECTIVE_KEYLEN = 19,
            KP_SCHANNEL_ALG = 20,
            KP_CLIENT_RANDOM = 21,
            KP_SERVER_RANDOM = 22,
            KP_RP = 23,
            KP_PRECOMP_MD5 = 24,
            KP_PRECOMP_SHA = 25,
            KP_CERTIFICATE = 26,
            KP_CLEAR_KEY = 27,
            KP_PUB_EX_LEN = 28,
            KP_PUB_EX_VAL = 29,
            KP_KEYVAL = 30,
            KP_ADMIN_PIN = 31,
            KP_KEYEXCHANGE_PIN = 32,
            KP_SIGNATURE_PIN = 33,
            KP_PREHASH = 34,
            KP_ROUNDS = 35,
            KP_OAEP_PARAMS = 36,
            KP_CMS_KEY_INFO = 37,
            KP_CMS_DH_KEY_INFO = 38,
            KP_PUB_PARAMS = 39,
            KP_VERIFY_PARAMS = 40,
            KP_HIGHEST_VERSION = 41,
            KP_GET_USE_COUNT = 42
        };
        

        /// <summary>
        /// No CharSet is set, so the string arguments are marshalled as ANSI. SetLastError lets
        /// Marshal.GetLastWin32Error return the failure code afterwards.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContext", SetLastError = true)]
        public static extern bool CryptAcquireContext(ref IntPtr hProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);
        [DllImport("advapi32.dll", EntryPoint = "CryptGetUserKey", SetLastError = true)]
        public static extern bool CryptGetUserKey(IntPtr hProv, KeySpecifier dwKeySpec, ref IntPtr hKey);
        [DllImport("advapi32.dll", EntryPoint = "CryptDestroyKey", SetLastError = true)]
        public static extern bool CryptDestroyKey(IntPtr hKey);
        [DllImport("advapi32.dll", EntryPoint = "CryptGetKeyParam", SetLastError = true)]
        public static extern bool CryptGetKeyParam(IntPtr hKey, KeyParameter dwParam, byte[] pbData, ref uint pdwDataLen, uint dwFlags);


        /// <summary>
        /// Byte-buffer form of CryptGetProvParam.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptGetProvParam", SetLastError = true)]
        public static extern bool CryptGetProvParam(IntPtr hProv, uint dwParam, [In, Out] byte[] pbData, ref uint dwDataLen, uint dwFlags);
        /// <summary>
        /// StringBuilder form used to list containers; names come back as ANSI strings.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptGetProvParam", SetLastError = true)]
        public static extern bool CryptGetProvParam(IntPtr hProv, uint dwParam, [MarshalAs(UnmanagedType.LPStr)]System.Text.StringBuilder pbData, ref uint dwDataLen, uint dwFlags);
        [DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);



        [DllImport("crypt32.dll", EntryPoint = "CertCreateCertificateContext", SetLastError = true)]
        public static extern IntPtr CertCreateCertificateContext(CertEncodingType dwCertEncodingType, [In] byte[] pbCertEncoded, uint cbCertEncoded);
        [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr pCertContext);
        [DllImport("crypt32.dll", EntryPoint = "CertGetCertificateContextProperty")]
        public static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint pcbData);
        /// <summary>
        /// Used to attach CRYPT_KEY_PROV_INFO to a certificate context; SetLastError lets the
        /// failure code be read.
        /// </summary>
        [DllImport("CRYPT32.DLL", SetLastError = true)]
        public static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, Int32 dwPropId, Int32 dwFlags, IntPtr pvData);
    }
    /// <summary>
    /// Static helpers that list containers, load certificates and check subject names, all against
    /// one fixed provider. Logging goes through WriteToLog.
    /// </summary>
    public static class CcCryptoPro
    {
        /// <summary>
        /// Provider name and type are passed to every CryptAcquireContext call except IsCryptoPro,
        /// which passes only the type.
        /// </summary>
        private const string Provider = "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider";
        private const uint ProviderType = 75;

        /// <summary>
        /// ORed into the enumeration flags; at zero it adds nothing.
        /// </summary>
        private static uint CSPKEYTYPE = 0;

        /// <summary>
        /// Opens the provider without a specific container, which is enough to enumerate container
        /// names.
        /// </summary>
        private const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
        /// <summary>
        /// With PP_ENUMCONTAINERS, a call with CRYPT_FIRST starts the list over and a call with 0
        /// returns the next name.
        /// </summary>
        private const uint PP_ENUMCONTAINERS = 2;
        private const uint CRYPT_FIRST = 1;
        /// <summary>
        /// A null or empty value disables logging; a relative path is resolved against the
        /// process's current directory.
        /// </summary>
        public static string LogFile;

        /// <summary>
        /// Opens a verify-only context, asks once for the name buffer size, then calls
        /// CryptGetProvParam repeatedly until it returns false. The end of the list and any error
        /// both end the loop the same way. Returns null with a message when the context cannot be
        /// opened or no name was returned.
        /// </summary>
        public static string[] GetExistContainerNames(out string error)
        {
            error = null;
            WriteToLog("start cont:");
            System.Collections.ArrayList result = new System.Collections.ArrayList();
            uint containerNameLength = 0;
            const string containerName = null;

            // CRYPT_VERIFYCONTEXT combined with CSPKEYTYPE.
            uint dwFlags = CRYPT_VERIFYCONTEXT | CSPKEYTYPE;

            IntPtr hProv = IntPtr.Zero;
            uint dwParam = CRYPT_FIRST;
            WriteToLog("start function : CryptAcquireContext");
            if (
                !CryptoImport.CryptAcquireContext(ref hProv, containerName, Provider, ProviderType, dwFlags)
                )
            {

                error = ShowWin32(Marshal.GetLastWin32Error());
                return null;

            }
            WriteToLog("end function : CryptAcquireContext");

            System.Text.StringBuilder sbContainerName = null;
            WriteToLog("start function : CryptGetProvParam");
            // The buffer is null, so this call only stores the needed size in containerNameLength;
            // its return value is ignored.
            CryptoImport.CryptGetProvParam(hProv, PP_ENUMCONTAINERS, sbContainerName, ref containerNameLength, dwParam);
            WriteToLog("end function : CryptGetProvParam");

            // The capacity is twice the reported size; a report of 40 gives a capacity of 80.
            int capacity = 2 * (int)containerNameLength;
            sbContainerName = new System.Text.StringBuilder(capacity);

            // The loop's first call passes CRYPT_FIRST again, so enumeration restarts at the first
            // name instead of continuing after the sizing call.
            dwParam = CRYPT_FIRST;

            WriteToLog("start cycle : CryptGetProvParam 2");
            while (CryptoImport.CryptGetProvParam(hProv, PP_ENUMCONTAINERS, sbContainerName, ref containerNameLength, dwParam))
            {
                // Later calls pass 0 so each returns the next container name.
                dwParam = 0;
                result.Add(sbContainerName.ToString());
                WriteToLog("add container names: " + sbContainerName.ToString());
                // Each call leaves the length of the name it returned, so the buffer's size is given
                // again for a longer name that follows.
                containerNameLength = (uint)capacity;
            }
            WriteToLog("end cycle : CryptGetProvParam 2");
            // The context is released before the empty-list check, so both the error return and
            // the success return below have already freed it.
            if (hProv != IntPtr.Zero)
            {
                CryptoImport.CryptReleaseContext(hProv, 0);
            }
            // GetOneConteinerNameWithSelectForm recognizes this exact text, so changing it changes
            // how that method reports an empty list.
            if (result.Count == 0)
            {
                error = "Не найдено ни одного ключевого контейнера ";
                return null;
            }
            WriteToLog("transform to Array");
            return (string[])result.ToArray(typeof(string));
        }

        /// <summary>
        /// Returns true whenever a choice was made or nothing was available: no containers gives
        /// true with a note in info, and a cancelled dialog gives true with keyName null. It
        /// returns false only for other enumeration errors, so callers must check keyName, not just
        /// the return value. A single container is returned without reading its certificate.
        /// </summary>
        public static bool GetOneConteinerNameWithSelectForm(out string keyName, out string info)
        {
            keyName = null;
            info = null;
            string[] keyNames = GetExistContainerNames(out info);
            if (keyNames == null)
            {
                // Depends on the exact message text set in GetExistContainerNames.
                if (info.Contains("Не найдено ни одного ключевого контейнера"))
                {
                    info = "Не найдено ни одного сертификата (Рутокен)...";
                    return true;
                }
                return false;
            }
            if (keyNames.Length == 1)
            {
                keyName = keyNames[0];
                return true;
            }

            System.Collections.Generic.List<string> owners = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> ownerKeys = new System.Collections.Generic.List<string>();
            foreach (string nmKey in keyNames)
            {
                // Containers whose certificate cannot be read are skipped. owners and ownerKeys
                // grow together, so the dialog's index into owners selects the matching container
                // name.
                var cert = GetCertFromKey(nmKey, out info);
                if (cert == null) continue;
                // GetParamFromCert returns null when the subject has no CN, and that null is still
                // added so the two lists stay aligned.
                var owner = GetParamFromCert(cert.Subject, "CN");
                owners.Add(owner);
                ownerKeys.Add(nmKey);
            }
            using (FrmSelectCert frm = new FrmSelectCert())
            {
                frm.Initial(owners);
                if (frm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    keyName = ownerKeys[frm.IndexCert];
                    return true;
                }
                info = "Не выбран сертификат";
                return true;
            }
        }

        /// <summary>
        /// Opens the named container and takes its signature key, falling back to the key-exchange
        /// key. It reads the certificate stored with that key in two calls, first for the size and
        /// then for the data, and builds a certificate context from it. The context gets
        /// CRYPT_KEY_PROV_INFO, so the returned certificate points back to this container's private
        /// key. Each failure path frees whatever was acquired so far and returns null with the
        /// Win32 message.
        /// </summary>
        public static X509Certificate2 GetCertFromKey(string nmKey, out string error)
        {
            if (string.IsNullOrWhiteSpace(nmKey))
            {
                error = "Не указано имя ключевого контейнера";
                return null;
            }
            IntPtr hProv = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;
            IntPtr certContext;
            uint certDataLen = 0;
            // The certificate is linked to the key spec under which the key was found.
            CryptoImport.KeySpecifier keySpec = CryptoImport.KeySpecifier.AT_SIGNATURE;
            WriteToLog("start function: CryptAcquireContext");
            if (!CryptoImport.CryptAcquireContext(ref hProv, nmKey, Provider, ProviderType, 0))
            {

                error = ShowWin32(Marshal.GetLastWin32Error());
                return null;
            }
            WriteToLog("end function: CryptAcquireContext");

            WriteToLog("start function: CryptGetUserKey");
            // If there is no signature key, the key-exchange key is tried next, and keySpec
            // records which one succeeded.
            if (!CryptoImport.CryptGetUserKey(hProv, CryptoImport.KeySpecifier.AT_SIGNATURE, ref hKey))
            {

                if (hKey != IntPtr.Zero)
                    CryptoImport.CryptDestroyKey(hKey);
                WriteToLog("start function: CryptGetUserKey");
                if (!CryptoImport.CryptGetUserKey(hProv, CryptoImport.KeySpecifier.AT_KEYEXCHANGE, ref hKey))
                {
                    error = ShowWin32(Marshal.GetLastWin32Error());
                    if (hKey != IntPtr.Zero)
                        CryptoImport.CryptDestroyKey(hKey);

                    if (hProv != IntPtr.Zero)
                        CryptoImport.CryptReleaseContext(hProv, 0);
                    return null;
                }
                keySpec = CryptoImport.KeySpecifier.AT_KEYEXCHANGE;
                WriteToLog("end function: CryptGetUserKey");
            }
            WriteToLog("end function: CryptGetUserKey");

            WriteToLog("start function: CryptGetKeyParam");
            // The buffer is null, so this call only stores the certificate's size in certDataLen.
            if (!CryptoImport.CryptGetKeyParam(hKey, CryptoImport.KeyParameter.KP_CERTIFICATE, null, ref certDataLen, 0))
            {

                error = ShowWin32(Marshal.GetLastWin32Error());
                if (hKey != IntPtr.Zero)
                    CryptoImport.CryptDestroyKey(hKey);

                if (hProv != IntPtr.Zero)
                    CryptoImport.CryptReleaseContext(hProv, 0);
                return null;
            }
            WriteToLog("end function: CryptGetKeyParam");

            // The array uses the size from the first call. The second call may update certDataLen,
            // and that value is what gets passed to CertCreateCertificateContext.
            byte[] cert = new byte[certDataLen];
            WriteToLog("start function: CryptGetKeyParam 2");

            if (!CryptoImport.CryptGetKeyParam(hKey, CryptoImport.KeyParameter.KP_CERTIFICATE, cert, ref certDataLen, 0))
            {
                error = ShowWin32(Marshal.GetLastWin32Error());
                if (hKey != IntPtr.Zero)
                    CryptoImport.CryptDestroyKey(hKey);

                if (hProv != IntPtr.Zero)
                    CryptoImport.CryptReleaseContext(hProv, 0);
                return null;
            }
            WriteToLog("end function: CryptGetKeyParam 2");

            WriteToLog("start function: CertCreateCertificateContext");
            certContext = CryptoImport.CertCreateCertificateContext(CryptoImport.CertEncodingType.X509_ASN_ENCODING, cert, certDataLen);

            if (certContext == IntPtr.Zero)
            {
                error = ShowWin32(Marshal.GetLastWin32Error());
                if (hKey != IntPtr.Zero)
                    CryptoImport.CryptDestroyKey(hKey);

                if (hProv != IntPtr.Zero)
                    CryptoImport.CryptReleaseContext(hProv, 0);
                return null;
            }
            WriteToLog("end function: CertCreateCertificateContext");

            // Provider, type and key spec match what opened the key above, so a later private-key
            // operation on this certificate reopens the same container and key pair.
            CryptoImport.CRYPT_KEY_PROV_INFO pKi = new CryptoImport.CRYPT_KEY_PROV_INFO
            {
                pwszProvName = Provider,
                pwszContainerName = nmKey,
                dwProvType = ProviderType,
                dwFlags = 0,
                cProvParam = 0,
                rgProvParam = IntPtr.Zero,
                dwKeySpec = keySpec
            };
            WriteToLog("start function: AllocHGlobal");
            // The block is freshly allocated, so StructureToPtr is called with fDeleteOld false;
            // there is nothing old to free.
            IntPtr ptrKeyProvInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CryptoImport.CRYPT_KEY_PROV_INFO)));
            Marshal.StructureToPtr(pKi, ptrKeyProvInfo, false);
            WriteToLog("end function: AllocHGlobal");
            // Property id for the key provider information.
            const Int32 CERT_KEY_PROV_INFO_PROP_ID = 2;
            WriteToLog("start function: CertSetCertificateContextProperty");
            if (!CryptoImport.CertSetCertificateContextProperty(certContext, CERT_KEY_PROV_INFO_PROP_ID, 0, ptrKeyProvInfo))
            {
                error = ShowWin32(Marshal.GetLastWin32Error());
                Marshal.DestroyStructure(ptrKeyProvInfo, typeof(CryptoImport.CRYPT_KEY_PROV_INFO));
                Marshal.FreeHGlobal(ptrKeyProvInfo);
                if (certContext != IntPtr.Zero)
                    CryptoImport.CertFreeCertificateContext(certContext);

                if (hKey != IntPtr.Zero)
                    CryptoImport.CryptDestroyKey(hKey);

                if (hProv != IntPtr.Zero)
                    CryptoImport.CryptReleaseContext(hProv, 0);
                return null;
            }
            WriteToLog("end function: CertSetCertificateContextProperty");
            // The property keeps its own copy of the structure and its strings.
            Marshal.DestroyStructure(ptrKeyProvInfo, typeof(CryptoImport.CRYPT_KEY_PROV_INFO));
            Marshal.FreeHGlobal(ptrKeyProvInfo);
            X509Certificate2 x509 = new X509Certificate2(certContext);
            //Удаление
            WriteToLog("free context");
            // Native handles are freed only after the X509Certificate2 has been built from
            // certContext.
            if (certContext != IntPtr.Zero)
                CryptoImport.CertFreeCertificateContext(certContext);

            if (hKey != IntPtr.Zero)
                CryptoImport.CryptDestroyKey(hKey);

            if (hProv != IntPtr.Zero)
                CryptoImport.CryptReleaseContext(hProv, 0);
            error = null;
            WriteToLog("end ");
            return x509;
        }

        /// <summary>
        /// Does nothing when LogFile is empty. Otherwise it appends the current time, the time
        /// elapsed since the previous log line (taken from Dt) and the text. For two calls 250 ms
        /// apart, the bracket shows 00:00:00.2500000. Any exception, such as a locked file, is
        /// swallowed, so logging never interrupts the calling operation.
        /// </summary>
        public static void WriteToLog(string text)
        {
            if (string.IsNullOrEmpty(LogFile)) return;
            try
            {
                var previous = Dt;
                Dt = DateTime.Now;
                File.AppendAllText(LogFile, DateTime.Now + ": [" + (Dt - previous) + "]:" + text + "\r\n");
            }
            catch
            {
            }
        }
        /// <summary>
        /// Time of the last log line; WriteToLog and the logging Connector constructor both reset
        /// it.
        /// </summary>
        public static DateTime Dt = DateTime.Now;

        /// <summary>
        /// Returns the container name, and sets signerCert, for the first container whose
        /// upper-cased subject contains the upper-cased nmSigner. Container order decides which of
        /// several matches wins. It returns null with a message for an empty name, when enumeration
        /// fails, or when nothing matches.
        /// </summary>
        public static string FindCertificateInKeys(string nmSigner, out X509Certificate2 signerCert, out string error)
        {
            signerCert = null;

            WriteToLog("Start key searching:");
            if (string.IsNullOrWhiteSpace(nmSigner))
            {
                error = "Имя сертификата не может быть пустым";
                return null;
            }
            var keyNames = GetExistContainerNames(out error);

            if (keyNames == null) return null;
            WriteToLog("BEGIN Key list:");
            foreach (var nmKey in keyNames)
            {
                WriteToLog("'" + nmKey + "';");
            }
            WriteToLog("END key list\r\n");

            // Upper-casing both sides makes the match case-insensitive under the current culture.
            nmSigner = nmSigner.ToUpper();
            WriteToLog("search name = '" + nmSigner + "'\r\n");
            error = null;
            WriteToLog("BEGIN cert list:");
            foreach (var nmKey in keyNames)
            {
                string err;
                X509Certificate2 cert = GetCertFromKey(nmKey, out err);
                if (cert == null) continue;
                if (cert.SubjectName.Name == null) continue;
                string subjectName = cert.SubjectName.Name.ToUpper();
                // A single pass collapses pairs of spaces, so three spaces become two, not one;
                // nmSigner itself is not normalized this way.
                subjectName = subjectName.Replace("  ", " ");
                WriteToLog("founded name = '" + subjectName + "'");

                // This is a substring test, so a partial name such as a surname alone is enough to
                // match.
                if (!subjectName.Contains(nmSigner)) continue;
                signerCert = cert;
                WriteToLog(" Finished. ");
                return nmKey;
            }
            WriteToLog("END cert list");
            error = "Не найден контейнер с ключами для " + nmSigner;
            return null;
        }
        /// <summary>
        /// Same search, for callers who need only the container name.
        /// </summary>
        public static string FindCertificateInKeys(string nmSigner, out string error)
        {
            X509Certificate2 signerCert;
            return FindCertificateInKeys(nmSigner, out signerCert, out error);
        }

        /// <summary>
        /// Looks in the current user's My store first and uses the local machine's My store only
        /// when that finds nothing. FindBySubjectName does substring matching, and validOnly false
        /// also admits expired or untrusted certificates. The first match is returned; null means
        /// neither store had one.
        /// </summary>
        public static X509Certificate2 GetSignerCert(string signerName)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindBySubjectName, signerName, false);
            store.Close();

            if (certs.Count == 0)
            {
                store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                certs = store.Certificates.Find(X509FindType.FindBySubjectName, signerName, false);

                store.Close();
                if (certs.Count == 0) return null;
            }

            return certs[0];
        }
        /// <summary>
        /// Passes no container and no provider name, only the provider type, so this succeeds when
        /// any provider of that type can open a verify-only context. Otherwise it returns false
        /// with the Win32 message.
        /// </summary>
        public static bool IsCryptoPro(out string error)
        {
            error = null;
            IntPtr verifyContext = IntPtr.Zero;

            bool retValue = CryptoImport.CryptAcquireContext(ref verifyContext, null, null, ProviderType,
                                                 CRYPT_VERIFYCONTEXT);
            if (!retValue)
            {
                error = ShowWin32(Marshal.GetLastWin32Error());
                return false;
            }
            if (verifyContext != IntPtr.Zero)
            {
                CryptoImport.CryptReleaseContext(verifyContext, 0);
            }
            return true;
        }

        /// <summary>
        /// Win32Exception supplies the system's message text for the given code.
        /// </summary>
        private static string ShowWin32(int errorcode)
        {
            var err = new System.ComponentModel.Win32Exception(errorcode);
            return "Error:\t " + err.ErrorCode + " - " + err.Message;
        }

        /// <summary>
        /// Returns null when fio matches the subject, and a message otherwise. The CN is tried
        /// first; then SN and G are joined as surname, space, given name, so SN=X and G=Y Z give "X
        /// Y Z", which contains the fio "x y". Both checks are substring tests and ignore case.
        /// </summary>
        public static string IsCertificateBelongUser(X509Certificate2 cert, string fio)
        {
            if (string.IsNullOrWhiteSpace(fio))
                return "Не указано ФИО для проверки принадлежности сертификата";
            var res = GetParamFromCert(cert.Subject, "CN");
            if (!string.IsNullOrEmpty(res))
            {
                res = res.ToUpper().Replace("  ", " ");
                if (res.Contains(fio.ToUpper()))
                    return null;
            }
            var givenName = GetParamFromCert(cert.Subject, "G");//отчество
            var surname = GetParamFromCert(cert.Subject, "SN");//фамилия
            // The space between the parts means res is never empty here, even when both parts are
            // missing.
            res = surname + " " + givenName;
            if (!string.IsNullOrEmpty(res))
            {
                res = res.ToUpper().Replace("  ", " ");
                if (res.Contains(fio.ToUpper()))
                    return null;
            }

            return "ФИО пользователя в системе не совпадает с данными сертификата";
        }

        /// <summary>
        /// Splits a subject on ", " and returns the text after "nmParm=" in the first part that
        /// starts with it, ignoring case. For "CN=A B, SN=A, G=B" and "SN", it returns "A". "G"
        /// does not match a part starting "GN=". It returns null when no part matches. A null
        /// subject throws before the try block; an exception inside the scan returns an empty
        /// string.
        /// </summary>
        public static string GetParamFromCert(string parametrs, string nmParm)
        {
            var parts = parametrs.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
            nmParm += "=";
            try
            {
                foreach (var element in parts)
                {
                    if (string.IsNullOrEmpty(element)) continue;
                    if (element.IndexOf(nmParm, StringComparison.OrdinalIgnoreCase) != 0) continue;
                    return element.Remove(0, nmParm.Length);
                }
            }
            catch
            {
                return "";
            }
            return null;
        }


    }

    /// <summary>
    /// Encrypts and decrypts strings with DES, using a key derived from a password. E and D both
    /// reconfigure the single _alg instance, so calls on one object must not overlap.
    /// </summary>
    public class EncDes
    {
        private readonly SymmetricAlgorithm _alg;

        public EncDes()
        {
            _alg = DES.Create();
        }


        /// <summary>
        /// Шифровать строку
        /// </summary>
        public int E(string pswd, string sSource, out string sDest)
        {
            // Null or empty input is returned unchanged, and the return value is always 1.
            if (string.IsNullOrEmpty(sSource))
            {
                sDest = sSource;
                return 1;
            }

            // Буфер для исходных данных 
            byte[] inputBuffer = Encoding.GetEncoding(1251).GetBytes(sSource);


            // The key is the first 8 bytes from PasswordDeriveBytes, using SHA512 and no salt, so
            // a given password always yields the same key; D depends on that to decrypt.
            PasswordDeriveBytes passwordBytes =
                new PasswordDeriveBytes(pswd, null) { HashName = "SHA512" };
            _alg.KeySize = 64;
            _alg.Key = passwordBytes.GetBytes(8);
            _alg.Mode = CipherMode.CBC;
            // The IV is BlockSize >> 3 bytes (64 bits gives 8), zero-filled; D builds the same IV.
            _alg.IV = new byte[(_alg.BlockSize >> 3)];
            ICryptoTransform encryptor = _alg.CreateEncryptor();
            // Зашифровываем данные 

            byte[] outputBuffer = encryptor.TransformFinalBlock(inputBuffer, 0, inputBuffer.Length);

            // The default PKCS7 padding rounds the ciphertext up to the next multiple of 8 bytes;
            // 5 input bytes give 8 bytes, or 12 Base64 characters.
            sDest = Convert.ToBase64String(outputBuffer);

            _alg.Clear();

            return 1;
        }



        /// <summary>
        /// Reverses E: Base64-decodes, derives the same key and IV, decrypts and reads the bytes as
        /// code page 1251. Malformed Base64 throws FormatException, and a wrong password or altered
        /// data can throw CryptographicException when the padding is removed.
        /// </summary>
        public int D(string pswd, string sSource, out string sDest)
        {
            if (string.IsNullOrEmpty(sSource))
            {
                sDest = sSource;
                return 1;
            }
            // Буфер для исходных данных 
            byte[] inputBuffer = Convert.FromBase64String(sSource);

            PasswordDeriveBytes passwordBytes =
            new PasswordDeriveBytes(pswd, null) { HashName = "SHA512" };
            _alg.KeySize = 64;
            _alg.Key = passwordBytes.GetBytes(8);
            _alg.Mode = CipherMode.CBC;
            _alg.IV = new Byte[(_alg.BlockSize >> 3)];

            ICryptoTransform decryptor = _alg.CreateDecryptor();
            byte[] outputBuffer = decryptor.TransformFinalBlock(inputBuffer, 0, inputBuffer.Length);

            sDest = Encoding.GetEncoding(1251).GetString(outputBuffer);
            _alg.Clear();
            return 1;
        }
    }
}
