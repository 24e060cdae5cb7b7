// Stand-in for the ESYA e-signature API's smart-card, utility and licence parts, which no registry serves.
// Written from the calls in src/ only. The card readers (a device) are read from folders: every folder in
// the environment variable SMARTCARD_DIR, in name order, is one reader with a card in it; the folder name is
// the terminal name and its position the slot. Its *.cer files are the certificates readable without a PIN,
// its *.pfx files the private keys, with the card's PIN as password.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.common.util.bag;
using tr.gov.tubitak.uekae.esya.api.signature.util;

namespace tr.gov.tubitak.uekae.esya.api.common.util.bag
{
    public class Pair<T1, T2>
    {
        private readonly T1 mObj1;
        private readonly T2 mObj2;

        public Pair(T1 obj1, T2 obj2)
        {
            mObj1 = obj1;
            mObj2 = obj2;
        }

        public T1 getmObj1() => mObj1;

        public T2 getmObj2() => mObj2;
    }
}

namespace tr.gov.tubitak.uekae.esya.api.common.util
{
    public static class StringUtil
    {
        public static string ToString(byte[] data) => Convert.ToHexString(data);
    }

    /// <summary>
    /// Stand-in for the licence check: there is no licence here, so every licence is refused.
    /// </summary>
    public static class LicenseUtil
    {
        private const string Refused = "Lisans doğrulanamadı: bu ortamda geçerli lisans yok";

        /// <summary>
        /// Every licence is refused in this stub, whereas the library loads the given licence XML
        /// and checks it.
        /// </summary>
        public static void setLicenseXml(Stream licenseXml)
        {
            using (licenseXml)
                throw new InvalidOperationException(Refused);
        }

        /// <summary>
        /// This stub always throws, while the library returns the expiry date of the loaded
        /// licence.
        /// </summary>
        public static DateTime getExpirationDate() => throw new InvalidOperationException(Refused);
    }
}

namespace tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11
{
    public class SmartCardException : Exception
    {
        public SmartCardException(string message) : base(message)
        {
        }

        public SmartCardException(string message, Exception cause) : base(message, cause)
        {
        }
    }

    public class CardType
    {
        internal static readonly CardType Folder = new CardType("Klasör kartı");
        private readonly string name;

        private CardType(string name)
        {
            this.name = name;
        }

        public string getName() => name;
    }

    /// <summary>
    /// Opens and closes the reader listing; ListReaders and getSlotAndCardType need it open.
    /// </summary>
    public static class ESSmart
    {
        private static bool initialized;

        public static void Init() => initialized = true;

        public static void Destroy() => initialized = false;

        public static string[] ListReaders()
        {
            CheckInitialized();
            return SmartOp.getCardTerminals();
        }

        public static Pair<long, CardType> getSlotAndCardType(string terminal)
        {
            CheckInitialized();
            var slot = Array.IndexOf(SmartOp.getCardTerminals(), terminal);
            if (slot < 0)
                throw new SmartCardException("Kart okuyucu bulunamadı: " + terminal);
            return new Pair<long, CardType>(slot, CardType.Folder);
        }

        private static void CheckInitialized()
        {
            if (!initialized)
                throw new SmartCardException("Kart kütüphanesi başlatılmadı");
        }
    }

    public static class SmartOp
    {
        public static string[] getCardTerminals() => ReaderFolders().Select(Path.GetFileName).ToArray();

        public static List<Pair<long, CardType>> findCardTypesAndSlots() =>
            Enumerable.Range(0, ReaderFolders().Length).Select(slot => new Pair<long, CardType>(slot, CardType.Folder)).ToList();

        internal static string[] ReaderFolders()
        {
            var dir = Environment.GetEnvironmentVariable("SMARTCARD_DIR");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return new string[0];
            return Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal).ToArray();
        }
    }

    public interface IBaseSmartCard
    {
        void openSession(long slot);
        void closeSession();
        void login(string pin);
        void logout();
        byte[] getSerial();
        List<byte[]> getSignatureCertificates();
        BaseSigner getSigner(ECertificate certificate, string signatureAlg);
    }

    public class P11SmartCard : IBaseSmartCard
    {
        private string folder;
        private string pin;

        /// <summary>
        /// The card type is ignored here; in the library it chooses the PKCS#11 module of that
        /// card's vendor.
        /// </summary>
        public P11SmartCard(CardType type)
        {
        }

        /// <summary>
        /// The slot here is an index into the reader folders in ordinal name order, not a PKCS#11
        /// slot id as in the library.
        /// </summary>
        public void openSession(long slot)
        {
            var folders = SmartOp.ReaderFolders();
            if (slot < 0 || slot >= folders.Length)
                throw new SmartCardException("CKR_SLOT_ID_INVALID");
            folder = folders[slot];
        }

        public void closeSession()
        {
            folder = null;
            pin = null;
        }

        public void login(string pin)
        {
            foreach (var pfx in Files("*.pfx"))
            {
                try
                {
                    X509CertificateLoader.LoadPkcs12FromFile(pfx, pin).Dispose();
                }
                catch (CryptographicException)
                {
                    throw new SmartCardException("CKR_PIN_INCORRECT");
                }
            }
            this.pin = pin;
        }

        public void logout() => pin = null;

        /// <summary>
        /// Derived from the card's certificates, so a swapped card has another serial.
        /// </summary>
        public byte[] getSerial() => SHA1.HashData(Files("*.cer").SelectMany(File.ReadAllBytes).ToArray());

        public List<byte[]> getSignatureCertificates() => Certificates(true);

        public List<byte[]> getEncryptionCertificates() => Certificates(false);

        public BaseSigner getSigner(ECertificate certificate, string signatureAlg)
        {
            if (pin == null)
                throw new SmartCardException("CKR_USER_NOT_LOGGED_IN");
            foreach (var pfx in Files("*.pfx"))
            {
                var signer = new PfxSigner(signatureAlg, pfx, pin);
                if (signer.Certificate.Thumbprint == certificate.asX509Certificate2().Thumbprint)
                    return signer;
            }
            throw new SmartCardException("CKR_KEY_HANDLE_INVALID");
        }

        private List<byte[]> Certificates(bool signing) =>
            Files("*.cer").Select(X509CertificateLoader.LoadCertificateFromFile)
                .Where(c => IsSignatureCertificate(c) == signing).Select(c => c.RawData).ToList();

        private static bool IsSignatureCertificate(X509Certificate2 certificate)
        {
            var keyUsage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            return keyUsage != null && (keyUsage.KeyUsages &
                (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) != 0;
        }

        private IEnumerable<string> Files(string pattern)
        {
            if (folder == null || !Directory.Exists(folder))
                throw new SmartCardException("CKR_DEVICE_REMOVED");
            return Directory.GetFiles(folder, pattern).OrderBy(f => f, StringComparer.Ordinal);
        }
    }
}
