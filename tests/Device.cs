using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;
using ZenroTra;

// The library shares the working directory's files (pnp.txt, card.txt, the port cache) and the
// serial port, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenroTra.Tests
{
    /// <summary>Puts a device in pnp.txt and the card of shared/JOBS.md in card.txt.</summary>
    static class Device
    {
        public const string Key = "0123456789ABCDEFFEDCBA9876543210";
        public const string Pan = "4111111111111111", ShortPan = "5555555555554444";
        public const string Track2 = "4111111111111111=25121010000000000000";
        public const string Name = "CARDHOLDER/TEST           ";
        /// <summary>ISO 9564 format 0 blocks of PINs 1234, 1111 and 2222 for Pan, worked by hand.</summary>
        public const string Block1234 = "041225EEEEEEEEEE", Block1111 = "041100EEEEEEEEEE", Block2222 = "042233EEEEEEEEEE";

        static Device()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            // log4net's console appenders, added at every call, write here.
            Console.SetOut(TextWriter.Null);
        }

        public static Verifone Plug(string pnpName, string pin = "1234", string aid = "A0000000031010")
        {
            File.WriteAllText("pnp.txt", pnpName + "\n");
            File.WriteAllText("card.txt", "track1=B4111111111111111^" + Name + "^2512101000000000000000000\n"
                + "track2=" + Track2 + "\n" + (pin == null ? "" : "pin=" + pin + "\n") + (aid == null ? "" : "aid=" + aid + "\n"));
            return new Verifone();
        }

        public static void RemoveCard() => File.Delete("card.txt");

        /// <summary>Puts in the reader another card, whose name and tracks are short.</summary>
        public static void InsertShortCard() =>
            File.WriteAllText("card.txt", "track1=B" + ShortPan + "^A/B^2512101\ntrack2=" + ShortPan + "=2512\npin=1234\n");

        public static string Decrypt(string block, string key)
        {
            using TripleDES des = TripleDES.Create();
            des.Key = Convert.FromHexString(key);
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            return Convert.ToHexString(des.CreateDecryptor().TransformFinalBlock(Convert.FromHexString(block), 0, 8));
        }
    }
}
