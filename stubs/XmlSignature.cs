// Stand-in for the ESYA e-signature API's XML signature part (XAdES), which no registry serves. Written from
// the calls in src/ only. Each object is a view of the signature element in its document, so every change is
// made in place. Canonicalization and signature checks are handed on to System.Security.Cryptography.Xml,
// certificate chains to X509Chain.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.certificate.validation.policy;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.document;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model.xades;
using KeyInfo = tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo.KeyInfo;
using SignedInfo = tr.gov.tubitak.uekae.esya.api.xmlsignature.model.SignedInfo;

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.config
{
    /// <summary>
    /// Reads the validation policy file that the settings file names, beside it.
    /// </summary>
    public class Config
    {
        internal readonly string PolicyFile;

        public Config(string configFile)
        {
            PolicyFile = Path.Combine(Path.GetDirectoryName(configFile),
                XDocument.Load(configFile).Root.Element("validation-policy").Value);
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.document
{
    public class FileDocument
    {
        private readonly FileInfo file;

        public FileDocument(FileInfo file)
        {
            this.file = file;
        }

        internal XmlDocument Load()
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.Load(file.FullName);
            return document;
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature
{
    public class Context
    {
        /// <summary>
        /// The base URI is ignored in this stub, so relative references are not resolved against it
        /// as the library does.
        /// </summary>
        public Context(string baseUri)
        {
        }

        public config.Config Config { get; set; }
    }

    public enum ValidationResultType
    {
        VALID,
        WARNING,
        INCOMPLETE,
        INVALID
    }

    public enum SignatureType
    {
        XMLDSig,
        XAdES_BES
    }

    public class C14nMethod
    {
        public static readonly C14nMethod INCLUSIVE = new C14nMethod(SignedXml.XmlDsigC14NTransformUrl);
        public static readonly C14nMethod INCLUSIVE_WITH_COMMENTS =
            new C14nMethod(SignedXml.XmlDsigC14NWithCommentsTransformUrl);

        private C14nMethod(string url)
        {
            URL = url;
        }

        public string URL { get; }
    }

    public class SignatureMethod
    {
        public static readonly SignatureMethod RSA_SHA256 =
            new SignatureMethod(SignedXml.XmlDsigRSASHA256Url, SignatureAlg.RSA_SHA256, DigestAlg.SHA256);
        private static readonly SignatureMethod[] Known =
        {
            RSA_SHA256,
            new SignatureMethod(SignedXml.XmlDsigRSASHA384Url, SignatureAlg.RSA_SHA384, DigestAlg.SHA384),
            new SignatureMethod(SignedXml.XmlDsigRSASHA512Url, SignatureAlg.RSA_SHA512, DigestAlg.SHA512)
        };
        internal readonly string Url;

        private SignatureMethod(string url, SignatureAlg signatureAlg, DigestAlg digestAlg)
        {
            Url = url;
            MSignatureAlg = signatureAlg;
            MDigestAlg = digestAlg;
        }

        public SignatureAlg MSignatureAlg { get; }
        public DigestAlg MDigestAlg { get; }

        /// <summary>
        /// Only RSA with SHA-256, SHA-384 or SHA-512 is known here, so any other algorithm URI
        /// throws NotSupportedException, whereas the library supports more signature algorithms.
        /// </summary>
        internal static SignatureMethod Resolve(string url) => Known.FirstOrDefault(m => m.Url == url) ??
            throw new NotSupportedException("İmza algoritması desteklenmiyor: " + url);
    }

    public class ValidationResult
    {
        private readonly List<ValidationResult> items = new List<ValidationResult>();
        private readonly Type validatorClass;
        private ValidationResultType type;
        private string check;
        private string message;
        private string info;

        public ValidationResult(ValidationResultType type, string check, string message, string info,
            Type validatorClass)
        {
            setStatus(type, check, message, info);
            this.validatorClass = validatorClass;
        }

        public void setStatus(ValidationResultType type, string check, string message, string info)
        {
            this.type = type;
            this.check = check;
            this.message = message;
            this.info = info;
        }

        public void setType(ValidationResultType type) => this.type = type;

        internal ValidationResultType Type => type;

        public signature.ValidationResultType getResultType() =>
            type == ValidationResultType.VALID ? signature.ValidationResultType.VALID
            : type == ValidationResultType.INVALID ? signature.ValidationResultType.INVALID
            : signature.ValidationResultType.INCOMPLETE;

        public string getMessage() => message;

        public void setMessage(string message) => this.message = message;

        public Type getValidatorClass() => validatorClass;

        public void addItem(ValidationResult item) => items.Add(item);

        public int getItemCount() => items.Count;

        public ValidationResult getItem(int index) => items[index];

        public string toXml() => ToElement().ToString();

        private XElement ToElement() => new XElement("ValidationResult", new XAttribute("type", type),
            new XAttribute("check", check), new XAttribute("validator", validatorClass.FullName),
            new XElement("Message", message), new XElement("Info", info), items.Select(i => i.ToElement()));
    }

    public class XMLSignature
    {
        internal const string Ds = SignedXml.XmlDsigNamespaceUrl;
        internal const string Xades = "http://uri.etsi.org/01903/v1.3.2#";
        private readonly XmlElement element;
        private readonly Context context;

        private XMLSignature(XmlElement element, Context context)
        {
            this.element = element;
            this.context = context;
        }

        /// <summary>
        /// Takes the document's first signature.
        /// </summary>
        public static XMLSignature parse(FileDocument document, Context context) =>
            new XMLSignature((XmlElement)document.Load().GetElementsByTagName("Signature", Ds)[0], context);

        public XmlDocument Document => element.OwnerDocument;

        public string Id => element.GetAttribute("Id");

        public SignedInfo SignedInfo => new SignedInfo(element["SignedInfo", Ds]);

        public SignatureMethod SignatureMethod => SignedInfo.SignatureMethod;

        public SignatureType SignatureType =>
            QualifyingElement == null ? SignatureType.XMLDSig : SignatureType.XAdES_BES;

        public QualifyingProperties QualifyingProperties => new QualifyingProperties(QualifyingElement);

        public DateTime? SigningTime
        {
            get => QualifyingProperties.SignedSignatureProperties?.SigningTime;
            set => QualifyingProperties.SignedSignatureProperties.SigningTime = value;
        }

        public KeyInfo KeyInfo => element["KeyInfo", Ds] is XmlElement keyInfo ? new KeyInfo(keyInfo) : null;

        private XmlElement QualifyingElement => element["Object", Ds]?["QualifyingProperties", Xades];

        /// <summary>
        /// Places a new signature in this one's UnsignedSignatureProperties/CounterSignature, with reference 0
        /// to this signature's SignatureValue and reference 1 to its own SignedProperties; the caller signs it.
        /// </summary>
        public XMLSignature createCounterSignature()
        {
            var signatureValue = element["SignatureValue", Ds];
            if (!signatureValue.HasAttribute("Id"))
                signatureValue.SetAttribute("Id", Id + "-SignatureValue");
            var qualifying = QualifyingElement ?? (XmlElement)AppendXml(element,
                $"<ds:Object xmlns:ds='{Ds}'><xades:QualifyingProperties xmlns:xades='{Xades}' Target='#{Id}'/></ds:Object>").FirstChild;
            var unsigned = Child(Child(qualifying, "UnsignedProperties"), "UnsignedSignatureProperties");
            var holder = unsigned.AppendChild(Document.CreateElement(unsigned.Prefix, "CounterSignature", Xades));
            var id = "Signature-" + Guid.NewGuid().ToString("N");
            var digest = $"<ds:DigestMethod Algorithm='{SignedXml.XmlDsigSHA256Url}'/><ds:DigestValue/>";
            return new XMLSignature(AppendXml((XmlElement)holder,
                $"<ds:Signature xmlns:ds='{Ds}' Id='{id}'><ds:SignedInfo>" +
                $"<ds:CanonicalizationMethod Algorithm='{C14nMethod.INCLUSIVE.URL}'/>" +
                $"<ds:SignatureMethod Algorithm='{SignatureMethod.RSA_SHA256.Url}'/>" +
                $"<ds:Reference URI='#{signatureValue.GetAttribute("Id")}' Type='http://uri.etsi.org/01903#CountersignedSignature'>{digest}</ds:Reference>" +
                $"<ds:Reference URI='#{id}-SignedProperties' Type='http://uri.etsi.org/01903#SignedProperties'>{digest}</ds:Reference>" +
                $"</ds:SignedInfo><ds:SignatureValue Id='{id}-SignatureValue'/><ds:Object>" +
                $"<xades:QualifyingProperties xmlns:xades='{Xades}' Target='#{id}'><xades:SignedProperties Id='{id}-SignedProperties'>" +
                "<xades:SignedSignatureProperties/></xades:SignedProperties></xades:QualifyingProperties></ds:Object></ds:Signature>"),
                context);
        }

        /// <summary>
        /// Renames the signature and every id derived from it, with the references to them.
        /// </summary>
        public void updateId(string id)
        {
            var old = Id;
            foreach (XmlElement e in element.SelectNodes("descendant-or-self::*"))
            {
                foreach (XmlAttribute a in e.Attributes)
                {
                    if (a.LocalName == "Id" && a.Value.StartsWith(old, StringComparison.Ordinal))
                        a.Value = id + a.Value.Substring(old.Length);
                    else if (a.Value.StartsWith("#" + old, StringComparison.Ordinal))
                        a.Value = "#" + id + a.Value.Substring(old.Length + 1);
                }
            }
        }

        public KeyInfo createOrGetKeyInfo() => KeyInfo ?? new KeyInfo((XmlElement)element.InsertAfter(
            Document.CreateElement(element.Prefix, "KeyInfo", Ds), element["SignatureValue", Ds]));

        public void addKeyInfo(ECertificate certificate) =>
            createOrGetKeyInfo().Add(new KeyInfoX509Data(certificate.asX509Certificate2()).GetXml());

        /// <summary>
        /// Computes every reference digest (SHA-256 over the inclusive C14N of the element it names) and the
        /// signature over the canonical SignedInfo, in the document.
        /// </summary>
        public void sign(BaseSigner signer)
        {
            var signedInfo = element["SignedInfo", Ds];
            foreach (XmlElement reference in signedInfo.GetElementsByTagName("Reference", Ds))
            {
                // Each URI is read as '#' followed by an Id in the same document, so a reference
                // to another file or to the whole document is not resolved, unlike in the library.
                var target = (XmlElement)Document.SelectSingleNode(
                    $"//*[@Id='{reference.GetAttribute("URI").Substring(1)}']");
                // This stub always digests with SHA-256 over inclusive C14N and applies no listed
                // transform, whatever DigestMethod and Transforms the reference names; the library
                // follows each reference's own DigestMethod and Transforms.
                reference["DigestValue", Ds].InnerText = Convert.ToBase64String(SHA256.HashData(Canonicalize(target, false)));
            }
            var withComments = signedInfo["CanonicalizationMethod", Ds].GetAttribute("Algorithm") ==
                               C14nMethod.INCLUSIVE_WITH_COMMENTS.URL;
            element["SignatureValue", Ds].InnerText =
                Convert.ToBase64String(signer.sign(Canonicalize(signedInfo, withComments)));
        }

        /// <summary>
        /// Checks this signature, then each counter-signature in it; the overall type is the worst item's.
        /// </summary>
        public ValidationResult verify()
        {
            var trusted = PolicyReader.readValidationPolicy(context.Config.PolicyFile).TrustedCertificates;
            var result = new ValidationResult(ValidationResultType.VALID, "", "", "", typeof(XMLSignature));
            Check(trusted, result);
            foreach (XmlElement holder in element.GetElementsByTagName("CounterSignature", Xades))
                new XMLSignature(holder["Signature", Ds], context).Check(trusted, result);
            var worst = Enumerable.Range(0, result.getItemCount()).Select(result.getItem)
                .OrderByDescending(i => i.Type).First();
            result.setStatus(worst.Type, "xmlsignature.verify", worst.getMessage(), Id);
            return result;
        }

        private void Check(X509Certificate2Collection trusted, ValidationResult result)
        {
            var encoded = element["KeyInfo", Ds]?["X509Data", Ds]?["X509Certificate", Ds];
            var certificate = encoded == null
                ? null
                : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(encoded.InnerText));
            bool intact;
            try
            {
                var signedXml = new SignedXml(element);
                signedXml.LoadXml(element);
                intact = certificate != null && signedXml.CheckSignature(certificate, true);
            }
            catch (CryptographicException)
            {
                intact = false;
            }
            Add(result, intact ? ValidationResultType.VALID : ValidationResultType.INVALID,
                intact ? "İmza değeri ve referanslar doğrulandı." : "İmza değeri veya referans özeti geçersiz.");
            if (certificate == null)
                return;

            var time = SigningTime ?? DateTime.Now;
            var inTime = time >= certificate.NotBefore && time <= certificate.NotAfter;
            Add(result, inTime ? ValidationResultType.VALID : ValidationResultType.INVALID,
                inTime ? "İmzacı sertifikası imza zamanında geçerli." : "İmzacı sertifikası imza zamanında geçerli değil.");

            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange(trusted);
            // Revocation is not checked in this stub, whereas the library checks revocation
            // through CRL or OCSP as the validation policy sets.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationTime = time;
            if (chain.Build(certificate))
                Add(result, ValidationResultType.VALID, "Sertifika zinciri doğrulandı.");
            else if (chain.ChainStatus.Any(s => s.Status == X509ChainStatusFlags.NotSignatureValid))
                Add(result, ValidationResultType.INVALID, "Sertifika Zinciri Sorunlu. Sertifika İmza kontrolü başarısız.");
            else
                Add(result, ValidationResultType.INCOMPLETE, "Güvendiğiniz bir sertifika zinciri oluşturulamadı.");
        }

        private void Add(ValidationResult result, ValidationResultType type, string message) =>
            result.addItem(new ValidationResult(type, "xmlsignature.verify", message, Id, typeof(XMLSignature)));

        /// <summary>
        /// Inclusive C14N of an element in place: a copy in a new document declares every namespace in scope
        /// from the element's ancestors.
        /// </summary>
        internal static byte[] Canonicalize(XmlElement target, bool withComments)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            var copy = (XmlElement)document.AppendChild(document.ImportNode(target, true));
            for (var parent = target.ParentNode as XmlElement; parent != null; parent = parent.ParentNode as XmlElement)
            {
                foreach (XmlAttribute a in parent.Attributes)
                {
                    if ((a.Prefix == "xmlns" || a.Name == "xmlns") && !copy.HasAttribute(a.Name))
                        copy.Attributes.Append((XmlAttribute)document.ImportNode(a, true));
                }
            }
            var transform = withComments ? new XmlDsigC14NWithCommentsTransform() : new XmlDsigC14NTransform();
            transform.LoadInput(document);
            return ((MemoryStream)transform.GetOutput(typeof(Stream))).ToArray();
        }

        internal static XmlElement Child(XmlElement parent, string name) => parent[name, parent.NamespaceURI] ??
            (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(parent.Prefix, name, parent.NamespaceURI));

        /// <summary>
        /// Parses the text so that its namespace declarations are attributes, as in a loaded file.
        /// </summary>
        private static XmlElement AppendXml(XmlElement parent, string xml)
        {
            var fragment = new XmlDocument { PreserveWhitespace = true };
            fragment.LoadXml(xml);
            return (XmlElement)parent.AppendChild(parent.OwnerDocument.ImportNode(fragment.DocumentElement, true));
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.model
{
    public class SignedInfo
    {
        private readonly XmlElement element;

        internal SignedInfo(XmlElement element)
        {
            this.element = element;
        }

        public string Id
        {
            get => element.GetAttribute("Id");
            set => element.SetAttribute("Id", value);
        }

        public SignatureMethod SignatureMethod
        {
            get => SignatureMethod.Resolve(element["SignatureMethod", XMLSignature.Ds].GetAttribute("Algorithm"));
            set => element["SignatureMethod", XMLSignature.Ds].SetAttribute("Algorithm", value.Url);
        }

        public C14nMethod CanonicalizationMethod
        {
            set => element["CanonicalizationMethod", XMLSignature.Ds].SetAttribute("Algorithm", value.URL);
        }

        public int ReferenceCount => References.Count;

        public Reference getReference(int index) => new Reference(References[index]);

        private List<XmlElement> References => element.ChildNodes.OfType<XmlElement>()
            .Where(e => e.LocalName == "Reference" && e.NamespaceURI == XMLSignature.Ds).ToList();
    }

    public class Reference
    {
        private readonly XmlElement element;

        internal Reference(XmlElement element)
        {
            this.element = element;
        }

        public Transforms getTransforms() =>
            element["Transforms", XMLSignature.Ds] is XmlElement transforms ? new Transforms(transforms) : null;

        public void setTransforms(Transforms transforms)
        {
            var old = element["Transforms", XMLSignature.Ds];
            if (old != null)
                element.RemoveChild(old);
            var written = element.OwnerDocument.CreateElement(element.Prefix, "Transforms", XMLSignature.Ds);
            for (var i = 0; i < transforms.TransformCount; i++)
            {
                var transform = element.OwnerDocument.CreateElement(element.Prefix, "Transform", XMLSignature.Ds);
                transform.SetAttribute("Algorithm", transforms.getTransform(i).Algorithm);
                written.AppendChild(transform);
            }
            element.PrependChild(written);
        }
    }

    public class Transforms
    {
        private readonly List<Transform> transforms = new List<Transform>();

        public Transforms(Context context)
        {
        }

        internal Transforms(XmlElement element)
        {
            foreach (XmlElement transform in element.GetElementsByTagName("Transform", XMLSignature.Ds))
                transforms.Add(new Transform(null, transform.GetAttribute("Algorithm")));
        }

        public int TransformCount => transforms.Count;

        public Transform getTransform(int index) => transforms[index];

        public void addTransform(Transform transform) => transforms.Add(transform);
    }

    public class Transform
    {
        public Transform(Context context, string algorithm)
        {
            Algorithm = algorithm;
        }

        public string Algorithm { get; }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo
{
    public class KeyInfo
    {
        private readonly XmlElement element;

        internal KeyInfo(XmlElement element)
        {
            this.element = element;
        }

        public void add(KeyValue keyValue) => Add(keyValue.Xml);

        internal void Add(XmlElement xml) => element.AppendChild(element.OwnerDocument.ImportNode(xml, true));
    }

    public class KeyValue
    {
        internal readonly XmlElement Xml;

        public KeyValue(Context context, AsymmetricAlgorithm key)
        {
            // Only RSA keys are accepted here: any other key type makes the cast throw
            // InvalidCastException, while the library's KeyValue also takes other key types.
            Xml = new RSAKeyValue((RSA)key).GetXml();
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.model.xades
{
    public class QualifyingProperties
    {
        private readonly XmlElement element;

        internal QualifyingProperties(XmlElement element)
        {
            this.element = element;
        }

        public SignedSignatureProperties SignedSignatureProperties =>
            element?["SignedProperties", XMLSignature.Xades]?["SignedSignatureProperties", XMLSignature.Xades] is XmlElement e
                ? new SignedSignatureProperties(e)
                : null;

        public XmlElement UnsignedSignatureProperties =>
            element?["UnsignedProperties", XMLSignature.Xades]?["UnsignedSignatureProperties", XMLSignature.Xades];
    }

    public class SignedSignatureProperties
    {
        private readonly XmlElement element;

        internal SignedSignatureProperties(XmlElement element)
        {
            this.element = element;
        }

        /// <summary>
        /// SigningTime stays the first property, as XAdES orders them.
        /// </summary>
        public DateTime? SigningTime
        {
            get => element["SigningTime", XMLSignature.Xades] is XmlElement time
                ? XmlConvert.ToDateTime(time.InnerText, XmlDateTimeSerializationMode.Local)
                : (DateTime?)null;
            set
            {
                var time = element["SigningTime", XMLSignature.Xades] ?? (XmlElement)element.PrependChild(
                    element.OwnerDocument.CreateElement(element.Prefix, "SigningTime", XMLSignature.Xades));
                time.InnerText = XmlConvert.ToString(value.Value, XmlDateTimeSerializationMode.Utc);
            }
        }

        public SignerRole SignerRole
        {
            set
            {
                var roles = XMLSignature.Child(XMLSignature.Child(element, "SignerRole"), "ClaimedRoles");
                foreach (var role in value.ClaimedRoles)
                    roles.AppendChild(element.OwnerDocument.CreateElement(element.Prefix, "ClaimedRole", XMLSignature.Xades))
                        .InnerText = role.Role;
            }
        }
    }

    public class SignerRole
    {
        internal readonly ClaimedRole[] ClaimedRoles;

        public SignerRole(Context context, ClaimedRole[] claimedRoles)
        {
            ClaimedRoles = claimedRoles;
        }
    }

    public class ClaimedRole
    {
        internal readonly string Role;

        public ClaimedRole(Context context, string role)
        {
            Role = role;
        }
    }
}
