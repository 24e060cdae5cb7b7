using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using Xunit;

namespace dalnoRix.SELTATIA.Tests
{
    /// <summary>
    /// The tests share the card setting and the output folder's config/trusted/, so they run one at a time.
    /// </summary>
    [CollectionDefinition("cards")]
    public class CardsCollection
    {
    }

    /// <summary>
    /// Certificates, card folders and signed XML, made at run time.
    /// </summary>
    public static class Pki
    {
        public const string Pin = "1234";
        public const string Xades = "http://uri.etsi.org/01903/v1.3.2#";
        public enum Kind { Qualified, MaliMuhur, Plain, Encryption }

        private static readonly X509Certificate2 Ca = MakeCa("Test Kök");
        public static readonly X509Certificate2 Ali = Issue(Ca, "Ali", "11111111111", Kind.Qualified);
        public static readonly X509Certificate2 Firma = Issue(Ca, "Firma", "2222222222", Kind.MaliMuhur);
        public static readonly X509Certificate2 Veli = Issue(Ca, "Veli", "33333333333", Kind.Encryption);
        public static readonly X509Certificate2 Expired = Issue(Ca, "Eski", "44444444444", Kind.Qualified, -30);
        public static readonly X509Certificate2 Untrusted = Issue(MakeCa("Başka Kök"), "Yabancı", "5", Kind.Qualified);
        public static readonly string Licenced = MakeLicenced();

        /// <summary>
        /// Reader0: qualified signature and encryption certificate; Reader1: mali mühür; Reader2: encryption
        /// only; Reader3: an expired qualified one and one that is neither qualified nor mali mühür.
        /// </summary>
        public static readonly string Cards = MakeCards();

        static Pki()
        {
            var trusted = Path.Combine(AppContext.BaseDirectory, "config", "trusted");
            Directory.CreateDirectory(trusted);
            File.WriteAllBytes(Path.Combine(trusted, "ca.cer"), Ca.RawData);
        }

        public static string Temp() => Directory.CreateTempSubdirectory("security-test").FullName;

        public static void UseCards(string dir) => Environment.SetEnvironmentVariable("SMARTCARD_DIR", dir);

        public static void Card(string dir, params X509Certificate2[] certificates)
        {
            Directory.CreateDirectory(dir);
            for (var i = 0; i < certificates.Length; i++)
            {
                File.WriteAllBytes(Path.Combine(dir, i + ".cer"), certificates[i].RawData);
                File.WriteAllBytes(Path.Combine(dir, i + ".pfx"), certificates[i].Export(X509ContentType.Pfx, Pin));
            }
        }

        private static string MakeCards()
        {
            var dir = Temp();
            Card(Path.Combine(dir, "Reader0"), Ali, Issue(Ca, "Ali", "11111111111", Kind.Encryption));
            Card(Path.Combine(dir, "Reader1"), Firma);
            Card(Path.Combine(dir, "Reader2"), Veli);
            Card(Path.Combine(dir, "Reader3"), Expired, Issue(Ca, "Düz", "55555555555", Kind.Plain));
            return dir;
        }

        private static string MakeLicenced()
        {
            var dir = Temp();
            Directory.CreateDirectory(Path.Combine(dir, "lisans"));
            File.WriteAllText(Path.Combine(dir, "lisans", "lisans.xml"), "<lisans/>");
            return dir;
        }

        private static X509Certificate2 MakeCa(string name)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-100), DateTimeOffset.Now.AddYears(2));
        }

        private static X509Certificate2 Issue(X509Certificate2 ca, string name, string taxNumber, Kind kind,
            int days = 365)
        {
            using var key = RSA.Create(2048);
            var subject = new X500DistinguishedNameBuilder();
            subject.AddCommonName(name);
            subject.Add("2.5.4.5", taxNumber, UniversalTagNumber.PrintableString);
            var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(kind == Kind.Encryption
                ? X509KeyUsageFlags.KeyEncipherment
                : X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
            if (kind == Kind.Qualified)
                request.CertificateExtensions.Add(new X509Extension("1.3.6.1.5.5.7.1.3", new byte[] { 0x30, 0 }, false));
            if (kind == Kind.MaliMuhur)
            {
                var policies = new AsnWriter(AsnEncodingRules.DER);
                using (policies.PushSequence())
                using (policies.PushSequence())
                    policies.WriteObjectIdentifier(ECertificate.MaliMuhurPolicy);
                request.CertificateExtensions.Add(new X509Extension("2.5.29.32", policies.Encode(), false));
            }
            var from = DateTimeOffset.Now.AddDays(Math.Min(days, 0) - 30);
            using var certificate = request.Create(ca, from, DateTimeOffset.Now.AddDays(days), RandomNumberGenerator.GetBytes(8));
            return certificate.CopyWithPrivateKey(key);
        }

        /// <summary>
        /// A formatted document with a XAdES signature "Signature_1" of the signer; enveloped signs the whole
        /// document with the enveloped-signature transform, else only its element "veri".
        /// </summary>
        public static string SignedXml(X509Certificate2 signer, bool enveloped)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml("<Fatura>\n  <Veri Id=\"veri\">100 TL</Veri>\n</Fatura>");
            var signed = new XadesSignedXml(document) { SigningKey = signer.GetRSAPrivateKey() };
            signed.Signature.Id = "Signature_1";
            signed.SignedInfo.Id = "SignedInfo_1";
            signed.SignedInfo.CanonicalizationMethod = System.Security.Cryptography.Xml.SignedXml.XmlDsigExcC14NTransformUrl;
            signed.SignedInfo.SignatureMethod = System.Security.Cryptography.Xml.SignedXml.XmlDsigRSASHA256Url;
            var content = new Reference(enveloped ? "" : "#veri");
            if (enveloped)
                content.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(content);
            var properties = new Reference("#Signature_1-SignedProperties") { Type = "http://uri.etsi.org/01903#SignedProperties" };
            properties.AddTransform(new XmlDsigExcC14NTransform());
            signed.AddReference(properties);
            var qualifying = new XmlDocument();
            qualifying.LoadXml($"<xades:QualifyingProperties xmlns:xades='{Xades}' Target='#Signature_1'>" +
                "<xades:SignedProperties Id='Signature_1-SignedProperties'><xades:SignedSignatureProperties><xades:SigningTime>" +
                XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Utc) +
                "</xades:SigningTime></xades:SignedSignatureProperties></xades:SignedProperties></xades:QualifyingProperties>");
            signed.AddObject(new DataObject { Data = qualifying.ChildNodes });
            signed.KeyInfo = new KeyInfo();
            signed.KeyInfo.AddClause(new KeyInfoX509Data(signer));
            signed.ComputeSignature();
            document.DocumentElement.AppendChild(document.ImportNode(signed.GetXml(), true));
            var path = Path.Combine(Temp(), "fatura.xml");
            document.Save(path);
            return path;
        }

        /// <summary>
        /// Finds the SignedProperties in the signature's own ds:Object, which is not in the document yet.
        /// </summary>
        private class XadesSignedXml : System.Security.Cryptography.Xml.SignedXml
        {
            public XadesSignedXml(XmlDocument document) : base(document)
            {
            }

            public override XmlElement GetIdElement(XmlDocument document, string idValue) =>
                base.GetIdElement(document, idValue) ?? Signature.ObjectList.OfType<DataObject>()
                    .Select(o => (XmlElement)o.GetXml().SelectSingleNode($"descendant::*[@Id='{idValue}']"))
                    .FirstOrDefault(e => e != null);
        }
    }
}
