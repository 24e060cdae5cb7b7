/*
 * Scans every smart card reader through ESSmart and briefly opens a PKCS#11 session on each. It
 * keeps the qualified or MaliMuhur signature certificates in one SmartCardInfo per reader, then
 * closes those sessions. GetInstance keeps one shared manager and selects a reader by index, which
 * opens a lasting session; it rebuilds the manager when readers are added or the selected card's
 * serial changes. GetSigner logs in on that session and caches an RSA signer for a certificate and
 * digest, while Logout, Reset and Destroy undo this. ESSmart is initialised and destroyed around
 * each scan and each check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using log4net;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.common.util;
using tr.gov.tubitak.uekae.esya.api.common.util.bag;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11;
using tr.gov.tubitak.uekae.esya.api.signature.util;


namespace dalnoRix.SELTATIA
{
    public class SmartCardManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The shared manager, set by GetInstance and cleared by Reset and Destroy.
        /// </summary>
        private static SmartCardManager _scManager;
        /// <summary>
        /// Holds the number of readers found at construction, not slots; GetInstance compares it
        /// with the current reader count.
        /// </summary>
        private readonly int _slotCount;
        private string _serialNumber;
        /// <summary>
        /// Stays -1 until SelectSmartCard picks a reader.
        /// </summary>
        private int _readerIndex = -1;
        /// <summary>
        /// During construction this holds each reader's short session and is null afterwards; after
        /// SelectSmartCard it holds the selected reader's lasting session.
        /// </summary>
        private IBaseSmartCard _baseSmartCard;
        /// <summary>
        /// Cached for _signerCertificate on the current session; GetSigner, Logout and
        /// SelectSmartCard clear it.
        /// </summary>
        protected BaseSigner Signer;
        private ECertificate _signerCertificate;
        /// <summary>
        /// One entry per reader, in ListReaders order, so a readerIndex is a position in this
        /// array.
        /// </summary>
        private readonly SmartCardInfo[] _smartCards;
        private SmartCardInfo _smartCard;


        /// <summary>
        /// Private, so only GetInstance creates a manager.
        /// </summary>
        private SmartCardManager()
        {
            try
            {
                Logger.Debug("New SmartCardManager will be created");
                String[] terminalList = null;
                try
                {
                    // A failure here is only logged; it surfaces as the no-reader exception below,
                    // because terminalList stays null.
                    ESSmart.Init();
                    terminalList = ESSmart.ListReaders();
                }
                catch (Exception e)
                {
                    Logger.Debug(e.StackTrace);
                }
                // A null or empty reader list throws SmartCardException, which GetInstance's catch
                // turns into a reset.
                if (terminalList == null || terminalList.Length == 0)
                    throw new SmartCardException("Bilgisayarınıza takılı akıllı kart okuyucu bulunamadı");
                Logger.Debug("Kart okuyucu sayısı: " + terminalList.Length);
                var smartCardInfoList = new List<SmartCardInfo>();
                foreach (var terminalName in terminalList)
                {
                    try
                    {
                        Logger.Debug("Terminal: " + terminalName);
                        var smartCardInfo = new SmartCardInfo {TerminalName = terminalName};
                        var slotCardType = ESSmart.getSlotAndCardType(terminalName);
                        Logger.Debug("Terminal: " + terminalName + " Slot: " +
                                     Convert.ToString(slotCardType.getmObj1()) + " Type: " +
                                     slotCardType.getmObj2().getName());
                        smartCardInfo.Slot = slotCardType.getmObj1();
                        smartCardInfo.Type = slotCardType.getmObj2();
                        // This session is opened only to read certificates; the finally block
                        // below closes it.
                        _baseSmartCard = new P11SmartCard(slotCardType.getmObj2());
                        try
                        {
                            _baseSmartCard.openSession(slotCardType.getmObj1());
                        }
                        catch (Exception e)
                        {
                            _baseSmartCard = null;
                            // Only CKR_FUNCTION_FAILED gets one retry: ESSmart is destroyed, the
                            // code waits 1000 ms, reinitialises and reads the slot and type again.
                            // Any other error, or a second failure, throws and abandons the whole
                            // scan, so no reader is listed.
                            if (e.Message.Equals("CKR_FUNCTION_FAILED"))
                            {
                                Logger.Debug("CKR_FUNCTION_FAILEDTerminal: " + terminalName + " Slot: " +
                                             Convert.ToString(slotCardType.getmObj1()) + " Type: " +
                                             slotCardType.getmObj2().getName());
                                try
                                {
                                    ESSmart.Destroy();
                                    System.Threading.Thread.Sleep(1000);
                                    ESSmart.Init();
                                    slotCardType = ESSmart.getSlotAndCardType(terminalName);
                                    smartCardInfo.Slot = slotCardType.getmObj1();
                                    smartCardInfo.Type = slotCardType.getmObj2();
                                    _baseSmartCard = new P11SmartCard(slotCardType.getmObj2());
                                    _baseSmartCard.openSession(slotCardType.getmObj1());
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(
                                        "Akıllı kart okunurken hata oluştu,Terminal: " + terminalName + " Slot: " +
                                        Convert.ToString(slotCardType.getmObj1()) + " Type: " +
                                        slotCardType.getmObj2().getName(), ex);
                                    throw new Exception(
                                        "Akıllı kart okunurken hata oluştu. Lütfen kartınızı çkarıp yeniden takıp, bir süre bekledikten sonra tekrar deneyiniz");
                                }
                            }
                            else
                            {
                                Logger.Error(
                                    "Akıllı kart okunurken hata oluştu,Terminal: " + terminalName + " Slot: " +
                                    Convert.ToString(slotCardType.getmObj1()) + " Type: " +
                                    slotCardType.getmObj2().getName(), e);
                                throw new Exception(
                                    "Akıllı kart okunurken hata oluştu. Lütfen kartınızı çkarıp yeniden takıp, bir süre bekledikten sonra tekrar deneyiniz");
                            }
                        }
                        // Qualified certificates are kept, and non-qualified ones only when
                        // isMaliMuhurCertificate is true. A reader with no matching certificate
                        // still gets a SmartCardInfo, with an empty certificate list.
                        foreach (var cert in _baseSmartCard.getSignatureCertificates())
                        {
                            var signatureCert = new ECertificate(cert);
                            /* eimza certification is based on QC or has attribute MaliMuhurBilgisi */
                            if (!signatureCert.isQualifiedCertificate())
                            {
                                if (signatureCert.isMaliMuhurCertificate())
                                {
                                    smartCardInfo.AddCertificate(signatureCert);
                                }
                            }
                            else
                            {
                                smartCardInfo.AddCertificate(signatureCert);
                            }
                        }
                        smartCardInfoList.Add(smartCardInfo);
                    }
                    finally
                    {
                        // Runs on the error path too, so each reader's short session is closed
                        // even when the scan throws.
                        if (_baseSmartCard != null)
                        {
                            _baseSmartCard.closeSession();
                            _baseSmartCard = null;
                        }
                    }
                }
                // Set only after every reader has been scanned.
                _slotCount = terminalList.Length;
                _smartCards = smartCardInfoList.ToArray();

            }
            catch (IOException e)
            {
                // Wrapping turns an IO failure into SmartCardException, which GetInstance resets
                // on.
                throw new SmartCardException("Smart Card IO exception", e);
            }
            finally
            {
                // ESSmart is torn down after every scan, successful or not; SelectSmartCard later
                // opens its own P11SmartCard session.
                ESSmart.Destroy();
            }
        }

        /// <summary>
        /// Destroys SmartCardManager.
        /// </summary>
        public void Destroy()
        {
            // Closes the lasting session and ignores any error from a card that no longer answers.
            if (_baseSmartCard != null)
            {
                try
                {
                    _baseSmartCard.closeSession();
                }
                catch (Exception)
                {
                    //Nothing to do
                }
                finally
                {
                    _baseSmartCard = null;
                }
            }
            // Clears the shared manager even when Destroy is called on another instance.
            _scManager = null;
        }

        /// <summary>
        /// Gets basic smartcard.
        /// </summary>
        public IBaseSmartCard GetBasicSmartCard()
        {
            // Stays null until a reader is selected, for example after GetInstance(-1).
            return _baseSmartCard;
        }

        /// <summary>
        /// Gets singleton instance of SCManager.
        /// </summary>
		/// <param name="readerIndex">reader index if there is multiple reader</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static SmartCardManager GetInstance(int readerIndex)
        {
            // readerIndex -1 forces a full rescan; the recursive calls below reset the instance
            // first, so they rebuild and select the requested reader instead of looping.
            if (_scManager == null || readerIndex == -1)
            {
                // Reset comes before construction, so an old lasting session is closed first.
                Reset();
                _scManager = new SmartCardManager();
                if (readerIndex != -1) _scManager.SelectSmartCard(readerIndex);
                return _scManager;
            }
            try
            {
                // ESSmart is initialised only so ListReaders can run; the finally block destroys
                // it again, including around the recursive calls.
                ESSmart.Init();
                // Example: a manager built with 2 readers meets 2 readers now and keeps its
                // session; 3 readers rebuild it. Fewer readers also keep the manager.
                if (_scManager.GetSlotCount() >= ESSmart.ListReaders().Length)
                {
                    // Switching reader reopens a session on the new one; keeping the same reader
                    // reuses the existing session once its card's serial is the one selected.
                    string serialNumberStr;
                    try
                    {
                        if (readerIndex != _scManager.GetReaderIndex())
                            _scManager.SelectSmartCard(readerIndex);
                        serialNumberStr = StringUtil.ToString(_scManager.GetBasicSmartCard().getSerial());
                    }
                    catch (SmartCardException)
                    {
                        Logger.Debug("Card removed");
                        Reset();
                        return GetInstance(readerIndex);
                    }
                    // After a new selection SelectSmartCard has just stored this same serial; on
                    // the same reader a swapped card gives another one.
                    if (!_scManager.GetSelectedSerialNumber().Equals(serialNumberStr))
                    {
                        Logger.Debug("Serial number changed. New card is placed to system");
                        Reset();
                        return GetInstance(readerIndex);
                    }
                    return _scManager;
                }
                else
                {
                    Logger.Debug("New card pluged in to system");
                    Reset();
                    return GetInstance(readerIndex);
                }
            }
            catch (SmartCardException)
            {
                // Any SmartCardException, including one from ListReaders, drops the manager before
                // rethrowing. An out-of-range readerIndex throws IndexOutOfRangeException, which
                // is not caught here.
                Reset();
                throw;
            }
            finally
            {
                ESSmart.Destroy();
            }
        }

        /// <param name="pfxFile">pfx file path</param>
        /// <param name="pfxPass">password of pfx file</param>
		/// <param name="algoritm">requested algo</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static PfxSigner GetPfxSigner(string pfxFile, string pfxPass, string algoritm)
        {
            // Maps a digest name to the RSA signature algorithm with that digest and builds a
            // signer from the PFX file; a name matching none of the four leaves null.
            PfxSigner signer = null;
            if (algoritm.Equals(DigestAlg.SHA224.getName()))
            {
                signer = new PfxSigner(SignatureAlg.RSA_SHA224.getName(), pfxFile, pfxPass);
            }
            else if (algoritm.Equals(DigestAlg.SHA256.getName()))
            {
                signer = new PfxSigner(SignatureAlg.RSA_SHA256.getName(), pfxFile, pfxPass);
            }
            else if (algoritm.Equals(DigestAlg.SHA384.getName()))
            {
                signer = new PfxSigner(SignatureAlg.RSA_SHA384.getName(), pfxFile, pfxPass);
            }
            else if (algoritm.Equals(DigestAlg.SHA512.getName()))
            {
                signer = new PfxSigner(SignatureAlg.RSA_SHA512.getName(), pfxFile, pfxPass);
            }
            return signer;
        }

		/// <summary>
		/// Gets index of selected reader
        /// </summary>
        private int GetReaderIndex()
        {
            return _readerIndex;
        }

		/// <summary>
		/// Gets serial number of selected card 
        /// </summary>
        private string GetSelectedSerialNumber()
        {
            return _serialNumber;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public ECertificate GetSignatureCertificate(int index)
        {
            return _smartCard.GetCertificate(index);
        }

        /// <summary>
        /// Needs a reader already selected, so that _baseSmartCard holds a session.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public BaseSigner GetSigner(string aCardPin, ECertificate aCert, string algoritm)
        {
            // Reuses the cached signer for the same aCert when its algorithm string contains the
            // digest name without hyphens, e.g. "SHA-256" becomes "SHA256".
            if (!Equals(aCert, _signerCertificate))
            {
                Signer = null;
                _signerCertificate = aCert;
            }
            if (Signer != null && Signer.getSignatureAlgorithmStr().Contains(algoritm.Replace("-", "")))
                return Signer;
            // Login happens before the algorithm is matched, so an unmatched name still logs in
            // and then returns null.
            _baseSmartCard.login(aCardPin);
            if (algoritm.Equals(DigestAlg.SHA224.getName()))
            {
                Signer = _baseSmartCard.getSigner(aCert, Algorithms.SIGNATURE_RSA_SHA224);
            }
            else if (algoritm.Equals(DigestAlg.SHA256.getName()))
            {
                Signer = _baseSmartCard.getSigner(aCert, Algorithms.SIGNATURE_RSA_SHA256);
            }
            else if (algoritm.Equals(DigestAlg.SHA384.getName()))
            {
                Signer = _baseSmartCard.getSigner(aCert, Algorithms.SIGNATURE_RSA_SHA384);
            }
            else if (algoritm.Equals(DigestAlg.SHA512.getName()))
            {
                Signer = _baseSmartCard.getSigner(aCert, Algorithms.SIGNATURE_RSA_SHA512);
            }
            return Signer;
        }

		/// <summary>
		/// Gets count of slots
        /// </summary>
        private int GetSlotCount()
        {
            return _slotCount;
        }

        /// <summary>
        /// Gets smartcards
        /// </summary>
        public SmartCardInfo[] GetSmartCards()
        {
            return _smartCards;
        }

		/// <summary>
		/// Signer is cleared even when logout fails, so the next GetSigner logs in again.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
        public void Logout()
        {
            try
            {
                _baseSmartCard.logout();
            }
            catch (Exception)
            {
                //Ignore
            }
            finally
            {
                Signer = null;
            }
        }

        /// <summary>
        /// Resets SCManager, closing its card session.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Reset()
        {
            if (_scManager != null) _scManager.Destroy();
            _scManager = null;
        }

        /// <summary>
        /// Returns a copy of the selected reader's certificates and needs a reader selected first.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public ECertificate[] SelectSmartCard()
        {
            return _smartCard.GetCertificates();
        }

        /// <summary>
        /// index must fall inside _smartCards. The serial stored here is what GetInstance later
        /// compares with the card's live serial.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void SelectSmartCard(int index)
        {
            // The previous lasting session is closed only when a reader was selected before.
            if (_baseSmartCard != null && _smartCard != null)
            {
                _baseSmartCard.closeSession();
            }
            // The cached signer belongs to the closed session.
            Signer = null;
            _smartCard = _smartCards[index];
            _baseSmartCard = new P11SmartCard(_smartCard.Type);
            _baseSmartCard.openSession(_smartCard.Slot);
            _serialNumber = StringUtil.ToString(_baseSmartCard.getSerial());
            // Updated only after the session has opened and the serial has been read.
            _readerIndex = index;
        }
    }


    /// <summary>
    /// Carries what the scan learnt about one reader: its name, slot, card type and kept
    /// certificates.
    /// </summary>
    public class SmartCardInfo
    {
        /// <summary>
        /// Created on the first AddCertificate; until then GetCertificates is empty and
        /// GetCertificate returns null.
        /// </summary>
        List<ECertificate> CertificateList { get; set; }
        /// <summary>
        /// Slot is passed to openSession, and Type is what P11SmartCard is built from.
        /// </summary>
        public long Slot { get; set; }
        public string TerminalName { get; set; }
        public CardType Type { get; set; }

        public void AddCertificate(ECertificate cert)
        {
            if (CertificateList == null)
            {
                CertificateList = new List<ECertificate>();
            }
            CertificateList.Add(cert);
        }

        public ECertificate GetCertificate(int index)
        {
            // Once the list holds anything, index is not bounds-checked.
            return CertificateList != null && CertificateList.Count != 0 ? CertificateList[index] : null;
        }

        public ECertificate[] GetCertificates()
        {
            // Returns a copy, so callers cannot change the stored list.
            return CertificateList != null ? CertificateList.ToArray() : new ECertificate[0];
        }

    }
}
