/*
 * Checks the Verifone helpers that work without a terminal: key check values, hex and BCD packing,
 * LRC checking and the daily log file. Each test first calls Plug with an empty device name, then
 * works on the returned object, or on a Logger alone.
 */
using System;
using System.IO;
using Xunit;
using static ZenroTra.Tests.Device;

namespace ZenroTra.Tests
{
    public class DeviceFreeTests
    {
        [Fact]
        public void KeyCheckValueOfAHexKey()
        {
            Verifone v = Plug("");
            // The check value of Key is compared as six hex characters.
            Assert.Equal("08D7B4", v.Generate_KCV(v.GetByte(Key)));
        }

        [Fact]
        public void KeyCheckValueOfAWeakKeyIsRefused()
        {
            Verifone v = Plug("");
            // Both 16-digit halves of this key are the same, and Generate_KCV answers the bare
            // word "Error" for it instead of a check value.
            Assert.Equal("Error", v.Generate_KCV(v.GetByte("0123456789ABCDEF0123456789ABCDEF")));
        }

        [Fact]
        public void GetByteDropsAnOddDigitAndRefusesNonHex()
        {
            Verifone v = Plug("");
            // Five digits give two bytes: the unpaired last digit is dropped, not padded.
            Assert.Equal(new byte[] { 0x0A, 0x1B }, v.GetByte("0A1B2"));
            // A single non-hex character makes the whole result null, not a partial array.
            Assert.Null(v.GetByte("0G"));
        }

        [Fact]
        public void BcdPacksDigitsWithDAndEqualsInFirstPlace()
        {
            Verifone v = Plug("");
            int n = 0;
            // n receives the length of the packed array: four bytes for this nine-character
            // string, and one for "4A", whose letter is kept as the nibble A.
            Assert.Equal(new byte[] { 0x41, 0x11, 0xD1, 0x62 }, v.BCDConvertion("4111D1=25", ref n));
            Assert.Equal(4, n);
            Assert.Equal(new byte[] { 0x4A }, v.BCDConvertion("4A", ref n));
            Assert.Equal(1, n);
        }

        [Fact]
        public void CheckLrcOfAFrameAndOfOneTooShort()
        {
            Verifone v = Plug("");
            // A frame running from STX through ETX with its check characters after it answers the
            // string "1". A frame too short to hold a check answers "0", not an exception.
            Assert.Equal("1", v.checkLRC("\u00020705002" + "1A\u0003A0"));
            Assert.Equal("0", v.checkLRC("\u0002X"));
        }

        [Fact]
        public void CreateLogFileWritesTheDaysLog()
        {
            Plug("");
            // As in a process where no Verifone has configured log4net yet.
            log4net.LogManager.ResetConfiguration();
            // The Guid keeps lines from earlier runs on the same day out of the count.
            string message = "test line " + Guid.NewGuid();
            new Logger().CreateLogFile(message);
            int appenders = log4net.LogManager.GetRepository().GetAppenders().Length;
            new Logger().CreateLogFile(message);
            // The appender count after the first call is the baseline, so the second call must not
            // attach another appender.
            Assert.Equal(appenders, log4net.LogManager.GetRepository().GetAppenders().Length);
            string path = "C:/OBDAVIOKioskPinpad/Dll_Logs/OBDAVIOKioskPinpad_" + DateTime.Now.ToString("ddMMyyyy") + ".log";
            // FileShare.ReadWrite lets the log be read while the logger may still hold it open for
            // writing.
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            // Splitting on the prefixed message and subtracting one counts how often it appears:
            // exactly twice, once per call.
            Assert.Equal(2, reader.ReadToEnd().Split(": DLL V.4.8:" + message).Length - 1);
        }
    }
}
