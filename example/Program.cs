using System;
using dalnoRix.SELTATIA;

// Lists the card readers and their certificates, verifies the signed XML file named on the command line,
// and lists the terminals that ProSigner reads.
try
{
    foreach (var card in SmartCardManager.GetInstance(-1).GetSmartCards())
    {
        Console.WriteLine(card.TerminalName + " Slot: " + card.Slot + " Type: " + card.Type.getName());
        foreach (var certificate in card.GetCertificates())
            Console.WriteLine("  " + certificate.asX509Certificate2().Subject);
    }
}
catch (Exception e)
{
    Console.WriteLine("Kart okuyucu: " + e.Message);
}

if (args.Length > 0)
{
    var (valid, report) = VerifyService.VerifyXML(args[0]);
    Console.WriteLine("Doğrulama: " + valid);
    Console.WriteLine(report);
}

try
{
    foreach (var terminal in ProSigner.GetInstance(AppContext.BaseDirectory).TerminalList())
        Console.WriteLine(terminal.DisplayName);
}
catch (Exception e)
{
    Console.WriteLine("ProSigner: " + e.Message);
}
