// Stand-in for the PAX terminal SDK: the card in the simulated terminal's reader, read from
// card.txt in the working directory (one key=value a line: track1, track2, pin, aid).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace com.pax.mposapi
{
    internal class Card
    {
        public string Track1, Track2, Aid;
        private readonly Queue<string> pins = new Queue<string>();

        /// <summary>The card now in the reader, or null; read afresh at each card read.</summary>
        public static Card Current;

        public static Card Insert()
        {
            Current = null;
            if (!File.Exists("card.txt"))
                return null;
            var card = new Card();
            foreach (string line in File.ReadAllLines("card.txt"))
            {
                int eq = line.IndexOf('=');
                if (eq < 0)
                    continue;
                string value = line.Substring(eq + 1);
                switch (line.Substring(0, eq).Trim())
                {
                    case "track1": card.Track1 = value; break;
                    case "track2": card.Track2 = value; break;
                    case "aid": card.Aid = value; break;
                    case "pin":
                        foreach (string pin in value.Split(',').Where(p => p.Trim() != ""))
                            card.pins.Enqueue(pin.Trim());
                        break;
                }
            }
            return Current = card;
        }

        public bool HasTracks => Track1 != null || Track2 != null;

        /// <summary>The PIN the cardholder types at the next prompt; null when none is entered.</summary>
        public string NextPin() => pins.Count > 0 ? pins.Dequeue() : null;

        public string Pan => Track2 != null ? Track2.Split('=')[0] : Track1.Substring(1).Split('^')[0];

        public string Name => Track1?.Split('^')[1];

        /// <summary>YYMM, from track 2 after '=', or from the third field of track 1.</summary>
        public string Expiry => (Track2 != null ? Track2.Split('=')[1] : Track1.Split('^')[2]).Substring(0, 4);

        /// <summary>ISO 9564 format 0: the PIN field XOR the PAN field (rightmost 12 digits but the check digit).</summary>
        public static byte[] PinBlock(string pin, string pan)
        {
            string pinField = ("0" + pin.Length.ToString("X") + pin).PadRight(16, 'F');
            string digits = pan.Substring(0, pan.Length - 1).PadLeft(12, '0');
            string panField = "0000" + digits.Substring(digits.Length - 12);
            byte[] a = Convert.FromHexString(pinField), b = Convert.FromHexString(panField);
            for (int i = 0; i < 8; i++)
                a[i] ^= b[i];
            return a;
        }
    }
}
