/*
 * Signing tests run against the fixed certificates loaded by the Certificates fixture, which xUnit
 * creates once for SignTests and disposes after its last test. One test adds the CA to Root, so
 * Dispose removes it there as well. The tests cover detached and attached signing, lookup by name
 * through Sign and Connector, verification results and error texts, issuer and owner checks, the
 * EncDes round trip, a ping, and key containers read from a folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using garmenia;
using Xunit;

namespace SigningTests
{
    /// <summary>
    /// Fixed test certificates in certs/, valid until 2046: a self-signed signer (added with its key to Mono's My store by certmgr,
    /// and trusted as a root) and a certificate issued by a test CA (the CA in the CurrentUser CA store, not trusted as a root). Made once with openssl (req -x509 -days 7300,
    /// x509 -req -CA, pkcs12 -export -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1) from 2048-bit
    /// keys whose numbers are all full length: Mono's store drops a key whose private exponent is a byte shorter
    /// ("Incomplete private key - missing CRT").
    /// </summary>
    public class Certificates : IDisposable
    {
        private static readonly string Certs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certs");
        /// <summary>
        /// A fresh temporary folder, used as the working directory for Run and by the container
        /// test.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "sign-" + Guid.NewGuid().ToString("N"));
        public readonly string Name = "Иванов Иван Иванович тест";
        public readonly X509Certificate2 Self, Issued, Ca;

        public Certificates()
        {
            Directory.CreateDirectory(Dir);
            // certmgr adds self.pfx, opened with the password test, to the My store, so code that
            // looks certificates up by name finds the signer.
            Run("certmgr", "-add -c -p test My \"" + Path.Combine(Certs, "self.pfx") + "\"");
            Self = new X509Certificate2(Path.Combine(Certs, "self.pfx"), "test");
            Issued = new X509Certificate2(Path.Combine(Certs, "user.pfx"), "test");
            Ca = new X509Certificate2(Path.Combine(Certs, "ca.crt"));
            // The CA goes only into the CA store, so certificates it issued fail their check until
            // a test adds it to Root.
            Store(StoreName.CertificateAuthority, s => s.Add(Ca));
            Store(StoreName.Root, s => s.Add(Self));
        }

        /// <summary>
        /// Opens a CurrentUser store for writing, applies act and closes the store.
        /// </summary>
        public static void Store(StoreName name, Action<X509Store> act)
        {
            X509Store store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            act(store);
            store.Close();
        }

        /// <summary>
        /// Starts a program in Dir and collects its output, failing the test with that output if
        /// the exit code is not 0.
        /// </summary>
        public void Run(string program, string args)
        {
            Process p = Process.Start(new ProcessStartInfo(program, args) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, program + " " + args + "\n" + output);
        }

        public void Dispose()
        {
            // Ca is removed from Root as well because VerifyDetachedSignatures adds it there.
            Store(StoreName.My, s => s.Remove(Self));
            Store(StoreName.CertificateAuthority, s => s.Remove(Ca));
            Store(StoreName.Root, s => { s.Remove(Self); s.Remove(Ca); });
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// All tests share one Certificates instance, so store changes made by one test are seen by
    /// later ones.
    /// </summary>
    public class SignTests : IClassFixture<Certificates>
    {
        private static readonly byte[] Msg = Encoding.UTF8.GetBytes("Договор № 15");
        private readonly Certificates _c;

        public SignTests(Certificates c)
        {
            _c = c;
        }

        [Fact]
        public void SignBytesWithCertificate()
        {
            string error;
            // A detached SignedCms needs the content up front; CheckSignature(true) checks the
            // signature itself without building a certificate chain.
            SignedCms detached = new SignedCms(new ContentInfo(Msg), true);
            detached.Decode(Sign.AddSignatureDetached(Msg, _c.Self, out error));
            detached.CheckSignature(true);
            Assert.Null(error);
            SignedCms attached = new SignedCms();
            attached.Decode(Sign.AddSignatureAttached(Msg, _c.Self, out error));
            attached.CheckSignature(true);
            // An attached signature carries the message, which decodes back unchanged.
            Assert.Equal(Msg, attached.ContentInfo.Content);

            // Empty and null messages both return null with the same error text.
            Assert.Null(Sign.AddSignatureDetached(new byte[0], _c.Self, out error));
            Assert.Equal("Пустое сообщение не подписывается", error);
            Assert.Null(Sign.AddSignatureAttached(null, _c.Self, out error));
            Assert.Equal("Пустое сообщение не подписывается", error);
        }

        [Fact]
        public void SignWithCertificateFoundByName()
        {
            string error, info, dateCert;
            DateTime dateSign;
            SignedCms attached = new SignedCms();
            // Finds the signer by the fixture's name and returns an attached signature; an unknown
            // name returns null with that name in the message.
            attached.Decode(Sign.AddSignatureCertAll(Msg, _c.Name, out error));
            attached.CheckSignature(true);
            Assert.Equal(Msg, attached.ContentInfo.Content);
            Assert.Null(Sign.AddSignatureCertAll(Msg, "Нет такого", out error));
            Assert.Equal("Не найден сертификат с именем Нет такого", error);

            Connector connector = new Connector();
            string text;
            byte[] bytes;
            // Until SetCertificate succeeds, both SingString overloads return an error text
            // instead of null.
            Assert.Equal("Не найден сертификат пользователя", connector.SingString("Текст", out text));
            Assert.Equal("Не найден сертификат пользователя", connector.SingString("Текст", out bytes));
            Assert.StartsWith("Сертификат 'Нет такого' не найден", connector.SetCertificate("Нет такого"));
            Assert.Null(connector.SetCertificate(_c.Name));
            Assert.Null(connector.SingString("Текст", out text));
            Assert.Null(connector.SingString("Текст", out bytes));
            Assert.True(connector.VerifyStringDetached("Текст", text, out info, out dateCert, out dateSign));
            // The byte signature verifies over Encoding.Unicode bytes, so SingString signs the
            // UTF-16 form of the string.
            Assert.True(Sign.VerifyDetached(Encoding.Unicode.GetBytes("Текст"), bytes, out info, out dateCert, out dateSign));
            Assert.Contains("CN=" + _c.Name, info);
        }

        [Fact]
        public void VerifyDetachedSignatures()
        {
            // The signing time is set in UTC and compared after ToUniversalTime, since dateSign
            // may come back in local time.
            DateTime signed = new DateTime(2026, 12, 1, 10, 30, 0, DateTimeKind.Utc);
            CmsSigner signer = new CmsSigner(_c.Issued);
            signer.SignedAttributes.Add(new Pkcs9SigningTime(signed));
            SignedCms cms = new SignedCms(new ContentInfo(Encoding.Unicode.GetBytes("Текст")), true);
            cms.ComputeSignature(signer, false);
            byte[] sign = cms.Encode();

            string info, dateCert, issuer;
            DateTime dateSign;
            X509Certificate2 cert;
            Connector connector = new Connector();
            // The issuing CA is not trusted as a root yet, so the certificate fails its check.
            Assert.False(connector.VerifyStringDetached("Текст", sign, out info, out dateCert, out dateSign));
            Assert.StartsWith("Ошибка:  Сертификат не прошёл проверку", info);
            // Trusting the CA as a root makes the same signature pass; this overload takes the
            // signature as base64 text.
            Certificates.Store(StoreName.Root, s => s.Add(_c.Ca));
            Assert.True(connector.VerifyStringDetached("Текст", Convert.ToBase64String(sign), out info, out dateCert, out dateSign, out issuer));
            Assert.Contains("CN=Петров П. П.", info);
            // dateCert is the certificate's expiry in the form GetExpirationDateString gives.
            Assert.Equal(_c.Issued.GetExpirationDateString(), dateCert);
            Assert.Equal("Тестовый УЦ", issuer);
            Assert.Equal(signed, dateSign.ToUniversalTime());
            Assert.True(connector.VerifyStringDetached("Текст", sign, out info, out dateCert, out dateSign));
            Assert.True(connector.VerifyStringDetached("Текст", sign, out info, out dateCert, out dateSign, out issuer));
            Assert.True(Sign.VerifyDetached(Encoding.Unicode.GetBytes("Текст"), sign, out info, out dateSign, out cert));
            Assert.Equal(_c.Issued, cert);

            // Changing the text makes verification fail with an error prefix.
            Assert.False(connector.VerifyStringDetached("Текст изменён", sign, out info, out dateCert, out dateSign));
            Assert.StartsWith("Ошибка:", info);
            // Each bad input has its own message: an empty message, a missing signature, and bytes
            // that are not a signature at all.
            Assert.False(Sign.VerifyDetached(new byte[0], sign, out info, out dateCert, out dateSign, out issuer));
            Assert.Equal("Пустое сообщение", info);
            Assert.False(Sign.VerifyDetached(Msg, null, out info, out dateCert, out dateSign));
            Assert.Equal("Нет подписи", info);
            Assert.False(Sign.VerifyDetached(Msg, Msg, out info, out dateSign, out cert));
            Assert.StartsWith("Не удалось разобрать подпись:", info);
        }

        [Fact]
        public void GetIssuerAndCertificateOwner()
        {
            // A self-signed certificate is its own issuer, and the issued certificate resolves to
            // the CA certificate.
            Assert.Equal(_c.Self, Sign.GetIssuer(_c.Self));
            Assert.Equal(_c.Ca, Sign.GetIssuer(_c.Issued));

            // Null means the name belongs to the certificate. A lowercase leading part of the name
            // is accepted, and so is a full name against initials in the common name; an unrelated
            // surname or a blank name returns a message.
            Assert.Null(CcCryptoPro.IsCertificateBelongUser(_c.Self, "иванов иван"));
            Assert.Null(CcCryptoPro.IsCertificateBelongUser(_c.Issued, "Петров Пётр Петрович"));
            Assert.Equal("ФИО пользователя в системе не совпадает с данными сертификата", CcCryptoPro.IsCertificateBelongUser(_c.Issued, "Сидоров"));
            Assert.Equal("Не указано ФИО для проверки принадлежности сертификата", CcCryptoPro.IsCertificateBelongUser(_c.Issued, " "));
            // Returns the value of the G attribute from a subject string.
            Assert.Equal("Пётр Петрович", CcCryptoPro.GetParamFromCert(_c.Issued.Subject, "G"));
        }

        [Fact]
        public void EncDesRoundTrip()
        {
            string enc, dec;
            // Encrypting with a password and decrypting with the same one gives back the text;
            // empty input gives empty output.
            new EncDes().E("пароль", "Секретный текст", out enc);
            Assert.NotEqual("Секретный текст", enc);
            new EncDes().D("пароль", enc, out dec);
            Assert.Equal("Секретный текст", dec);
            new EncDes().E("пароль", "", out enc);
            Assert.Equal("", enc);
        }

        [Fact]
        public void WebServiceAccessByPing()
        {
            Assert.True(ConnectToWebService.CheckAccessToWebService("127.0.0.1"));
        }

        /// <summary>Key containers through the CryptoPro stand-in (stubs/cryptopro): files in the folder named by CRYPTOPRO_STUB_CONTAINERS.</summary>
        [Fact]
        public void CryptoProKeyContainers()
        {
            string folder = Path.Combine(_c.Dir, "containers");
            string error, keyName, info, sign;
            // The folder does not exist yet, so IsCryptoPro fails with an Error: text.
            Environment.SetEnvironmentVariable("CRYPTOPRO_STUB_CONTAINERS", folder);
            Assert.False(CcCryptoPro.IsCryptoPro(out error));
            Assert.StartsWith("Error:", error);

            // An empty folder is accepted but holds no containers, so listing returns null with a
            // message.
            Directory.CreateDirectory(folder);
            Assert.True(CcCryptoPro.IsCryptoPro(out error));
            Assert.Null(CcCryptoPro.GetExistContainerNames(out error));
            Assert.Equal("Не найдено ни одного ключевого контейнера ", error);
            // With nothing to choose from, the selection call still returns true and explains why
            // through info.
            Assert.True(CcCryptoPro.GetOneConteinerNameWithSelectForm(out keyName, out info));
            Assert.Equal("Не найдено ни одного сертификата (Рутокен)...", info);
            // The Connector constructor throws with the same message and writes LogFile, which is
            // deleted and reset before going on.
            Assert.Equal("Не найдено ни одного ключевого контейнера ", Assert.Throws<Exception>(() => new Connector("Иванов", true)).Message);
            Assert.True(File.Exists(CcCryptoPro.LogFile));
            File.Delete(CcCryptoPro.LogFile);
            CcCryptoPro.LogFile = null;
            Assert.Null(Sign.AddSignatureKeyAll(Msg, "Иванов", out error));
            Assert.Equal("Не найдено ни одного ключевого контейнера ", error);
            Assert.Null(CcCryptoPro.FindCertificateInKeys("", out error));
            Assert.Equal("Имя сертификата не может быть пустым", error);

            // Each container is a file holding a certificate; with only one present, its name
            // comes back in keyName.
            File.WriteAllBytes(Path.Combine(folder, "Иванов-ключ"), _c.Self.RawData);
            Assert.True(CcCryptoPro.GetOneConteinerNameWithSelectForm(out keyName, out info));
            Assert.Equal("Иванов-ключ", keyName);
            File.WriteAllBytes(Path.Combine(folder, "Второй ключ с длинным именем"), _c.Issued.RawData);
            File.WriteAllBytes(Path.Combine(folder, "Петров — третий ключ с самым длинным именем"), _c.Issued.RawData);
            // The names are expected in this order although they were created in a different one.
            Assert.Equal(new[] { "Второй ключ с длинным именем", "Иванов-ключ", "Петров — третий ключ с самым длинным именем" }, CcCryptoPro.GetExistContainerNames(out error));

            string log = Path.Combine(_c.Dir, "crypto.log");
            Assert.Null(CcCryptoPro.GetCertFromKey("Нет такого", out error));
            Assert.StartsWith("Error:", error);
            // Given a log path, the failed call writes its trace there; LogFile is reset right
            // after, as it was before.
            Assert.Null(Sign.AddSignatureKeyDetached(Msg, "Нет такого", log, out error));
            CcCryptoPro.LogFile = null;
            Assert.StartsWith("Error:", error);
            Assert.Contains("start function: CryptAcquireContext", File.ReadAllText(log));
            // With an unknown key name, SingString returns an Error: text and leaves sign null.
            Assert.StartsWith("Error:", new Connector().SingString("Текст", "Нет такого", out sign));
            Assert.Null(sign);
        }
    }
}
