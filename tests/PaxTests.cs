/*
 * Drives the PAX terminal path through a Verifone that Plug makes for the PAX device name. It
 * covers start-up, version and details, key loading, magnetic card reads, PIN change and EMV chip
 * reads. Replies are '|'-separated strings that start with "1" on success, or "Error:-NNN" codes
 * on failure. PIN blocks are checked by decrypting them under the same Key that was passed in. The
 * options given to Plug (the PIN entries or the card's application id) and the helpers
 * InsertShortCard and RemoveCard decide what the terminal reports.
 */
using System.IO;
using Xunit;
using static ZenroTra.Tests.Device;

namespace ZenroTra.Tests
{
    public class PaxTests
    {
        /// <summary>
        /// Plug is given this device name. NoDeviceInThePlugAndPlayList shows that an unmatched
        /// name leaves no device found.
        /// </summary>
        const string Pax = "PAX Serial Device (COM7)";

        [Fact]
        public void InitializeFindsTheTerminal()
        {
            Assert.Equal("1", Plug(Pax).initialize());
        }

        [Fact]
        public void GetVersionGivesThePedVersionAndTheLibraryVersion()
        {
            // Three fields: the status, a non-empty version from the terminal and the library's
            // own "4.8".
            string[] reply = Plug(Pax).getVersion().Split('|');
            Assert.Equal(3, reply.Length);
            Assert.Equal("1", reply[0]);
            Assert.NotEmpty(reply[1]);
            Assert.Equal("4.8", reply[2]);
        }

        [Fact]
        public void GetDetailsGivesTheSerialTwice()
        {
            string[] reply = Plug(Pax).getDetails().Split('|');
            // The serial fills fields 1 and 2, and the fourth field is always "1111" here.
            Assert.Equal(new[] { "1", reply[1], reply[1], "1111" }, reply);
            Assert.NotEmpty(reply[1]);
        }

        [Fact]
        public void SetTimeoutAnswersOneWithoutARequest()
        {
            Assert.Equal("1", Plug(Pax).setTimeout("30"));
        }

        [Fact]
        public void LoadKeyWritesTheMasterKey()
        {
            Assert.Equal("1", Plug(Pax).loadKey("0", Key));
        }

        [Fact]
        public void GetCardInfoReadsTheSwipeAndThePinUnderThePpk()
        {
            Verifone v = Plug(Pax);
            // Mode "0" returns the PAN in clear. The fields are status, GET, PAN, expiry, track 2,
            // the name cut to 25 characters, the PIN block and a last non-empty field.
            string[] clear = v.getCardInfo("0", Key, "#").Split('|');
            Assert.Equal(new[] { "1", "GET", Pan, "2512", Track2, Name.Substring(0, 25) }, clear[..6]);
            // The PIN block is encrypted under the key passed as the second argument, so
            // decrypting it with Key must give Block1234.
            Assert.Equal(Block1234, Decrypt(clear[6], Key));
            Assert.Equal(8, clear.Length);
            Assert.NotEmpty(clear[7]);

            string[] masked = v.getCardInfo("1", Key, "#").Split('|');
            // Mode "1" keeps the first six and last four digits and replaces the middle six with
            // X.
            Assert.Equal("411111XXXXXX1111", masked[2]);
            Assert.Equal(Block1234, Decrypt(masked[6], Key));

            // A card too short to read gives none of the previous card's data.
            InsertShortCard();
            Assert.Equal("Error:-102", v.getCardInfo("0", Key, "#"));
        }

        [Fact]
        public void ChangePinGivesTheOldAndTheConfirmedNewPinBlocks()
        {
            // The pin option lists the entries in the order they are typed: old PIN, new PIN,
            // confirmation.
            string[] reply = Plug(Pax, pin: "1111,2222,2222").ChangePin("0", Key, "#", "3").Split('|');
            Assert.Equal(new[] { "1", "GET", Pan, "2512", Track2, Name.Substring(0, 25) }, reply[..6]);
            // The reply has one more field than a card read: field 6 is the old PIN block and
            // field 7 the new one.
            Assert.Equal(Block1111, Decrypt(reply[6], Key));
            Assert.Equal(Block2222, Decrypt(reply[7], Key));
            Assert.Equal(9, reply.Length);
        }

        [Fact]
        public void ChangePinRefusesANewPinEqualToTheOldOneAndAWrongConfirmation()
        {
            // A new PIN equal to the old one ends after two entries with -107. A confirmation that
            // differs from the new PIN gives -108.
            Assert.Equal("Error:-107", Plug(Pax, pin: "1111,1111").ChangePin("0", Key, "#", "3"));
            Assert.Equal("Error:-108", Plug(Pax, pin: "1111,2222,3333").ChangePin("0", Key, "#", "3"));
        }

        [Fact]
        public void ChangePinWithNoCardSwipedFails()
        {
            Verifone v = Plug(Pax);
            RemoveCard();
            // Without a card, ChangePin gives -104, while getCardInfo without a card gives -108
            // further down.
            Assert.Equal("Error:-104", v.ChangePin("0", Key, "#", "3"));
        }

        [Fact]
        public void PaxEmvReadsTheChipWithoutAPin()
        {
            // With the second argument true, the reply ends after the name: six fields and no PIN
            // block.
            Assert.Equal("1|GET|" + Pan + "|2512|" + Track2 + "|" + Name, Plug(Pax).PAX_emv("0", true));
            // An application whose id is six bytes long.
            Assert.Equal("1|GET|" + Pan + "|2512|" + Track2 + "|" + Name, Plug(Pax, aid: "A00000002501").PAX_emv("0", true));
        }

        [Fact]
        public void PaxEmvTakesThePinAndMasksThePanInMode1()
        {
            Verifone v = Plug(Pax);
            // Key type "3" is loaded first, and the PIN block read below is decrypted with the
            // same Key.
            Assert.Equal("1", v.loadKey("3", Key));
            string[] reply = v.PAX_emv("1", false).Split('|');
            Assert.Equal("411111XXXXXX1111", reply[2]);
            Assert.Equal(Block1234, Decrypt(reply[6], Key));
        }

        [Fact]
        public void PaxEmvFailsWhenNoAddedApplicationIsOnTheCard()
        {
            // The card carries only this aid, none of the added applications matches it, and
            // PAX_emv gives -106.
            Assert.Equal("Error:-106", Plug(Pax, aid: "A0000000651010").PAX_emv("0", true));
        }

        [Fact]
        public void LoadKeyRefusesAKeyThatIsNot32HexDigits()
        {
            Verifone v = Plug(Pax);
            // Both 31 digits and a non-hex first digit are refused with -105.
            Assert.Equal("Error:-105", v.loadKey("0", Key.Substring(1)));
            Assert.Equal("Error:-105", v.loadKey("0", "G" + Key.Substring(1)));
        }

        [Fact]
        public void GetCardInfoRefusesMode5()
        {
            // Mode "5" gives -108.
            Assert.Equal("Error:-108", Plug(Pax).getCardInfo("5", Key, "#"));
        }

        [Fact]
        public void APinReadWhereTheCardholderEntersNoneFails()
        {
            // pin: null means the cardholder enters nothing. The read fails with -106, the same
            // code as a missing EMV application.
            Assert.Equal("Error:-106", Plug(Pax, pin: null).getCardInfo("0", Key, "#"));
        }

        [Fact]
        public void GetCardInfoWithNoCardTimesOut()
        {
            Verifone v = Plug(Pax);
            RemoveCard();
            // -108 also stands for an unsupported mode, a failed confirmation and no device, so
            // the code alone does not give the cause.
            Assert.Equal("Error:-108", v.getCardInfo("0", Key, "#"));
        }

        [Fact]
        public void NoDeviceInThePlugAndPlayList()
        {
            // An unmatched device name: initialize gives -100, a card read -108 and key loading
            // -105.
            Verifone v = Plug("HID-compliant mouse");
            Assert.Equal("Error:-100", v.initialize());
            Assert.Equal("Error:-108", v.getCardInfo("0", "#", "#"));
            Assert.Equal("Error:-105", v.loadKey("0", Key));
        }
    }
}
