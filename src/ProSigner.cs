/*
 * Loads the signing library's license, opens a PKCS#11 session on every card slot found, and turns
 * each certificate on those cards into a Terminal. Callers list these Terminals, look them up by
 * tax number and check that they are in date. GetInstance keeps one shared instance and rebuilds
 * it when more terminals appear or the card behind the first Terminal reports a different serial.
 * SignFile takes a Terminal index, logs in with a PIN and adds a counter signature with signed
 * properties to an already signed XML file. It then verifies the result through a temporary file
 * and returns it as Base64. Card sessions stay open until Reset or the next ReadTerminals2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using log4net;
using log4net.Config;
using Newtonsoft.Json;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.common.util;
using tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11;
using tr.gov.tubitak.uekae.esya.api.xmlsignature;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.config;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.document;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model.xades;
using Convert = System.Convert;

namespace dalnoRix.SELTATIA
{
    public class ProSigner
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Root for log4net_esya.xml, lisans/lisans.xml, config/xmlsignature-config.xml and the
        /// signing Context.
        /// </summary>
        private readonly String basePath = "";
        /// <summary>
        /// Holds one entry per certificate, not per card, so a card with two certificates gives two
        /// entries that share Card and Certificates. GetCertIndex, CheckValidCert and SignFile all
        /// take positions in this list.
        /// </summary>
        private readonly List<Terminal> Terminals;

        /// <summary>
        /// ReadTerminals2 logs each card in with this value; an empty or whitespace-only value
        /// skips login.
        /// </summary>
        private String currentPinCode = "";
        private static ProSigner mInstance;
        /// <summary>
        /// Number of slots from the last ReadTerminals2, which GetInstance compares with the
        /// current terminal count.
        /// </summary>
        private int mSlotCount;
        private readonly int selectedCard;
        /// <summary>
        /// Keyed by card position from 0 in the order the slots are found; smartCardCertList uses
        /// the same keys.
        /// </summary>
        private readonly Dictionary<int, P11SmartCard> smartCardList;
        private readonly Dictionary<int, List<ECertificate>> smartCardCertList;

        /// <summary>
        /// lisans/lisans.xml must exist, because FileMode.Open throws on a missing file. The first
        /// card read runs with no login, because currentPinCode starts empty.
        /// </summary>
        public ProSigner(string path)
        {
            basePath = path;
            // log4net configuration is only applied when the file exists; its absence is not an
            // error.
            if (File.Exists(Path.Combine(basePath, "log4net_esya.xml")))
            {
                XmlConfigurator.Configure(new FileInfo(Path.Combine(basePath, "log4net_esya.xml")));
            }

            LicenseUtil.setLicenseXml(new FileStream(Path.Combine(Path.Combine(basePath, "lisans"), "lisans.xml"),
                FileMode.Open, FileAccess.Read));

            var expireDate = LicenseUtil.getExpirationDate();
            log.Info("License expiration date : " + expireDate.ToShortDateString());

            smartCardList = new Dictionary<int, P11SmartCard>();
            smartCardCertList = new Dictionary<int, List<ECertificate>>();
            Terminals = new List<Terminal>();

            ReadTerminals2();
        }

        /// <summary>
        /// Synchronized on a static method locks on the ProSigner type, which Reset also locks, so
        /// only one caller builds or checks the instance at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static ProSigner GetInstance(String path)
        {
            // path is used only when an instance is built; an existing instance ignores it.
            if (mInstance == null)
            {
                mInstance = new ProSigner(path);
                return mInstance;
            }

            try
            {
                // Example: an instance built with 1 slot meets 2 terminals after a second reader
                // is plugged in; 1 < 2, so it is rebuilt. The recursive call finds mInstance null
                // and builds afresh, which ends the recursion. Fewer terminals keep the instance.
                if (mInstance.GetSlotCount() < SmartOp.getCardTerminals().Length)
                {
                    Reset();
                    return GetInstance(path);
                }

                string serialNumberStr;
                try
                {
                    // GetBasicSmartCard comes first so that an instance with no Terminal throws
                    // SmartCardException and is rebuilt before GetSelectedSerialNumber indexes an
                    // empty list.
                    serialNumberStr = StringUtil.ToString(mInstance.GetBasicSmartCard().getSerial());
                }
                catch (SmartCardException)
                {
                    Reset();
                    return GetInstance(path);
                }

                // Compares the serial the card reports now with the serial stored when it was
                // read; a different value rebuilds the instance.
                if (!mInstance.GetSelectedSerialNumber().Equals(serialNumberStr))
                {
                    Reset();
                    return GetInstance(path);
                }

                return mInstance;
            }
            catch (SmartCardException)
            {
                // The broken instance is dropped before rethrowing, so the next call starts from a
                // fresh read.
                Reset();
                throw;
            }
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public int GetSlotCount()
        {
            return mSlotCount;
        }


        /// <summary>
        /// Reads the Terminal at selectedCard, which is never assigned and so stays 0; Card and
        /// SerialNumber are set where the cards are read. With no Terminal it throws
        /// SmartCardException, as for a card that no longer answers.
        /// </summary>
        public IBaseSmartCard GetBasicSmartCard()
        {
            if (selectedCard >= Terminals.Count)
                throw new SmartCardException("Akıllı kart bulunamadı");
            return Terminals[selectedCard].Card;
        }

        /// <summary>
        /// Has no bounds check and relies on GetInstance calling GetBasicSmartCard first.
        /// </summary>
        private string GetSelectedSerialNumber()
        {
            return Terminals[selectedCard].SerialNumber;
        }

        /// <summary>
        /// Returns the instance's own dictionary, not a copy, so ReadTerminals2 clears what a
        /// caller holds.
        /// </summary>
        public Dictionary<int, List<ECertificate>> GetCertificates()
        {
            return smartCardCertList;
        }

        /// <summary>
        /// Resets the instance, closing the card sessions that it opened.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Reset()
        {
            // Sessions are closed before the instance is dropped, so a rebuilt instance opens its
            // own sessions.
            if (mInstance != null) mInstance.CloseSessions();
            mInstance = null;
        }

        /// <summary>
        /// A card that no longer answers may fail to close; that is only logged.
        /// </summary>
        private void CloseSessions()
        {
            foreach (var hardware in smartCardList.Values)
            {
                try
                {
                    hardware.closeSession();
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }
        }


        /// <summary>
        /// Only stores the PIN, which takes effect on the next ReadTerminals2. Both methods return
        /// this, so SetPinCode(pin).ReadTerminals2() chains.
        /// </summary>
        public ProSigner SetPinCode(String pinCode)
        {
            currentPinCode = pinCode;
            return this;
        }

        public List<Terminal> TerminalList()
        {
            return Terminals;
        }

        public int TerminalCount()
        {
            return Terminals.Count;
        }

        /// <summary>
        /// Opens a session per slot, optionally logs in, stores the card and builds its Terminals.
        /// An exception from openSession or from reading certificates propagates and leaves the
        /// lists partly filled.
        /// </summary>
        public ProSigner ReadTerminals2()
        {
            var smartCardIndex = 0;

            log.Info("Terminal listesi alınıyor");

            // Each entry's getmObj1 serves as the slot passed to openSession, and its getmObj2 as
            // the card type P11SmartCard is built from.
            var cards = SmartOp.findCardTypesAndSlots();
            log.Info("Slot sayısı : " + cards.Count);
            // Counts slots, even those whose certificates give no Terminal.
            mSlotCount = cards.Count;

            // A repeated call (after SetPinCode) closes the sessions it opened before and reads
            // every card again, keyed from 0.
            CloseSessions();
            smartCardList.Clear();
            smartCardCertList.Clear();
            Terminals.Clear();

            foreach (var card in cards)
            {
                log.Info(card.getmObj1() + " için işlem başlıyor");

                // Guards against a repeated call where the index is already taken; the lists are
                // cleared above, so it no longer is.
                if (smartCardList.ContainsKey(smartCardIndex))
                {
                    smartCardList.Remove(smartCardIndex);
                    smartCardIndex--;
                }

                log.Info("Kart türüne göre giriş yapılıyor.");
                var hardware = new P11SmartCard(card.getmObj2());
                log.Info("Kart türüne göre oturum açılıyor.");
                hardware.openSession(card.getmObj1());

                try
                {
                    // A failed login is only logged; the card is still added and its certificates
                    // read.
                    if (!currentPinCode.Trim().Equals("")) hardware.login(currentPinCode);
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }

                log.Info("Listeye ekleniyor.");
                smartCardList.Add(smartCardIndex, hardware);
                smartCardCertList.Add(smartCardIndex, new List<ECertificate>());

                log.Info("Sertifika okuma başlayacak.");

                // Must follow both Add calls, because GetAllCeritificate indexes both dictionaries
                // by smartCardIndex.
                GetAllCeritificate(smartCardIndex);

                smartCardIndex++;
            }


            return this;
        }

        /// <summary>
        /// Builds one Terminal per certificate. Encryption certificates are read only when the card
        /// has no signature certificates. Every Terminal of a card holds the same list object,
        /// which later certificates still extend, so earlier Terminals see them too.
        /// </summary>
        private void GetAllCeritificate(int index)
        {
            log.Info("Kart üzerindeki sertifika isteniyor.");
            var sertificate_bytes = smartCardList[index]
                .getSignatureCertificates();

            log.Info("Kart üzerindeki sertifika sayısı : " + sertificate_bytes.Count);

            foreach (var cert in sertificate_bytes)
            {
                log.Info("Sertifika okuma işlemi başladı.");

                var sertificate = new ECertificate(cert);

                smartCardCertList[index].Add(sertificate);
                log.Info("Sertifika listeye eklendi.");

                var endDate = sertificate.getNotAfter();
                // Title comes from the subject's common name and TaxNumber from its serial number
                // attribute. DisplayName joins them, so 12345 and ABC give "12345 - ABC".
                var title = sertificate.getSubject().getCommonNameAttribute();
                var tax_number = sertificate.getSubject().getSerialNumberAttribute();

                log.Info("Terminal ekleme başlıyor");


                // SlotID and CardType are left empty, and the serial is read from the card again
                // for each certificate.
                var new_obj = new Terminal
                {
                    Title = title,
                    TaxNumber = tax_number,
                    DisplayName = tax_number + " - " + title,
                    Certificates = smartCardCertList[index],
                    EndDate = endDate.ToString(),
                    SlotID = "",
                    CardType = "",
                    SerialNumber = StringUtil.ToString(smartCardList[index].getSerial()),
                    Card = smartCardList[index]
                };

                Terminals.Add(new_obj);
            }


            // Fallback: used only when the signature certificate loop above added nothing.
            if (sertificate_bytes.Count == 0)
            {
                sertificate_bytes = smartCardList[index].getEncryptionCertificates();
                log.Info("2 Kart üzerindeki sertifika sayısı : " + sertificate_bytes.Count);

                foreach (var cert in sertificate_bytes)
                {
                    log.Info("2 Sertifika okuma işlemi başladı.");

                    var sertificate = new ECertificate(cert);

                    smartCardCertList[index].Add(sertificate);

                    log.Info("2 Sertifika listeye eklendi.");


                    var endDate = sertificate.getNotAfter();
                    var title = sertificate.getSubject().getCommonNameAttribute();
                    var tax_number = sertificate.getSubject().getSerialNumberAttribute();

                    log.Info("2 Terminal ekleme başlıyor");

                    var new_obj = new Terminal
                    {
                        Title = title,
                        TaxNumber = tax_number,
                        DisplayName = tax_number + " - " + title,
                        Certificates = smartCardCertList[index],
                        EndDate = endDate.ToString(),
                        SlotID = "",
                        CardType = "",
                        SerialNumber = StringUtil.ToString(smartCardList[index].getSerial()),
                        Card = smartCardList[index]
                    };

                    Terminals.Add(new_obj);
                }
            }
        }

        /// <summary>
        /// Returns the first matching position in Terminals order, or -1 when none matches.
        /// string.Equals is ordinal and case-sensitive.
        /// </summary>
        public int GetCertIndex(string taxNumber)
        {
            var indx = 0;
            foreach (var item in Terminals)
            {
                if (item.TaxNumber.Equals(taxNumber))
                    return indx;
                indx++;
            }

            return -1;
        }

        /// <summary>
        /// An index of -1 from GetCertIndex yields false rather than an exception.
        /// </summary>
        public bool CheckValidCert(int index)
        {
            if (index < 0 || index >= Terminals.Count)
                return false;


            // Checks the first certificate of the card's shared list, not necessarily the one this
            // Terminal was built from. The list is never empty here, because each Terminal is
            // created after its certificate is added.
            var cert = Terminals[index].Certificates.First();

            var endDate = cert.getNotAfter();
            var startDate = cert.getNotBefore();

            var current_date = DateTime.Now;


            // Both bounds are inclusive and use local time, so a certificate is still valid at the
            // exact NotAfter instant.
            if (current_date > endDate || current_date < startDate)
                return false;


            return true;
        }


        /// <summary>
        /// index is a Terminals index; the card is that Terminal's own, so it holds the
        /// certificate that signs.
        /// </summary>
        public string SignFile(int index, string xmlPath, string pinCode)
        {
            var cfgFilePath = Path.Combine(basePath, "config", "xmlsignature-config.xml");

            // Logs in with the given pinCode regardless of currentPinCode; a failure here
            // propagates to the caller.
            Terminals[index].Card.login(pinCode);
            // Only logged; the signing certificate comes from the Terminal instead.
            var list = Terminals[index].Card.getSignatureCertificates();

            log.Info("Kart üzerindeki sertifika sayısı : " + list.Count);


            var signingCertificate = Terminals[index].Certificates.First();

            // Always RSA with SHA-256, matching the SignatureMethod set below.
            var signer = Terminals[index].Card.getSigner(signingCertificate, Algorithms.SIGNATURE_RSA_SHA256);
            log.Info(signer.ToString());

            var ctx = new Context(basePath);
            ctx.Config = new Config(cfgFilePath);


            // xmlPath must already hold an XML signature, to which the counter signature is added.
            var xmlSignature =
                XMLSignature.parse(new FileDocument(new FileInfo(xmlPath)), ctx);

            var counterSignature = xmlSignature.createCounterSignature();
            // Ids are derived from the parent's, so a parent Id of S1 gives Counter_S1.
            counterSignature.updateId("Counter_" + xmlSignature.Id);
            counterSignature.SignedInfo.Id = "Counter_" + xmlSignature.SignedInfo.Id;

            // One timestamp feeds both the signed property and the counter signature's
            // SigningTime, so the two agree.
            var signingTime = DateTime.Now;
            counterSignature.SignedInfo.SignatureMethod = SignatureMethod.RSA_SHA256;
            counterSignature.SignedInfo.CanonicalizationMethod = C14nMethod.INCLUSIVE_WITH_COMMENTS;

            /* Signed Properties */
            var signerRole = new SignerRole(ctx,
                new[] { new ClaimedRole(ctx, "Tedarikçi") }
            );
            counterSignature.QualifyingProperties.SignedSignatureProperties.SignerRole = signerRole;
            counterSignature.QualifyingProperties.SignedSignatureProperties.SigningTime = signingTime;

            /* KeyInfo */
            counterSignature.createOrGetKeyInfo();
            // KeyInfo carries both the raw public key value and, through addKeyInfo, the
            // certificate.
            counterSignature.KeyInfo.add(new KeyValue(ctx, signingCertificate.asX509Certificate2().PublicKey.Key));
            counterSignature.addKeyInfo(signingCertificate);

            counterSignature.SigningTime = signingTime;

            /* For Manifest */
            var transforms = new Transforms(ctx);
            transforms.addTransform(new Transform(ctx, C14nMethod.INCLUSIVE.URL));
            // Sets inclusive canonicalization on the reference at index 1 before sign, so the
            // signature covers it.
            counterSignature.SignedInfo.getReference(1).setTransforms(transforms);

            // Every property must be set before this call; later changes would not be part of the
            // signature value.
            counterSignature.sign(signer);

            // Two-space indent, CRLF line ends and UTF-8 without BOM; the verified bytes and the
            // returned bytes come from this one output.
            var settings = new System.Xml.XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                NewLineChars = "\r\n",
                NewLineHandling = System.Xml.NewLineHandling.Replace,
                Encoding = new System.Text.UTF8Encoding(false),
            };

            var base64String_ = "";

            using (var memoryStream = new MemoryStream())
            {
                using (var writer = System.Xml.XmlWriter.Create(memoryStream, settings))
                {
                    // Writes counterSignature.Document, the document that holds the counter
                    // signature.
                    counterSignature.Document.WriteContentTo(writer);
                    // Flush must come before ToArray so that buffered output reaches memoryStream
                    // while the writer is still open.
                    writer.Flush();

                    base64String_ = Convert.ToBase64String(memoryStream.ToArray());
                }
            }

            // For example, invoice.xml is written as signed_invoice.xml in the user's temp
            // directory.
            var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "signed_" + System.IO.Path.GetFileName(xmlPath));
            System.IO.File.WriteAllBytes(tempPath, System.Convert.FromBase64String(base64String_));

            // Imzayı doğrula
            var (valid, error) = VerifyService.VerifyXML(tempPath);

            // Geçici dosyayı sil
            System.IO.File.Delete(tempPath);

            // Eğer imza geçersizse hata fırlat
            if (!valid)
            {
                // Reached after the temp file is deleted; the caller gets no output for an invalid
                // signature.
                log.Error("Sertifika doğrulama hatası: " + error);
                throw new System.Exception("Sertifika doğrulama hatası: " + error);
            }

            
            return base64String_;
        }
    }
}
