using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.Xml;
using System.Xml;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11;
using Xunit;

namespace dalnoRix.SELTATIA.Tests
{
    [Collection("cards")]
    public class ProSignerTests
    {
        /// <summary>
        /// Begins behind the licence: the ProSigner without its constructor, with the fields that it fills.
        /// </summary>
        private static ProSigner BehindLicence()
        {
            var signer = (ProSigner)RuntimeHelpers.GetUninitializedObject(typeof(ProSigner));
            void Set(string field, object value) =>
                typeof(ProSigner).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(signer, value);
            Set("basePath", AppContext.BaseDirectory);
            Set("currentPinCode", "");
            Set("Terminals", new List<Terminal>());
            Set("smartCardList", new Dictionary<int, P11SmartCard>());
            Set("smartCardCertList", new Dictionary<int, List<ECertificate>>());
            return signer.ReadTerminals2();
        }

        private static void SetInstance(ProSigner signer) => typeof(ProSigner)
            .GetField("mInstance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, signer);

        [Fact]
        public void LicenceIsRefused()
        {
            Pki.UseCards(Pki.Cards);

            Assert.Throws<InvalidOperationException>(() => ProSigner.GetInstance(Pki.Licenced));
        }

        [Fact]
        public void ReadsSignatureCertificatesFirstAndRereadsWithPinWithoutDoubling()
        {
            Pki.UseCards(Pki.Cards);
            var signer = BehindLicence();
            var expected = new[]
            {
                "11111111111 - Ali", "2222222222 - Firma", "33333333333 - Veli", "44444444444 - Eski", "55555555555 - Düz"
            };

            Assert.Equal(expected, signer.TerminalList().Select(t => t.DisplayName));
            Assert.Equal(Pki.Firma.NotAfter.ToString(), signer.TerminalList()[1].EndDate);
            var card = signer.GetBasicSmartCard();
            signer.SetPinCode(Pki.Pin).ReadTerminals2();
            Assert.Throws<SmartCardException>(() => card.getSerial());
            Assert.Equal(expected, signer.TerminalList().Select(t => t.DisplayName));
            Assert.Equal(new[] { 0, 1, 2, 3 }, signer.GetCertificates().Keys);
        }

        [Fact]
        public void FindsCertificateByTaxNumberAndChecksItsValidity()
        {
            Pki.UseCards(Pki.Cards);
            var signer = BehindLicence();

            Assert.Equal(1, signer.GetCertIndex("2222222222"));
            Assert.True(signer.CheckValidCert(1));
        }

        [Fact]
        public void UnknownTaxNumberOutOfRangeAndExpiredAreNotValid()
        {
            Pki.UseCards(Pki.Cards);
            var signer = BehindLicence();

            Assert.Equal(-1, signer.GetCertIndex("999"));
            Assert.False(signer.CheckValidCert(-1));
            Assert.False(signer.CheckValidCert(signer.TerminalCount()));
            Assert.False(signer.CheckValidCert(signer.GetCertIndex("44444444444")));
        }

        [Fact]
        public void CounterSignsWithTheChosenCard()
        {
            var cards = Pki.Temp();
            Pki.Card(Path.Combine(cards, "Reader0"), Pki.Expired, Pki.Ali);
            Pki.Card(Path.Combine(cards, "Reader1"), Pki.Firma);
            Pki.UseCards(cards);
            var signer = BehindLicence().SetPinCode(Pki.Pin).ReadTerminals2();
            var terminals = signer.TerminalList().ToList();

            var path = Path.Combine(Pki.Temp(), "imzali.xml");
            var index = signer.GetCertIndex("2222222222");
            File.WriteAllBytes(path, Convert.FromBase64String(signer.SignFile(index, Pki.SignedXml(Pki.Ali, true), Pki.Pin)));

            Assert.Equal(terminals, signer.TerminalList());
            var (valid, report) = VerifyService.VerifyXML(path);
            Assert.True(valid, report);
            var document = new XmlDocument { PreserveWhitespace = true };
            document.Load(path);
            var signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Cast<XmlElement>().ToList();
            Assert.Equal(new[] { "Signature_1", "Counter_Signature_1" }, signatures.Select(s => s.GetAttribute("Id")));
            Assert.Equal("Counter_SignedInfo_1", signatures[1]["SignedInfo", SignedXml.XmlDsigNamespaceUrl].GetAttribute("Id"));
            Assert.Equal("Tedarikçi", signatures[1].GetElementsByTagName("ClaimedRole", Pki.Xades)[0].InnerText);
            Assert.Contains(Convert.ToBase64String(Pki.Firma.RawData), signatures[1].InnerXml);
            foreach (var signature in signatures)
            {
                var signedXml = new SignedXml(signature);
                signedXml.LoadXml(signature);
                Assert.True(signedXml.CheckSignature());
            }
        }

        [Fact]
        public void SignFileWithWrongPinThrows()
        {
            Pki.UseCards(Pki.Cards);

            Assert.Throws<SmartCardException>(() => BehindLicence().SignFile(1, Pki.SignedXml(Pki.Ali, true), "0000"));
        }

        [Fact]
        public void GetInstanceIsReusedUntilAReaderIsAddedOrTheCardSwapped()
        {
            var cards = Pki.Temp();
            Pki.Card(Path.Combine(cards, "Reader0"), Pki.Ali);
            Pki.UseCards(cards);
            var signer = BehindLicence();
            SetInstance(signer);

            Assert.Same(signer, ProSigner.GetInstance(Pki.Licenced));
            Pki.Card(Path.Combine(cards, "Reader1"), Pki.Firma);
            Assert.Throws<InvalidOperationException>(() => ProSigner.GetInstance(Pki.Licenced));

            Directory.Delete(Path.Combine(cards, "Reader1"), true);
            signer = BehindLicence();
            SetInstance(signer);
            Assert.Same(signer, ProSigner.GetInstance(Pki.Licenced));
            Directory.Delete(Path.Combine(cards, "Reader0"), true);
            Pki.Card(Path.Combine(cards, "Reader0"), Pki.Firma);
            Assert.Throws<InvalidOperationException>(() => ProSigner.GetInstance(Pki.Licenced));

            signer = BehindLicence();
            SetInstance(signer);
            ProSigner.Reset();
            Assert.Throws<SmartCardException>(() => signer.GetBasicSmartCard().getSerial());
            Assert.Throws<InvalidOperationException>(() => ProSigner.GetInstance(Pki.Licenced));

            Directory.Delete(Path.Combine(cards, "Reader0"), true);
            SetInstance(BehindLicence());
            Assert.Throws<InvalidOperationException>(() => ProSigner.GetInstance(Pki.Licenced));
        }
    }
}
