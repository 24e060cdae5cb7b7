/*
 * Holds one certificate's display data together with the card session it came from, since
 * ProSigner builds one per certificate; ToString gives the same "TaxNumber - Title" text as
 * DisplayName.
 */
using System.Collections.Generic;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11;

namespace dalnoRix.SELTATIA
{
    public class Terminal
    {
        public string Title { get; set; }
        public string TaxNumber { get; set; }
        public string SerialNumber { get; set; }
        public string CardType { get; set; }
        public string SlotID { get; set; }
        public string EndDate { get; set; }
        public string DisplayName { get; set; }
        public IBaseSmartCard Card { get; set; }
        public List<ECertificate> Certificates { get; set; }

        public override string ToString()
        {
            return TaxNumber + " - " + Title;
        }
    }
}
