/*
 * Checks the Sunyard pinpad path, which Plug picks for the name "HID-compliant device". It covers
 * version and details, loading each key type, card reads in modes 3 and 1, and the errors for a
 * wrong mode, a missing card or a bad key. Card reads take Key and Dpk as their two keys. They
 * return a masked PAN, track 2 as hex and the device serial as the last field.
 */
using System;
using System.Text;
using Xunit;
using static ZenroTra.Tests.Device;

namespace ZenroTra.Tests
{
    public class SunyardTests
    {
        /// <summary>
        /// Not the "HID-compliant mouse" that PaxTests uses to get no device.
        /// </summary>
        const string Sunyard = "HID-compliant device";
        const string Dpk = "FEDCBA98765432100123456789ABCDEF";

        [Fact]
        public void InitializeFindsThePinpad()
        {
            Assert.Equal("1", Plug(Sunyard).initialize());
        }

        [Fact]
        public void GetVersionKeepsTheFourDigits()
        {
            // The version field is exactly four digits.
            Assert.Matches(@"^1\|\d{4}\|4\.8$", Plug(Sunyard).getVersion());
        }

        [Fact]
        public void GetDetailsGivesTheSerialAsEightCharacters()
        {
            string[] reply = Plug(Sunyard).getDetails().Split('|');
            Assert.Equal(new[] { "1", reply[1], reply[1], reply[3] }, reply);
            // The serial is exactly eight characters.
            Assert.Equal(8, reply[1].Length);
            Assert.NotEmpty(reply[3]);
        }

        [Fact]
        public void SetTimeoutAnswersOneWithoutARequest()
        {
            Assert.Equal("1", Plug(Sunyard).setTimeout("30"));
        }

        [Fact]
        public void LoadKeyLoadsEachKeyType()
        {
            Verifone v = Plug(Sunyard);
            // Key types "0" to "3" are all accepted with the same key.
            foreach (string type in new[] { "0", "1", "2", "3" })
                Assert.Equal("1", v.loadKey(type, Key));
        }

        [Fact]
        public void GetCardInfoInModes3And1()
        {
            Verifone v = Plug(Sunyard);
            foreach (string mode in new[] { "3", "1" })
            {
                string[] reply = v.getCardInfo(mode, Key, Dpk).Split('|');
                // Both modes mask the PAN. Track 2 comes as hex of its ASCII bytes, and the PIN
                // field equals Block1234 without decryption.
                Assert.Equal(new[] { "1", "GET", "411111XXXXXX1111", "2512" }, reply[..4]);
                Assert.Equal(Track2, Encoding.ASCII.GetString(Convert.FromHexString(reply[4])));
                Assert.Equal(new[] { Name, Block1234 }, reply[5..7]);
                // Field 7 must equal the serial that getDetails reports.
                Assert.Equal(v.getDetails().Split('|')[1], reply[7]);
            }
        }

        [Fact]
        public void GetCardInfoRefusesMode0()
        {
            // Mode "0", which gives the PAN in clear on the other paths, is refused here with
            // -109.
            Assert.Equal("Error:-109", Plug(Sunyard).getCardInfo("0", "#", "#"));
        }

        [Fact]
        public void GetCardInfoWithNoCard()
        {
            Verifone v = Plug(Sunyard);
            RemoveCard();
            // A missing card gives -103 here, where PAX gives -108 and the serial pinpads give
            // -102.
            Assert.Equal("Error:-103", v.getCardInfo("1", "#", "#"));
        }

        [Fact]
        public void LoadKeyRefusesAKeyThatIsNot32HexDigits()
        {
            Verifone v = Plug(Sunyard);
            // Both 33 digits and a non-hex first digit give -105.
            Assert.Equal("Error:-105", v.loadKey("2", Key + "0"));
            Assert.Equal("Error:-105", v.loadKey("2", "Z" + Key.Substring(1)));
        }
    }
}
