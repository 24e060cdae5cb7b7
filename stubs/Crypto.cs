// Stand-in for the ESYA e-signature API's certificate, algorithm, signer and certificate-validation parts,
// which no registry serves. Written from the calls in src/ only; the work is handed on to
// System.Security.Cryptography and BouncyCastle. A mali mühür certificate is one that carries the certificate policy
// MaliMuhurPolicy below.
using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Org.BouncyCastle.Security;
using tr.gov.tubitak.uekae.esya.api.common.crypto;

namespace tr.gov.tubitak.uekae.esya.api.asn.x509
{
    public class ECertificate
    {
        public const string MaliMuhurPolicy = "2.999.1.1";
        private readonly X509Certificate2 certificate;

        public ECertificate(byte[] encoded)
        {
            certificate = X509CertificateLoader.LoadCertificate(encoded);
        }

        public X509Certificate2 asX509Certificate2() => certificate;

        public DateTime getNotBefore() => certificate.NotBefore;

        public DateTime getNotAfter() => certificate.NotAfter;

        public EName getSubject() => new EName(certificate.SubjectName);

        /// <summary>
        /// Qualified: has the QCStatements extension.
        /// </summary>
        public bool isQualifiedCertificate() => certificate.Extensions["1.3.6.1.5.5.7.1.3"] != null;

        public bool isMaliMuhurCertificate()
        {
            var policies = certificate.Extensions["2.5.29.32"];
            if (policies == null)
                return false;
            var sequence = new AsnReader(policies.RawData, AsnEncodingRules.DER).ReadSequence();
            while (sequence.HasData)
            {
                if (sequence.ReadSequence().ReadObjectIdentifier() == MaliMuhurPolicy)
                    return true;
            }
            return false;
        }
    }

    public class EName
    {
        private readonly X500DistinguishedName name;

        internal EName(X500DistinguishedName name)
        {
            this.name = name;
        }

        public string getCommonNameAttribute() => Attribute("2.5.4.3");

        public string getSerialNumberAttribute() => Attribute("2.5.4.5");

        private string Attribute(string oid) => name.EnumerateRelativeDistinguishedNames()
            .FirstOrDefault(rdn => rdn.GetSingleElementType().Value == oid)?.GetSingleElementValue();
    }
}

namespace tr.gov.tubitak.uekae.esya.api.common.crypto
{
    public interface BaseSigner
    {
        string getSignatureAlgorithmStr();
        byte[] sign(byte[] data);
    }

    public static class Algorithms
    {
        public const string SIGNATURE_RSA_SHA224 = "RSA-with-SHA224";
        public const string SIGNATURE_RSA_SHA256 = "RSA-with-SHA256";
        public const string SIGNATURE_RSA_SHA384 = "RSA-with-SHA384";
        public const string SIGNATURE_RSA_SHA512 = "RSA-with-SHA512";
    }
}

namespace tr.gov.tubitak.uekae.esya.api.crypto.alg
{
    public class DigestAlg
    {
        public static readonly DigestAlg SHA224 = new DigestAlg("SHA-224");
        public static readonly DigestAlg SHA256 = new DigestAlg("SHA-256");
        public static readonly DigestAlg SHA384 = new DigestAlg("SHA-384");
        public static readonly DigestAlg SHA512 = new DigestAlg("SHA-512");
        private readonly string name;

        private DigestAlg(string name)
        {
            this.name = name;
        }

        public string getName() => name;
    }

    public class SignatureAlg
    {
        public static readonly SignatureAlg RSA_SHA224 = new SignatureAlg(Algorithms.SIGNATURE_RSA_SHA224);
        public static readonly SignatureAlg RSA_SHA256 = new SignatureAlg(Algorithms.SIGNATURE_RSA_SHA256);
        public static readonly SignatureAlg RSA_SHA384 = new SignatureAlg(Algorithms.SIGNATURE_RSA_SHA384);
        public static readonly SignatureAlg RSA_SHA512 = new SignatureAlg(Algorithms.SIGNATURE_RSA_SHA512);
        private readonly string name;

        private SignatureAlg(string name)
        {
            this.name = name;
        }

        public string getName() => name;
    }
}

namespace tr.gov.tubitak.uekae.esya.api.signature.util
{
    /// <summary>
    /// Signs with the RSA key of a PFX file (PKCS#1 v1.5 over the digest named in the algorithm).
    /// </summary>
    public class PfxSigner : BaseSigner
    {
        private readonly string signatureAlg;
        internal readonly X509Certificate2 Certificate;

        public PfxSigner(string signatureAlg, string pfxFile, string pfxPass)
        {
            this.signatureAlg = signatureAlg;
            Certificate = X509CertificateLoader.LoadPkcs12FromFile(pfxFile, pfxPass);
        }

        public string getSignatureAlgorithmStr() => signatureAlg;

        /// <summary>
        /// Handed on to BouncyCastle, which has SHA-224 as well.
        /// </summary>
        public byte[] sign(byte[] data)
        {
            var signer = SignerUtilities.GetSigner(
                signatureAlg.Substring(signatureAlg.IndexOf("SHA", StringComparison.Ordinal)) + "withRSA");
            signer.Init(true, DotNetUtilities.GetRsaKeyPair(Certificate.GetRSAPrivateKey()).Private);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.signature
{
    public enum ValidationResultType
    {
        VALID,
        INVALID,
        INCOMPLETE
    }
}

namespace tr.gov.tubitak.uekae.esya.api.certificate.validation.policy
{
    /// <summary>
    /// The trust anchors: every *.cer in the folder that the policy file names, beside it.
    /// </summary>
    public class ValidationPolicy
    {
        internal readonly X509Certificate2Collection TrustedCertificates = new X509Certificate2Collection();
    }

    public static class PolicyReader
    {
        public static ValidationPolicy readValidationPolicy(string policyFile)
        {
            var policy = new ValidationPolicy();
            // Only the trusted-certificates element of the policy file is read in this stub,
            // whereas the library's validation policy file also configures the certificate finders
            // and checkers that validation uses.
            var folder = Path.Combine(Path.GetDirectoryName(policyFile),
                XDocument.Load(policyFile).Root.Element("trusted-certificates").Value);
            if (Directory.Exists(folder))
            {
                foreach (var cer in Directory.GetFiles(folder, "*.cer"))
                    policy.TrustedCertificates.Add(X509CertificateLoader.LoadCertificateFromFile(cer));
            }
            return policy;
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.certificate.validation
{
    public class CertificateValidationSystem
    {
        private DateTime baseValidationTime;

        /// <summary>
        /// The time is stored here but read by nothing, unlike the library, where it sets the time
        /// at which certificates are validated.
        /// </summary>
        public void setBaseValidationTime(DateTime time) => baseValidationTime = time;
    }

    public static class CertificateValidation
    {
        /// <summary>
        /// The policy argument is ignored in this stub, while the library builds the validation
        /// system from that policy.
        /// </summary>
        public static CertificateValidationSystem createValidationSystem(policy.ValidationPolicy policy) =>
            new CertificateValidationSystem();
    }
}
