/*
 * Checks the signature in an XML file with the ESYA XML signature library, using config files from
 * the "config" folder under the application's base directory. It parses the signature from the
 * file and looks at every reference for an enveloped-signature transform. It then calls verify.
 * When the result is not VALID, it walks the result items and sets the overall type from the
 * validator that produced each item, rewriting timestamp messages along the way. A missing
 * enveloped transform adds a WARNING status and item. The method returns whether the final type is
 * VALID, together with the result serialized as XML.
 */
using System;
using System.Data.SqlTypes;
using System.IO;
using System.Xml;
using log4net;
using log4net.Layout;
using tr.gov.tubitak.uekae.esya.api.certificate.validation;
using tr.gov.tubitak.uekae.esya.api.certificate.validation.policy;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.crypto;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;

namespace dalnoRix.SELTATIA
{
    public class VerifyService
    {
        /// <summary>
        /// run is true only when the final result type is VALID. xml is the output of toXml, so it
        /// includes any messages rewritten below and any item added below. Errors from reading or
        /// parsing the file are not caught here and reach the caller.
        /// </summary>
        public static (bool run,string xml) VerifyXML(string xmlPath)
        {
            var ms = new MemoryStream(File.ReadAllBytes(xmlPath));

            XmlDocument doc = new XmlDocument();
            // Keeps whitespace text nodes exactly as they appear in the file instead of dropping
            // insignificant whitespace.
            doc.PreserveWhitespace = true;
            XmlReader reader = XmlReader.Create(ms);
            doc.Load(reader);


            // Both xmlsignature-config.xml and certval-policy.xml are resolved from the config
            // subfolder of this directory.
            var server_path = AppDomain.CurrentDomain.BaseDirectory;
            var ctx = new tr.gov.tubitak.uekae.esya.api.xmlsignature.Context(server_path);
            var config = new tr.gov.tubitak.uekae.esya.api.xmlsignature.config.Config(Path.Combine(server_path, "config", "xmlsignature-config.xml"));
            // The config must be assigned to the context before parse, so that parsing uses these
            // settings.
            ctx.Config = config;

            var fileDocument = new tr.gov.tubitak.uekae.esya.api.xmlsignature.document.FileDocument(new FileInfo(xmlPath));
            var signature = tr.gov.tubitak.uekae.esya.api.xmlsignature.XMLSignature.parse(fileDocument, ctx);


            // Becomes true if any transform of any reference has the enveloped-signature
            // algorithm. For example, with two references where the second has the transforms
            // [c14n, enveloped], the flag is set at y=1. The break leaves only the transform loop,
            // and the flag stays true.
            var enveloped = false;

            for (int i = 0; i < signature.SignedInfo.ReferenceCount; i++)
            {
                var reference = signature.SignedInfo.getReference(i);

                // The null check skips references that have no transforms, along with those whose
                // transform count is zero.
                if (reference.getTransforms()!=null && reference.getTransforms().TransformCount > 0)
                {
                    for (int y = 0; y < reference.getTransforms().TransformCount; y++)
                    {
                        // Equals is an exact ordinal comparison, so the algorithm URI must match
                        // character for character.
                        if (reference.getTransforms().getTransform(y).Algorithm.Equals("http://www.w3.org/2000/09/xmldsig#enveloped-signature"))
                        {
                            enveloped = true;
                            break;
                        }
                    }
                }
            }


            var SignatureType = signature.SignatureType.ToString();
            var SignatureMethod = signature.SignatureMethod.MSignatureAlg.ToString();
            var DigestMethod = signature.SignatureMethod.MDigestAlg.ToString();
            var SigingTime = signature.SigningTime.ToString();


            // The validation system is built from the policy file, and its base validation time is
            // set to the current UTC time.
            CertificateValidationSystem certificateValidationSystem = CertificateValidation.createValidationSystem(PolicyReader.readValidationPolicy(Path.Combine(server_path, "config", "certval-policy.xml")));
            certificateValidationSystem.setBaseValidationTime(DateTime.UtcNow);
            var o = signature.QualifyingProperties.UnsignedSignatureProperties;
            var verificationResult = signature.verify();
            // Items are inspected only when the overall result is not VALID. Each matching item
            // forces the whole result to INVALID, and a later item can still overwrite that with
            // WARNING.
            if (verificationResult.getResultType() != tr.gov.tubitak.uekae.esya.api.signature.ValidationResultType.VALID)
            {
                for (int i = 0; i < verificationResult.getItemCount(); i++)
                {
                    var item = verificationResult.getItem(i);
                    // Validators are matched by the full type name string of the validator class.
                    if (item.getValidatorClass().FullName == "tr.gov.tubitak.uekae.esya.api.xmlsignature.validator.SignatureTimeStampValidator")
                    {
                        // For signature timestamp items, a message containing "Signature Forged"
                        // is replaced with one fixed text and any other message with a different
                        // one. In both cases the result becomes INVALID.
                        if (item.getMessage().Contains("Signature Forged"))
                        {
                            item.setMessage("Zaman Damgası Doğrulanamadı");
                        }
                        else
                        {
                            item.setMessage("Zaman Damgası Geçersiz");
                        }
                        verificationResult.setType(tr.gov.tubitak.uekae.esya.api.xmlsignature.ValidationResultType.INVALID);
                    }
                    // Items from the SigAndRefs and archive timestamp validators have their
                    // message replaced and force INVALID, whatever their original message was.
                    if (item.getValidatorClass().FullName ==
                        "tr.gov.tubitak.uekae.esya.api.xmlsignature.validator.SigAndRefsTimestampValidator")
                    {
                        item.setMessage("Zaman Damgası Geçersiz");
                        verificationResult.setType(tr.gov.tubitak.uekae.esya.api.xmlsignature.ValidationResultType.INVALID);
                    }

                    if (item.getValidatorClass().FullName ==
                        "tr.gov.tubitak.uekae.esya.api.xmlsignature.validator.ArchiveTimestampValidator")
                    {
                        item.setMessage("Arşiv ZD İçeriğindeki Mesaj Özeti Kontrolü sonucunda İmza doğrulama işlemi TAMAMLANAMADI ve ZD GEÇERSİZ");
                        verificationResult.setType(tr.gov.tubitak.uekae.esya.api.xmlsignature.ValidationResultType.INVALID);
                    }


                    // Items from the certificate values, complete certificate refs and complete
                    // revocation refs validators force INVALID and keep their original message.
                    if (item.getValidatorClass().FullName ==
                        "tr.gov.tubitak.uekae.esya.api.xmlsignature.validator.CertificateValuesValidator")
                    {
                        verificationResult.setType(tr.gov.tubitak.uekae.esya.api.xmlsignature.ValidationResultType.INVALID);
                    }
                    if (item.getValidatorClass().FullName ==
                        "tr.gov.tubitak.uekae.esya.api.xmlsignature.validator.CompleteCertificateRefsValidator")
                    {
                        verificationResult.setType(tr.gov.tubitak.uekae.esya.api.xmlsignature.ValidationResultType.INVALID);
                    }
                    if (item.getValidatorClass().FullName ==
                        "tr.gov.tubitak.uekae.esya.api.xmlsignature.validator.CompleteRevocationRefsValidator")
                    {
                        verificationResult.setType(tr.gov.tubitak.uekae.esya.api.xmlsignature.ValidationResultType.INVALID);
                    }
                    // Items raised by XMLSignature itself force INVALID only when the message
                    // contains one of the three certificate-chain texts. Contains is
                    // case-sensitive here.
                    if (item.getValidatorClass().FullName ==
                        "tr.gov.tubitak.uekae.esya.api.xmlsignature.XMLSignature")
                    {
                        if (item.getMessage().Contains("Sertifika Zinciri Sorunlu. Sertifika İmza kontrolü başarısız.") || 
                            item.getMessage().Contains("Sertifika Zinciri Sorunlu. Sertifika iptal kontrolü yapılamadı. ") || 
                            item.getMessage().Contains("Güvendiğiniz bir sertifika zinciri oluşturulamadı."))
                        {
                            verificationResult.setType(tr.gov.tubitak.uekae.esya.api.xmlsignature.ValidationResultType.INVALID);
                        }
                    }
                    // This check runs after the INVALID check on the same item. An item whose
                    // message matches both a chain text and "Expired OCSP" or "Wrong Certificate"
                    // therefore leaves the result as WARNING.
                    if (item.getValidatorClass().FullName ==
                        "tr.gov.tubitak.uekae.esya.api.xmlsignature.XMLSignature")
                    {
                        if (item.getMessage().Contains("Expired OCSP") ||
                            item.getMessage().Contains("Wrong Certificate"))
                        {
                            verificationResult.setType(tr.gov.tubitak.uekae.esya.api.xmlsignature.ValidationResultType.WARNING);
                        }
                    }
                }
            }

            // This runs whatever the verification outcome was. The status is set to WARNING, and a
            // matching item attributed to VerifyService is added so that it appears in the toXml
            // output.
            if (!enveloped)
            {
                verificationResult.setStatus(tr.gov.tubitak.uekae.esya.api.xmlsignature.ValidationResultType.WARNING,
                    "calbenex.check.enveloped",
                    "İmzanın Enveloped yapıda olması gereklidir.", "");
                verificationResult.addItem(new tr.gov.tubitak.uekae.esya.api.xmlsignature.ValidationResult(
                    tr.gov.tubitak.uekae.esya.api.xmlsignature.ValidationResultType.WARNING,
                    "calbenex.check.enveloped",
                    "İmzanın Enveloped yapıda olması gereklidir.", "",
                    typeof(VerifyService)));
            }

         

            // Any INVALID or WARNING type set above makes the bool false.
            return (verificationResult.getResultType() ==  tr.gov.tubitak.uekae.esya.api.signature.ValidationResultType.VALID, verificationResult.toXml());
        }
    }
}
