using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11;
using Xunit;

namespace dalnoRix.SELTATIA.Tests
{
    [Collection("cards")]
    public class SmartCardManagerTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("imzalanacak veri");

        [Fact]
        public void ScanListsEachReaderWithOnlyItsQualifiedOrMaliMuhurCertificates()
        {
            Pki.UseCards(Pki.Cards);

            var cards = SmartCardManager.GetInstance(-1).GetSmartCards();

            Assert.Equal(new[] { "Reader0", "Reader1", "Reader2", "Reader3" }, cards.Select(c => c.TerminalName));
            Assert.Equal(new long[] { 0, 1, 2, 3 }, cards.Select(c => c.Slot));
            Assert.Equal(Pki.Ali.RawData, cards[0].GetCertificates().Single().asX509Certificate2().RawData);
            Assert.Equal(Pki.Firma.RawData, cards[1].GetCertificates().Single().asX509Certificate2().RawData);
            Assert.Null(cards[2].GetCertificate(0));
            Assert.Equal(Pki.Expired.RawData, cards[3].GetCertificates().Single().asX509Certificate2().RawData);
        }

        [Fact]
        public void ScanWithoutReaderThrows()
        {
            Pki.UseCards(null);

            var e = Assert.Throws<SmartCardException>(() => SmartCardManager.GetInstance(-1));
            Assert.Equal("Bilgisayarınıza takılı akıllı kart okuyucu bulunamadı", e.Message);
        }

        [Fact]
        public void SelectedCardSignsWithItsPinAndLogsInAgainAfterLogout()
        {
            var cards = Pki.Temp();
            Pki.Card(Path.Combine(cards, "Reader0"), Pki.Ali, Pki.Expired);
            Pki.Card(Path.Combine(cards, "Reader1"), Pki.Firma);
            Pki.UseCards(cards);
            SmartCardManager.Reset();
            var first = SmartCardManager.GetInstance(0);
            first.GetSigner(Pki.Pin, first.GetSignatureCertificate(0), "SHA-256");
            Assert.True(Pki.Expired.GetRSAPublicKey().VerifyData(Data, first.GetSigner(Pki.Pin,
                first.GetSignatureCertificate(1), "SHA-256").sign(Data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            SmartCardManager.GetInstance(1);
            Assert.Throws<SmartCardException>(() =>
                SmartCardManager.GetInstance(0).GetSigner("0000", first.GetSignatureCertificate(1), "SHA-256"));

            var manager = SmartCardManager.GetInstance(1);
            var certificate = manager.GetSignatureCertificate(0);
            Assert.Equal(Pki.Firma.RawData, manager.SelectSmartCard().Single().asX509Certificate2().RawData);
            Assert.Throws<SmartCardException>(() => manager.GetSigner("0000", certificate, "SHA-256"));
            var signer = manager.GetSigner(Pki.Pin, certificate, "SHA-256");
            Assert.True(Pki.Firma.GetRSAPublicKey().VerifyData(Data, signer.sign(Data), HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1));
            manager.Logout();
            Assert.Throws<SmartCardException>(() => manager.GetSigner("0000", certificate, "SHA-512"));
            Directory.Delete(Path.Combine(cards, "Reader1"), true);
            Pki.Card(Path.Combine(cards, "Reader1"), Pki.Ali);
            var swapped = SmartCardManager.GetInstance(1);
            Assert.Equal(Pki.Ali.RawData, swapped.SelectSmartCard().Single().asX509Certificate2().RawData);
            swapped.Destroy();
            Assert.NotSame(swapped, SmartCardManager.GetInstance(1));
        }

        [Fact]
        public void PfxSignerSignsWithThePfxKeyAndUnknownDigestGivesNull()
        {
            var pfx = Path.Combine(Pki.Cards, "Reader1", "0.pfx");

            var signer = SmartCardManager.GetPfxSigner(pfx, Pki.Pin, "SHA-384");

            Assert.True(Pki.Firma.GetRSAPublicKey().VerifyData(Data, signer.sign(Data), HashAlgorithmName.SHA384,
                RSASignaturePadding.Pkcs1));
            Assert.Null(SmartCardManager.GetPfxSigner(pfx, Pki.Pin, "MD5"));
        }
    }
}
