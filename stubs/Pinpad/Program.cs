// Stand-in for a serial pinpad (Castles, Verifone VX 805/520, Sagem), a plain simulated device.
// Started with a port name (e.g. COM9), it opens a pseudo-terminal, links that name in the working
// directory to the terminal, and answers the library's framed requests until it is stopped:
// STX, id, type, length, data, ETX in; STX, id, type, three-digit length, payload, ETX and one
// check character out. A payload is 1 and the result, or 0 and a three-digit code. The card is
// the one in card.txt in the working directory, read afresh at each card read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

static class Pinpad
{
    const char STX = '\x02', ETX = '\x03';
    const string Serial = "CP713042", Model = "MP200", Version = "MP200-2.4.1";
    const string NoCard = "0104", NoPin = "0106", Refused = "0102";
    static readonly Dictionary<string, string> keys = new Dictionary<string, string>();

    [DllImport("libc.so.6", SetLastError = true)]
    static extern int openpty(out int master, out int slave, byte[] name, IntPtr termios, IntPtr winsize);
    [DllImport("libc.so.6")]
    static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc.so.6")]
    static extern void cfmakeraw(byte[] termios);
    [DllImport("libc.so.6")]
    static extern int tcsetattr(int fd, int actions, byte[] termios);
    [DllImport("libc.so.6", SetLastError = true)]
    static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc.so.6", SetLastError = true)]
    static extern nint write(int fd, byte[] buffer, nint count);

    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Pinpad COM9");
            return 2;
        }
        byte[] name = new byte[256];
        if (openpty(out int master, out int slave, name, IntPtr.Zero, IntPtr.Zero) != 0)
        {
            Console.Error.WriteLine("openpty failed: " + Marshal.GetLastWin32Error());
            return 1;
        }
        byte[] termios = new byte[256];
        tcgetattr(slave, termios);
        cfmakeraw(termios);
        tcsetattr(slave, 0, termios);
        string link = args[0], slavePath = Encoding.ASCII.GetString(name).TrimEnd('\0');
        File.Delete(link);
        File.CreateSymbolicLink(link, slavePath);
        AppDomain.CurrentDomain.ProcessExit += (s, e) => File.Delete(link);
        Console.WriteLine("Pinpad on " + link + " -> " + slavePath);

        var pending = new StringBuilder();
        byte[] buffer = new byte[4096];
        while (true)
        {
            nint n = read(master, buffer, buffer.Length);
            if (n <= 0)
                return 1;
            pending.Append(Encoding.ASCII.GetString(buffer, 0, (int)n));
            string text = pending.ToString();
            int start, end;
            while ((start = text.IndexOf(STX)) >= 0 && (end = text.IndexOf(ETX, start)) >= 0)
            {
                string reply = Answer(text.Substring(start + 1, end - start - 1));
                if (reply != null)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(reply);
                    write(master, bytes, bytes.Length);
                }
                text = text.Substring(end + 1);
            }
            pending.Clear().Append(text);
        }
    }

    /// <summary>Answers one frame body (id, type, length, data), or null for a frame too short to answer.</summary>
    static string Answer(string frame)
    {
        if (frame.Length < 7)
            return null;
        string id = frame.Substring(0, 2), type = frame.Substring(2, 2);
        string data = frame.Substring(type == "13" ? 8 : 7);
        string payload;
        try
        {
            payload = Payload(type, data);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Pinpad: " + e.Message);
            payload = Refused;
        }
        // The length of a good cash reply counts only the fields after its result code.
        string counted = type == "13" && payload.StartsWith("1|") ? payload.Substring(2) : payload;
        string body = id + type + counted.Length.ToString("000") + payload + ETX;
        return STX + body + (char)body.Aggregate(0, (lrc, c) => lrc ^ c);
    }

    static string Payload(string type, string data)
    {
        string[] fields = data.Split('|');
        bool cardRead = type == "02" || type == "09" || type == "10" || (type == "08" && fields.Length == 3 && int.TryParse(fields[0], out _));
        switch (type)
        {
            case "01": return "1|" + Version;
            case "04":
            case "05": return "1";
            case "06":
                keys[data.Substring(0, 1)] = data.Substring(1);
                return "1";
            case "07": return "1|" + Serial + "|" + Serial + "|" + Model;
            case "03":
                var (pinCard, pin) = ReadCard();
                if (pinCard == null || pin == null)
                    return pinCard == null ? NoCard : NoPin;
                return "1|" + EncryptedPinBlock(pin, fields[0], fields.Length > 1 ? fields[1] : "#");
            case "08" when !cardRead: return "1|" + GenerateKeyPair(data);
            case "11":
                foreach (string line in fields.Skip(1))
                    Console.WriteLine(line);
                return "1";
            case "13": return Cash(fields);
        }
        if (!cardRead)
            return Refused;
        var (card, cardPin) = ReadCard();
        if (card == null || cardPin == null)
            return card == null ? NoCard : NoPin;
        int mode = int.Parse(fields[0]);
        string pan = card["track2"].Split('=')[0];
        if (mode == 1 || mode == 3)
            pan = pan.Substring(0, 6) + new string('X', pan.Length - 10) + pan.Substring(pan.Length - 4);
        string name = card["track1"].Split('^')[1];
        return "1|GET|" + pan + "|" + card["track2"].Split('=')[1].Substring(0, 4) + "|" + card["track2"] + "|" + name + "|"
            + EncryptedPinBlock(cardPin, card["track2"].Split('=')[0], fields.Length > 1 ? fields[1] : "#") + "|" + Serial;
    }

    /// <summary>The card in card.txt and the PIN typed at the first prompt; (null, null) with no card.</summary>
    static (Dictionary<string, string>, string) ReadCard()
    {
        if (!File.Exists("card.txt"))
            return (null, null);
        var card = new Dictionary<string, string>();
        foreach (string line in File.ReadAllLines("card.txt"))
            if (line.IndexOf('=') > 0)
                card[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1);
        if (!card.ContainsKey("track1") || !card.ContainsKey("track2"))
            return (null, null);
        string pin = card.TryGetValue("pin", out string pins) ? pins.Split(',')[0].Trim() : "";
        return (card, pin == "" ? null : pin);
    }

    /// <summary>ISO 9564 format 0 PIN block, 3DES-encrypted under key when that is 32 hex digits.</summary>
    static string EncryptedPinBlock(string pin, string pan, string key)
    {
        string digits = pan.Substring(0, pan.Length - 1).PadLeft(12, '0');
        byte[] block = Convert.FromHexString(("0" + pin.Length.ToString("X") + pin).PadRight(16, 'F'));
        byte[] panField = Convert.FromHexString("0000" + digits.Substring(digits.Length - 12));
        for (int i = 0; i < 8; i++)
            block[i] ^= panField[i];
        if (key.Length == 32 && key.All(Uri.IsHexDigit))
        {
            using TripleDES des = TripleDES.Create();
            des.Key = Convert.FromHexString(key);
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            block = des.CreateEncryptor().TransformFinalBlock(block, 0, 8);
        }
        return Convert.ToHexString(block);
    }

    /// <summary>Generates a key pair and gives its public key (SubjectPublicKeyInfo, base64).</summary>
    static string GenerateKeyPair(string algorithm)
    {
        switch (algorithm)
        {
            case "RSA":
                using (RSA rsa = RSA.Create(2048))
                    return Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
            case "EC":
            case "ECC":
            case "ECDSA":
                using (ECDsa ec = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                    return Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo());
            default:
                throw new ArgumentException("Unknown algorithm " + algorithm);
        }
    }

    /// <summary>
    /// Cardless cash: e_mode|amount|certificate (PEM)|public key (hex)|. The fields of the reply are
    /// a transaction reference, the amount, the certificate's SHA-1 thumbprint, and the one-time
    /// cash code with e_mode and amount, RSA-OAEP-encrypted under the certificate's key (base64).
    /// </summary>
    static string Cash(string[] fields)
    {
        string eMode = fields[0], amount = fields[1];
        decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture);
        using X509Certificate2 cert = X509Certificate2.CreateFromPem(fields[2]);
        using RSA key = cert.GetRSAPublicKey();
        if (!string.Equals(Convert.ToHexString(cert.GetPublicKey()), fields[3], StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The public key does not match the certificate");
        string reference = RandomNumberGenerator.GetInt32(100000, 1000000).ToString() + RandomNumberGenerator.GetInt32(100000, 1000000);
        string code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("000000");
        byte[] secret = key.Encrypt(Encoding.ASCII.GetBytes(eMode + "|" + amount + "|" + code), RSAEncryptionPadding.OaepSHA1);
        return "1|" + reference + "|" + amount + "|" + cert.Thumbprint + "|" + Convert.ToBase64String(secret) + "|";
    }
}
