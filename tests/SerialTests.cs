/*
 * Runs the serial pinpad path against a Pinpad.dll process on COM9. One Pinpad fixture starts that
 * process for the whole class and kills it at the end. The device name passed to Plug picks the
 * pinpad (Castles, Verifone VX 805 or Sagem). Replies are checked field by field: PIN blocks by
 * decryption under Key, and the cash message by RSA decryption with a test certificate's private
 * key. Receipt printing is checked through the lines the process prints. The tests share the COM9
 * file, the certificate path and the C:/OBDAVIOKioskPinpad folder on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;
using static ZenroTra.Tests.Device;

namespace ZenroTra.Tests
{
    /// <summary>The serial pinpad stand-in, started as the README says, on COM9 in the working directory.</summary>
    public sealed class Pinpad : IDisposable
    {
        /// <summary>
        /// The dotnet process running Pinpad.dll. It lives until Dispose.
        /// </summary>
        readonly Process process;
        /// <summary>
        /// Lines the process wrote to standard output, in order. They are added from an output
        /// thread, so readers lock the list as the handler does.
        /// </summary>
        public readonly List<string> Printed = new List<string>();

        public Pinpad()
        {
            Plug("");
            // COM9 is removed first so the wait below ends only when the new process has created
            // it again. File.Delete does nothing if the file is absent.
            File.Delete("COM9");
            process = Process.Start(new ProcessStartInfo("dotnet", "Pinpad.dll COM9") { RedirectStandardOutput = true });
            // OutputDataReceived gives null once the output ends, and that value is not recorded.
            process.OutputDataReceived += (s, e) => { lock (Printed) if (e.Data != null) Printed.Add(e.Data); };
            process.BeginOutputReadLine();
            // Waits at most 100 times 100 ms, ten seconds, for COM9 to appear, and goes on without
            // failing if it never does.
            for (int i = 0; i < 100 && !File.Exists("COM9"); i++)
                Thread.Sleep(100);
        }

        public void Dispose()
        {
            process.Kill();
            // WaitForExit makes Dispose return only after the process has ended.
            process.WaitForExit();
        }
    }

    /// <summary>
    /// xUnit builds one Pinpad for all tests in this class and disposes it after the last one, so
    /// every test talks to the same process.
    /// </summary>
    public class SerialTests : IClassFixture<Pinpad>
    {
        const string Castles = "Castles Pinpad (COM9)";
        /// <summary>
        /// talderexCash reads the certificate from this path. The tests below write it and delete
        /// it.
        /// </summary>
        const string Certificate = "C:/OBDAVIO/Verifone_Setup_V4.8/TALDEREX.CRT";
        readonly Pinpad pinpad;

        public SerialTests(Pinpad pinpad)
        {
            this.pinpad = pinpad;
        }

        /// <summary>
        /// A card record has eight fields: the seven given here, in order, and a last one that only
        /// has to be non-empty.
        /// </summary>
        static void AssertCardRecord(string reply, string pan, string track2, string block)
        {
            string[] fields = reply.Split('|');
            Assert.Equal(new[] { "1", "GET", pan, "2512", track2, Name, block }, fields[..7]);
            Assert.Equal(8, fields.Length);
            Assert.NotEmpty(fields[7]);
        }

        [Fact]
        public void InitializeFindsThePinpad()
        {
            Assert.Equal("1", Plug(Castles).initialize());
        }

        [Fact]
        public void GetVersionGivesTheDeviceVersionAndTheLibraryVersion()
        {
            // Three fields: "1", a device version with no '|' in it, and the library's "4.8".
            Assert.Matches(@"^1\|[^|]+\|4\.8$", Plug(Castles).getVersion());
        }

        [Fact]
        public void GetDetailsGivesTheSerialTwiceAndTheModel()
        {
            string[] reply = Plug(Castles).getDetails().Split('|');
            // Fields 1 and 2 both hold the serial, and field 3 must be non-empty.
            Assert.Equal(new[] { "1", reply[1], reply[1], reply[3] }, reply);
            Assert.NotEmpty(reply[3]);
        }

        [Fact]
        public void SetTimeoutIsAccepted()
        {
            Assert.Equal("1", Plug(Castles).setTimeout("30"));
        }

        [Fact]
        public void PrintReceiptPrintsEachLine()
        {
            // The first argument is the line count, and the lines are joined with '|'.
            Assert.Equal("1", Plug(Castles).PrintReceipt("2", "TOTAL 100|THANK YOU"));
            // The printed lines arrive on another thread, so the test waits 200 ms and then
            // compares the last two under the same lock.
            Thread.Sleep(200);
            lock (pinpad.Printed)
                Assert.Equal(new[] { "TOTAL 100", "THANK YOU" }, pinpad.Printed.GetRange(pinpad.Printed.Count - 2, 2));
        }

        [Fact]
        public void GetCardInfoInModes0To2()
        {
            Verifone v = Plug(Castles);
            string[] encrypted = v.getCardInfo("0", Key, "#").Split('|');
            // When a key is given, the PIN block is encrypted under it. With "#" as the key, the
            // records below carry Block1234 as it is.
            Assert.Equal(Block1234, Decrypt(encrypted[6], Key));
            AssertCardRecord(v.getCardInfo("0", "#", "#"), Pan, Track2, Block1234);
            // Mode "1" masks the middle six PAN digits.
            AssertCardRecord(v.getCardInfo("1", "#", "#"), "411111XXXXXX1111", Track2, Block1234);
            // Mode "2" gives track 2 as Base64 of its UTF-8 bytes.
            AssertCardRecord(v.getCardInfo("2", "#", "#"), Pan, Convert.ToBase64String(Encoding.UTF8.GetBytes(Track2)), Block1234);
            // A record under 100 characters: its length starts with a zero.
            InsertShortCard();
            // The short card's track 2 is its PAN, "=" and the expiry, and its name is "A/B".
            Assert.StartsWith("1|GET|" + ShortPan + "|2512|" + ShortPan + "=2512|A/B|", v.getCardInfo("0", "#", "#"));
        }

        [Fact]
        public void SwipeCardGivesTheCardRecord()
        {
            AssertCardRecord(Plug(Castles).swipeCard("0", "#", "#"), Pan, Track2, Block1234);
        }

        [Fact]
        public void LoadKeyIsAccepted()
        {
            Assert.Equal("1", Plug(Castles).loadKey("0", Key));
        }

        [Fact]
        public void ChangePinForEachFlag()
        {
            Verifone v = Plug(Castles);
            // Every ChangePin flag gives the same eight-field record, with the PIN block as it is
            // when the key is "#".
            foreach (string flag in new[] { "0", "2", "3", "1" })
                AssertCardRecord(v.ChangePin("0", "#", "#", flag), Pan, Track2, Block1234);
            string base64 = v.ChangePin("2", "#", "#", "2");
            // In mode "2" the reply ends with an extra '|', which is trimmed before the record is
            // checked.
            Assert.EndsWith("|", base64);
            AssertCardRecord(base64.TrimEnd('|'), Pan, Convert.ToBase64String(Encoding.UTF8.GetBytes(Track2)), Block1234);
            InsertShortCard();
            Assert.StartsWith("1|GET|" + ShortPan + "|2512|" + ShortPan + "=2512|A/B|", v.ChangePin("0", "#", "#", "0"));
        }

        [Fact]
        public void GeneratePinBlockEncryptsUnderTheKey()
        {
            // The argument is the PAN and the key joined by '|'. The reply is "1" and the
            // encrypted block.
            string[] reply = Plug(Castles).generatePinBlock(Pan + "|" + Key).Split('|');
            Assert.Equal("1", reply[0]);
            Assert.Equal(Block1234, Decrypt(reply[1], Key));
        }

        [Fact]
        public void GenKeyPairGivesAnRsaPublicKey()
        {
            string[] reply = Plug(Castles).GenKeyPair("RSA").Split('|');
            Assert.Equal("1", reply[0]);
            using RSA rsa = RSA.Create();
            // Field 1 is Base64 of a SubjectPublicKeyInfo. Importing it must succeed and give a
            // 2048-bit key.
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(reply[1]), out _);
            Assert.Equal(2048, rsa.KeySize);
        }

        [Fact]
        public void TalderexCashSucceedsOnEveryTry()
        {
            Verifone v = Plug(Castles);
            using RSA key = RSA.Create(2048);
            using X509Certificate2 cert = new CertificateRequest("CN=Test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
            // Written as DER. File.WriteAllBytes does not create folders, so
            // C:/OBDAVIO/Verifone_Setup_V4.8 must already exist.
            File.WriteAllBytes(Certificate, cert.Export(X509ContentType.Cert));
            // Ten calls check that every try succeeds, not only the first.
            for (int i = 0; i < 10; i++)
            {
                string[] reply = v.talderexCash("", "100", "#").Split('|');
                // Field 2 echoes the amount, field 3 is the certificate's thumbprint and field 4
                // the encrypted message.
                Assert.Equal(new[] { "1", reply[1], "100", cert.Thumbprint, reply[4] }, reply);
                // Field 4 is decrypted with the certificate's private key using OAEP with SHA-1.
                // Its ASCII text must start with the amount between bars.
                string secret = Encoding.ASCII.GetString(key.Decrypt(Convert.FromBase64String(reply[4]), RSAEncryptionPadding.OaepSHA1));
                Assert.StartsWith("|100|", secret);
            }
        }

        [Fact]
        public void TalderexCashWithNoCertificate()
        {
            Verifone v = Plug(Castles);
            File.Delete(Certificate);
            // This error is written as capital ERROR followed by text, unlike the numeric Error
            // codes.
            Assert.Equal("ERROR:-Certificate Doesnot Exists", v.talderexCash("", "100", "#"));
        }

        [Fact]
        public void PrintReceiptRefusesBadReceipts()
        {
            Verifone v = Plug(Castles);
            // Line count "00" gives -101.
            Assert.Equal("Error:-101", v.PrintReceipt("00", "A"));
            // 21 lines (21 empty strings joined by 20 bars) give -200.
            Assert.Equal("Error:-200", v.PrintReceipt("21", string.Join("|", new string[21])));
            // A 41-character line gives -201, and a count of 3 for two lines gives -202.
            Assert.Equal("Error:-201", v.PrintReceipt("1", new string('A', 41)));
            Assert.Equal("Error:-202", v.PrintReceipt("3", "A|B"));
        }

        [Fact]
        public void GetCardInfoRefusesAShortPpkAndMode4()
        {
            Verifone v = Plug(Castles);
            // A PPK one digit short gives -108, and mode "4" gives -110.
            Assert.Equal("Error:-108", v.getCardInfo("0", Key.Substring(1), "#"));
            Assert.Equal("Error:-110", v.getCardInfo("4", "#", "#"));
        }

        [Fact]
        public void ACardReadWithNoCardFails()
        {
            Verifone v = Plug(Castles);
            RemoveCard();
            // Without a card this path answers -102, where PAX answers -108.
            Assert.Equal("Error:-102", v.getCardInfo("0", "#", "#"));
        }

        [Fact]
        public void GeneratePinBlockWithoutASeparator()
        {
            // Without the '|' between PAN and key, the reply is the bare "Error".
            Assert.Equal("Error", Plug(Castles).generatePinBlock(Pan));
        }

        [Fact]
        public void Vx805KeepsItsShortReplyWhole()
        {
            // The VX 805 name also leads to the same COM9 process.
            Verifone v = Plug("Verifone VX 805 (COM9)");
            Assert.Equal("1", v.initialize());
            AssertCardRecord(v.getCardInfo("0", "#", "#"), Pan, Track2, Block1234);
        }

        [Fact]
        public void SagemThroughTheCachedPort()
        {
            Verifone v = Plug("Sagem Telium");
            Directory.CreateDirectory("C:/OBDAVIOKioskPinpad");
            // The Sagem name holds no port, so COM9 is written to pinpad.inf before getVersion is
            // called. CreateDirectory does nothing if the folder already exists.
            File.WriteAllText("C:/OBDAVIOKioskPinpad/pinpad.inf", "COM9\n");
            Assert.Matches(@"^1\|[^|]+\|4\.8$", v.getVersion());
        }
    }
}
