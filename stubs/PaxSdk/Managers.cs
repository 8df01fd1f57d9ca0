// Stand-in for the PAX terminal SDK: a simulated terminal with the members the library calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using com.pax.mposapi.DataModel;
using com.pax.mposapi.model;

namespace com.pax.mposapi
{
    public class ConfigManager
    {
        private static readonly ConfigManager instance = new ConfigManager();
        internal (string commType, string usbPort) saved;

        public string commType;
        public string usbPort;

        public static ConfigManager getInstance() => instance;

        public void save()
        {
            saved = (commType, usbPort);
        }
    }

    public class BaseSystemManager
    {
        public void beep() { }

        public string readSN() => "1850012345";

        /// <summary>Terminal information; the first byte is the terminal model.</summary>
        public byte[] getTermInfo() => new byte[] { 0x23, 0x01, 0x01, 0x00 };
    }

    public class UIManager
    {
        public void scrCls() { }

        public void scrShowText(string text) { }
    }

    public class IccManager
    {
        /// <summary>The simulated terminal holds no chip card in its slot.</summary>
        public bool iccDetect(byte slot) => false;
    }

    public class PiccManager
    {
        public class PiccCardInfo { }
    }

    public class MagManager
    {
        public class TrackDataOutput
        {
            public byte[] track1;
            public byte[] track2;
        }

        public void magOpen() { }

        public void magReset() { }

        public void magClose() { }

        public bool magSwiped() => Card.Insert()?.HasTracks == true;

        public TrackDataOutput magRead(EncryptionMode mode, int keyIdx)
        {
            Card card = Card.Current;
            if (card == null || !card.HasTracks)
                throw new MagException(-1);
            return new TrackDataOutput
            {
                track1 = card.Track1 == null ? null : Encoding.ASCII.GetBytes(card.Track1),
                track2 = card.Track2 == null ? null : Encoding.ASCII.GetBytes(card.Track2),
            };
        }
    }

    public class PedManager
    {
        private static Dictionary<(byte, byte), byte[]> keys;
        private const byte PinKey = 3;
        private const string KeyFile = "ped.txt";

        /// <summary>
        /// The keys written to the PED, kept as a terminal keeps them between runs: in ped.txt in
        /// the working directory, a line per key (type, index, key as hex), read at first use.
        /// </summary>
        private static Dictionary<(byte, byte), byte[]> Keys()
        {
            if (keys == null)
            {
                keys = new Dictionary<(byte, byte), byte[]>();
                if (File.Exists(KeyFile))
                    foreach (string[] f in File.ReadAllLines(KeyFile).Select(l => l.Split(' ')).Where(f => f.Length == 3))
                        keys[(byte.Parse(f[0]), byte.Parse(f[1]))] = Convert.FromHexString(f[2]);
            }
            return keys;
        }

        public string pedGetVer() => "PED-V1.06";

        public void pedWriteKey(ST_KEY_INFO keyInfo, ST_KCV_INFO kcvInfo)
        {
            Keys()[(keyInfo.ucDstKeyType, keyInfo.ucDstKeyIdx)] = keyInfo.aucDstKeyValue.Take(keyInfo.iDstKeyLen).ToArray();
            File.WriteAllLines(KeyFile, keys.Select(k => k.Key.Item1 + " " + k.Key.Item2 + " " + Convert.ToHexString(k.Value)));
        }

        /// <summary>
        /// The card's next PIN entry as an ISO 9564 format 0 block for the PAN in dataIn,
        /// 3DES-encrypted under the PIN key at keyIdx. expPinLen lists the PIN lengths allowed.
        /// </summary>
        public byte[] pedGetPinBlock(byte keyIdx, string expPinLen, byte[] dataIn, byte mode, int timeoutMs)
        {
            if (!Keys().TryGetValue((PinKey, keyIdx), out byte[] key))
                throw new PedException("No PIN key at index " + keyIdx);
            string pin = Card.Current?.NextPin();
            if (pin == null)
                throw new PedException("No PIN entered");
            if (!expPinLen.Split(',').Contains(pin.Length.ToString()))
                throw new PedException("PIN length not allowed");
            using (TripleDES des = TripleDES.Create())
            {
                des.Key = key;
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.None;
                return des.CreateEncryptor().TransformFinalBlock(Card.PinBlock(pin, Encoding.ASCII.GetString(dataIn)), 0, 8);
            }
        }
    }

    public class PedException : Exception
    {
        public PedException(string message) : base(message) { }
    }

    public class MagException : Exception
    {
        public int exceptionCode;

        public MagException(int code) : base("Magnetic reader error " + code)
        {
            exceptionCode = code;
        }
    }

    public class EmvException : Exception
    {
        public EmvException(string message) : base(message) { }
    }
}
