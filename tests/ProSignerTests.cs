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
        [Fact]
        public void LicenceIsRefused()
        {
            Pki.UseCards(Pki.Cards);

            Assert.Throws<InvalidOperationException>(() => ProSigner.GetInstance(Pki.Licenced));
        }
    }
}
