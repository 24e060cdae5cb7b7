using System.IO;
using Xunit;

namespace dalnoRix.SELTATIA.Tests
{
    [Collection("cards")]
    public class VerifyServiceTests
    {
        [Fact]
        public void ValidEnvelopedXadesSignatureVerifies()
        {
            var (valid, report) = VerifyService.VerifyXML(Pki.SignedXml(Pki.Ali, true));

            Assert.True(valid, report);
        }

        [Fact]
        public void ChangedContentDoesNotVerify()
        {
            var path = Pki.SignedXml(Pki.Ali, true);
            File.WriteAllText(path, File.ReadAllText(path).Replace("100 TL", "900 TL"));

            Assert.False(VerifyService.VerifyXML(path).run);
        }

        [Fact]
        public void SignerWithoutTrustedChainDoesNotVerify()
        {
            var (valid, report) = VerifyService.VerifyXML(Pki.SignedXml(Pki.Untrusted, true));

            Assert.False(valid);
            Assert.Contains("Güvendiğiniz bir sertifika zinciri oluşturulamadı.", report);
        }

        [Fact]
        public void SignatureWithoutEnvelopedTransformDoesNotVerify()
        {
            var (valid, report) = VerifyService.VerifyXML(Pki.SignedXml(Pki.Ali, false));

            Assert.False(valid);
            Assert.Contains("İmzanın Enveloped yapıda olması gereklidir.", report);
        }
    }
}
