/*
 * Drives several kinds of card pinpad from a Windows kiosk and reports every outcome as a string
 * such as "1|...", "Error:-nnn" or "0". Most public methods first call readPortName, which scans
 * Plug and Play entities through WMI, sets devname and returns a COM port, "1" for the native-DLL
 * device, or "0" or null. That result picks one of three paths: the PAX SDK managers, the
 * CardPinAPI.dll entry points, or a serial protocol in which form_Req_Msg frames a typed request
 * and sendReq writes it and polls for the reply. Card reads leave their values in instance fields.
 * A port probe in readPortName can leave a reply in Sagem_resp, which initialize reuses.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.IO.Ports;
using System.Threading;
using System.Security.Cryptography;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using com.pax.mposapi;
using com.pax.mposapi.model;
using com.pax.mposapi.DataModel;
using log4net;
using log4net.Config;


namespace ZenroTra
{
    public class Verifone
    {
        /// <summary>
        /// Set to "4.8" by the constructor. It prefixes every log line and is appended as the last
        /// field of getVersion's success reply, e.g. "1|&lt;device version&gt;|4.8".
        /// </summary>
        private string dll_version;
        /// <summary>
        /// Holds the eight-character serial that getDetails and Func_getcardinfo derive from
        /// Sunyard_getDetails. Func_getcardinfo appends it as the last field of its reply, so when
        /// that call's own details request fails, the value left by an earlier call is the one
        /// appended.
        /// </summary>
        private string det_str;
        /// <summary>
        /// Scratch value for getVersion's native path: first the whole string from
        /// Sunyard_getVersion, then four characters cut from its third '-' field.
        /// </summary>
        private string ver_str;
        /// <summary>
        /// PAX SDK managers, created once in the constructor and reused by every PAX path. cfg is
        /// filled only by config_Pax. getVersion, initialize, getDetails, loadKey, pax_getcardinfo
        /// and pax_ChangePin call config_Pax before using the device; PAX_emv does not call it
        /// itself.
        /// </summary>
        BaseSystemManager baseSystem;
        UIManager ui;
        MagManager mag;
        IccManager icc;
        ConfigManager cfg;
        PedManager ped;
        /// <summary>
        /// Track results kept per read mode. track_clr holds hsmmode "0"/"2" reads (CLEAR),
        /// track_bcd holds "1" reads (SENCORD_ZONE) and track holds "3" reads (PEDECRYPT).
        /// pax_getcardinfo and pax_ChangePin overwrite them on each swipe.
        /// </summary>
        MagManager.TrackDataOutput track_clr;
        MagManager.TrackDataOutput track;
        MagManager.TrackDataOutput track_bcd;
        PiccManager.PiccCardInfo PiccCardInfo;

        /// <summary>
        /// Used by readPortName for the probe id. Next(1, 99) gives 1 to 98, padded to two digits
        /// when framed, e.g. 7 becomes "07". form_Req_Msg and talderexCash use GetRandom instead.
        /// </summary>
        static Random random = new Random();

        /// <summary>
        /// Frame delimiters. Every serial request is STX + body + ETX. Replies are read with STX at
        /// index 0, so offsets such as Substring(1, 2) for the echoed id count it.
        /// </summary>
        private const byte STX = 0x02;
        private const byte ETX = 0x03;


        Logger log;
        public string[] tracks;
        /// <summary>
        /// One-character result code from the last type "13" reply parsed by form_Req_Msg. "1"
        /// yields the length-prefixed data, "0" yields "0|" plus the reply, and anything else
        /// yields "Error:-102".
        /// </summary>
        string e_code;
        /// <summary>
        /// Card fields filled by pax_getcardinfo and pax_ChangePin: name (25 characters of track
        /// 1), expdt (4 characters), cardno, track2data and msk_pan. PAX_emv also writes msk_pan
        /// but keeps its other values in locals.
        /// </summary>
        string name;
        string expdt;
        string cardno;
        string track2data;
        string msk_pan;
        /// <summary>
        /// Reply captured when readPortName probes ports for a "Sagem" entity. It is "Error:-nnn"
        /// when the payload does not start with "1", and otherwise the three-digit length plus the
        /// payload, e.g. "0031AB". It is cleared at the start of each probe, and initialize reuses
        /// it when it is longer than 10 characters.
        /// </summary>
        string Sagem_resp;
        /// <summary>
        /// Accepts a non-empty string made only of hex digits (either case) and whitespace.
        /// Together with the separate 32-length checks, it admits keys of 32 hex characters; spaces
        /// also count toward the 32.
        /// </summary>
        Regex validate;
        string pinpadFolder;
        //-------------------------Code Specific to Sunyard Pinpad SDK-------------------------

        [DllImport("CardPinAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern Int32 Sunyard_initialize();

        /// <summary>
        /// Fills the caller's buffer with an ANSI string and returns 1 on success. getVersion
        /// passes a 100-byte block from AllocHGlobal and frees it on both outcomes.
        /// </summary>
        [DllImport("CardPinAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern Int32 Sunyard_getVersion(IntPtr version);

        /// <summary>
        /// Writes a '|'-separated ANSI string into a 30-byte buffer in the callers shown, and
        /// returns 1 on success. Field 1 is normalized to an eight-character serial; getDetails
        /// also returns field 2.
        /// </summary>
        [DllImport("CardPinAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern Int32 Sunyard_getDetails(IntPtr details);

        /// <summary>
        /// Fills finalOutputData with a '|'-separated card record. Func_getcardinfo passes timeout
        /// 30, secureType 1 for hsmmode "3" or 2 for "1", and a 200-byte buffer, then reads fields
        /// 2 to 6.
        /// </summary>
        [DllImport("CardPinAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern Int32 Sunyard_getCardInfo(Int32 timeout, Int32 secureType, IntPtr finalOutputData);


        /// <summary>
        /// Takes a key type and an ANSI key string from StringToHGlobalAnsi. Func_loadkey passes
        /// types 0 to 3; Func_getcardinfo passes 2 for DPK and 3 for PPK. Every caller treats only
        /// a return of 1 as success.
        /// </summary>
        [DllImport("CardPinAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern Int32 Sunyard_loadKey(Int32 keyType, IntPtr keyValue);

        [DllImport("CardPinAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern Int32 Sunyard_loadKeyFirstTime(Int32 keyType, IntPtr keyValue);

        //-------------------------Code Specific to Sunyard Pinpad SDK-------------------------
        public Verifone()
        {
            // Only managers and fixed settings are set up here. No device is touched until a
            // method calls readPortName or config_Pax.
            dll_version = "4.8";
            baseSystem = new BaseSystemManager();
            ui = new UIManager();
            mag = new MagManager();
            icc = new IccManager();
            ped = new PedManager();
            PiccCardInfo = new PiccManager.PiccCardInfo();
            log = new Logger();
            Sagem_resp = "";
            validate = new Regex("^[a-fA-F0-9\\s]+$");
            pinpadFolder = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar;

            // log4net is configured from the setup folder's app.config only while the repository
            // is still unconfigured, so later instances in the same process skip the file check. A
            // missing file makes the constructor throw FileLoadException, and no instance is
            // created.
            if (!log4net.LogManager.GetRepository().Configured)
            {
                FileInfo fi = new FileInfo(@"C:" + Path.DirectorySeparatorChar + "OBDAVIO" + Path.DirectorySeparatorChar + "Verifone_Setup_V4.8" + Path.DirectorySeparatorChar + "app.config");
                if (!fi.Exists)
                {
                    throw new FileLoadException(string.Format("The configuration file {0} does not exist", fi));
                }

                log4net.Config.XmlConfigurator.Configure(fi);
            }
        }

        /// <summary>
        /// Draws four bytes from the OS random generator and reduces them. C# '%' keeps the
        /// dividend's sign and Math.Abs folds negatives back. With max 99 and min 1, a raw 1000
        /// gives 1000 % 99 = 10, plus 1 = 11. A raw -250 gives -52, plus 1 = -51, so 51.
        /// </summary>
        private static int GetRandom(int min, int max)
        {
            using (var rng = new RNGCryptoServiceProvider())
            {
                var data = new byte[4];
                rng.GetBytes(data);
                var randomNumber = BitConverter.ToInt32(data, 0);
                return Math.Abs((randomNumber % max) + min);
            }
        }


        //=========================PAX Config==========
        public void config_Pax()
        {
            // Points the PAX SDK at the port readPortName finds, then checks the link with a beep
            // and a screen clear. Every exception is logged and swallowed, so callers carry on,
            // and a missing device shows up only in later SDK calls.
            BasicConfigurator.Configure();
            ILog log = LogManager.GetLogger(typeof(Verifone));

            try
            {
                string devname = null;
                // readPortName also deletes the pinpad log file and may rewrite pinpad.inf, so
                // each config_Pax call repeats the device scan.
                string PAX_PORT = readPortName(ref devname);

                cfg = ConfigManager.getInstance();

                // The COM name reported by WMI, e.g. "COM7", is stored as usbPort with commType
                // "usb". save() writes both through ConfigManager before the first device call.
                cfg.commType = "usb";


                // The non-short-circuit '&' still works for a null port, because '!=' between
                // strings compares values without dereferencing. "0" is readPortName's failure
                // value.
                if (!string.IsNullOrEmpty(PAX_PORT) & PAX_PORT != "0")
                {
                    cfg.usbPort = PAX_PORT;
                    cfg.save();

                    // These are the first SDK calls that talk to the device; a failure throws and
                    // lands in the catch blocks below.
                    baseSystem.beep();
                    ui.scrCls();

                    log.Info(": DLL V." + dll_version + @":config_Pax     :  INFO: PAX PORT: " + PAX_PORT);
                }
                else
                {
                    log.Error(": DLL V." + dll_version + @":config_Pax     :  ERR : Please Plug-in device");
                }


            }
            catch (System.ArgumentException ex1)
            {
                // Every handler logs at Info level and returns nothing, so the caller cannot tell
                // a failed configuration from a good one.
                log.Info(": DLL V." + dll_version + @":config_Pax     :  ERR : [" + ex1.Message.ToString() + "]");

            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Info(": DLL V." + dll_version + @":config_Pax     :  ERR : [" + ex2.Message.ToString() + "]");

            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Info(": DLL V." + dll_version + @":config_Pax     :  ERR : [" + ex3.Message.ToString() + "]");

            }
            catch (System.Data.DataException ex4)
            {
                log.Info(": DLL V." + dll_version + @":config_Pax     :  ERR : [" + ex4.Message.ToString() + "]");

            }
            catch (Exception ex)
            {
                log.Info(": DLL V." + dll_version + @":config_Pax     :  ERR : [" + ex.Message.ToString() + "]");

            }
        }

        /// <summary>
        /// Sends receipt lines to the serial device as request type "11". line is the decimal count
        /// of the '|'-separated fields in rcptData; each field may hold up to 40 characters, and at
        /// most 20 fields are allowed. PAX and native-DLL devices get no separate branch here, so
        /// they go through the serial path as well.
        /// </summary>
        public string PrintReceipt(string line, string rcptData)
        {
            BasicConfigurator.Configure();
            ILog log = LogManager.GetLogger(typeof(Verifone));
            string reqMsg, resMsg, infpath, o_file, devname;
            try
            {
                reqMsg = null;
                resMsg = null;


                log.Info(": DLL V." + dll_version + @":PrintReceipt     :  INFO : Entered ##########---");

                devname = null;
                o_file = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad.log";
                // Each operation begins by deleting the pinpad log file if it is present.
                if (File.Exists(o_file))
                {
                    File.Delete(o_file);
                }
                infpath = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "pinpad.inf";

                // Removing the cached port file means the next readPortName must find the port
                // again. For a "Sagem" entity, that means probing serial ports instead of reading
                // the cache.
                if (File.Exists(infpath))
                {
                    File.Delete(infpath);
                }

                string PORT = readPortName(ref devname);
                log.Info(": DLL V." + dll_version + @":PrintReceipt     :  INFO : Port-" + PORT);
                // '|' evaluates both sides, and null compares safely with "0". "Error:-100" means
                // no device was found.
                if (string.IsNullOrEmpty(PORT) | PORT == "0")
                {
                    return "Error:-100";
                }

                // line must be a decimal count. Empty and "00" are rejected here. "0" passes, but
                // later fails the count match because Split always yields at least one field, so
                // it returns "Error:-202".
                if (string.IsNullOrEmpty(line) || line == "00")
                {
                    return "Error:-101";
                }
                // A non-numeric line such as "x" makes Convert.ToInt32 throw FormatException, and
                // the final catch turns that into "0".
                if (Convert.ToInt32(line) > 20)
                {
                    return "Error:-200";
                }

                // The count travels with the data, so for line "3" the frame body is, e.g.,
                // "3|TOTAL|TAX|THANKS".
                reqMsg = line + "|" + rcptData;


                // Each '|' field is one receipt line. A 41-character field returns "Error:-201"
                // before the count is checked. An empty field, as in "A||B", is allowed and
                // counted.
                string[] splldata = rcptData.Split('|');
                for (int i = 0; i < splldata.Length; i++)
                {
                    if (splldata[i].Length > 40)
                    {
                        log.Info(": DLL V." + dll_version + @":PrintReceipt Data Len- " + splldata[i].Length);
                        return "Error:-201";
                    }
                }
                // line is already at most 20 and must equal the field count, so this check only
                // decides which code a mismatch gets: 21 fields with line "20" return "-201", not
                // "-202".
                if (splldata.Length > 20)
                {
                    return "Error:-201";
                }
                if (splldata.Length != Convert.ToInt32(line))
                {
                    return "Error:-202";
                }




                // form_Req_Msg sends type "11" without upper-casing it, so the receipt text keeps
                // its case. On success it returns the three-digit payload length followed by a
                // payload that starts with "1".
                resMsg = form_Req_Msg("11", reqMsg, "");
                // Besides "0", any reply shorter than four characters cannot hold a length plus a
                // result code.
                if (resMsg == "0" || resMsg.Length < 4)
                {
                    return "Error:-109";
                }
                // Errors from form_Req_Msg arrive as "Error:-nnn" and are passed through
                // unchanged.
                if (resMsg.Substring(0, 3) == "Err")
                {
                    return resMsg;
                }
                // Takes LLL characters starting at index 2. For "0011" (length 001, payload "1"),
                // the slice is "1", not "0", so "1" is returned. Only a one-character slice "0"
                // reaches "Error:-110".
                if (resMsg.Substring(2, Convert.ToInt32(resMsg.Substring(0, 3))) != "0")
                {
                    return "1";
                }
                return "Error:-110";



            }

            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":PrintReceipt     :  ERR : [" + ex1.Message.ToString() + "]");
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":PrintReceipt     :  ERR : [" + ex2.Message.ToString() + "]");
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":PrintReceipt     :  ERR : [" + ex3.Message.ToString() + "]");
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":PrintReceipt     :  ERR : [" + ex4.Message.ToString() + "]");
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":PrintReceipt     :  ERR : [" + ex.Message.ToString() + "]");
            }
            // Reached only after a caught exception. Callers must treat "0" as a failure alongside
            // the "Error:-" codes.
            return "0";

        }

        //=========================getVersion==========
        public string getVersion()
        {
            // Returns replies such as "1|<version>|4.8" on success. The version comes from
            // pedGetVer for PAX, or from Sunyard_getVersion when readPortName returned "1" with
            // devname "SUNYARD". Serial devices answer request type "1", and their payload is
            // passed back with "|4.8" added.
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));

            try
            {
                

                string reqMsg, o_file, devname;


                devname = null;
                reqMsg = null;
                 o_file = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad.log";
                if (File.Exists(o_file))
                {
                    File.Delete(o_file);
                }
                log.Info(": DLL V." + dll_version + @":getVersion     :  INFO : Entered ##########---");

                string PORT = readPortName(ref devname);
                log.Info(": DLL V." + dll_version + @":getVersion     :  INFO : Port-" + PORT);

                if (string.IsNullOrEmpty(PORT) | PORT == "0")
                {
                    return "Error:-100";
                }

                // config_Pax runs first so the SDK uses the current port. An empty version string
                // is reported as "Error:-100".
                if (devname == "PAX")
                {
                    config_Pax();
                    string p_ver = ped.pedGetVer();
                    if (!string.IsNullOrEmpty(p_ver))
                    {
                        log.Info(": DLL V." + dll_version + @":getVersion     :  INFO : Version No " + p_ver);
                        return "1|" + p_ver + "|" + dll_version;
                    }
                    else
                    {
                        return "Error:-100";
                    }
                }
                else if (devname == "SUNYARD" & PORT == "1")
                {
                    //-------------------------Code Specific to Sunyard Pinpad SDK
                    IntPtr pVersion = IntPtr.Zero;
                    // A 100-byte unmanaged buffer for the native call; both outcome branches free
                    // it.
                    pVersion = Marshal.AllocHGlobal(100);
                    int result = Sunyard_getVersion(pVersion);
                    if (result == 1)
                    {
                        ver_str = Marshal.PtrToStringAnsi(pVersion);
                        Marshal.FreeHGlobal(pVersion);
                        string[] values = ver_str.Split('-');
                        // Keeps four characters after the first character of the third '-' field;
                        // a version string "a-b-x2051z" yields "2051". Fewer than three fields, or
                        // a third field shorter than five characters, throws, and the catch
                        // returns "".
                        ver_str = values[2].Substring(1, 4);
                        log.Info(": DLL V." + dll_version + @":getVersion     :  INFO : Version No " + ver_str);
                        return "1|" + ver_str + "|" + dll_version;
                    }
                    else
                    {
                        Marshal.FreeHGlobal(pVersion);
                        log.Error(": DLL V." + dll_version + @":getVersion     :  ERR  : Device Closed");
                        return "Error:-100";
                    }


                    //-------------------------Code Specific to Sunyard Pinpad SDK
                }
                else
                {
                    // Type "1" with no data goes out as STX, id, "01", "000", ETX.
                    reqMsg = form_Req_Msg("1", "", "");
                    if (reqMsg == "0")
                    {

                        return "Error:-100";
                    }
                    if (reqMsg == "107")
                    {
                        return "Error:-107";
                    }
                    // The first three characters are the payload length, and a length under 5 is
                    // rejected. An "Error:-nnn" string makes Convert.ToInt32("Err") throw
                    // FormatException, so that case ends as "".
                    if (Convert.ToInt32(reqMsg.Substring(0, 3)) < 5)//STX+TranID+LLL+Response(0/1)+ETX
                    {
                        return "Error:-100";
                    }
                    // Strips the length. For example, payload "1|V12" arrives as "0051|V12",
                    // becomes "1|V12", and is returned as "1|V12|4.8".
                    reqMsg = reqMsg.Substring(3);
                    if (reqMsg.Substring(0, 1) != "0")
                    {
                        return reqMsg + "|" + dll_version;
                    }
                    return "Error:-100";
                }
            }
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":getVersion     :  ERR : [" + ex1.Message.ToString() + "]");

            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":getVersion     :  ERR : [" + ex2.Message.ToString() + "]");

            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":getVersion     :  ERR : [" + ex3.Message.ToString() + "]");

            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":getVersion     :  ERR : [" + ex4.Message.ToString() + "]");

            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":getVersion     :  ERR : [" + ex.Message.ToString() + "]");

            }


            // Returns an empty string after a caught exception, whereas most other methods return
            // "0" or an error code.
            return "";
        }

        /// <summary>
        /// Builds and sends one serial request, then unpacks the reply. For every type except "13",
        /// the frame is STX, a two-digit random id, a two-digit type, a three-digit data length,
        /// the data and ETX, and the reply must echo the id. Type "13" frames are sent with the
        /// caller's own header. Results are the payload length plus the payload, "Error:-nnn", "0|"
        /// plus the raw reply, or "0".
        /// </summary>
        public string form_Req_Msg(string msgType, string msg1, string msg2)
        {

            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));
            // The device echoes this id and the reply is checked against it. It is padded to two
            // digits when framed.
            string tranId = Convert.ToString(GetRandom(1, 99));
            string reqMsg = null;
            string lenStr = null;
            string dataInStr = null;

            string resMsg = null;
            string resLen = null;

            

            string rom_resp;

            // This delete runs before the try block, so an IOException from it reaches the caller
            // instead of becoming "0".
            string o_file = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad.log";
            if (File.Exists(o_file))
            {
                File.Delete(o_file);
            }

            try
            {
                // The data is msg1 followed by msg2 with no separator; generatePinBlock puts the
                // '|' into msg2 itself.
                if (!string.IsNullOrEmpty(msg1) | !string.IsNullOrEmpty(msg2))
                {
                    if (string.IsNullOrEmpty(msg1))
                    {
                        dataInStr = msg2;
                        // The length field is the character count padded to three digits. PadLeft
                        // never truncates, so data over 999 characters produces a four-digit field
                        // and shifts every later offset.
                        lenStr = (Convert.ToString(dataInStr.Length)).PadLeft(3, '0');
                    }
                    else if (string.IsNullOrEmpty(msg2))
                    {
                        dataInStr = msg1;
                        lenStr = (Convert.ToString(dataInStr.Length)).PadLeft(3, '0');
                    }
                    else
                    {
                        dataInStr = msg1 + msg2;
                        lenStr = (dataInStr.Length).ToString().PadLeft(3, '0');

                    }

                }
                else
                {
                    dataInStr = "";
                    lenStr = "000";
                }




                // Worked example: id 7, type "4" and no data give STX + "07" + "04" + "000" + ETX.
                // readPortName's probe builds the same shape by hand.
                reqMsg = tranId.PadLeft(2, '0') + msgType.PadLeft(2, '0') + lenStr + dataInStr + Convert.ToChar(ETX).ToString();
                reqMsg = Convert.ToChar(STX).ToString() + reqMsg;
                // Type "13" data already starts with an 8-character header from talderexCash: a
                // two-digit id, "13" and a four-digit length. The first '|' field is that header
                // plus any text before the first '|'. A one-character e_mode therefore gives a
                // first field of 9 characters, and an empty one gives 8.
                if (msgType == "13")
                {
                    string[] values1 = dataInStr.Split('|');
                    int dataLen = values1[0].Length;

                    if (dataLen == 9)
                    {
                        // Uses the id from the caller's header, because that header is what the
                        // device receives and echoes.
                        tranId = msg1.Substring(0, 2);
                        // No generated header is added; the frame is STX + caller data + ETX.
                        reqMsg = dataInStr + Convert.ToChar(ETX).ToString();
                        reqMsg = Convert.ToChar(STX).ToString() + reqMsg;

                        resMsg = sendReq(reqMsg);
                        if (resMsg == "")
                        {
                            log.Error(": DLL V." + dll_version + @":form_Req_Msg  : ERR :  [Res Msg from device == NULL  --->TIME OUT ]");
                            return "Error:-101";

                        }
                        if (resMsg == "0")
                        {
                            log.Info(": DLL V." + dll_version + @":form_Req_Msg  : ERR :  [Res Msg from device == NULL  --->TIME OUT ]");
                            return "Error:-103";
                        }

                        int T_index;
                        // Skips anything before the first occurrence of the id. When the id is
                        // absent, IndexOf gives -1, Substring throws ArgumentOutOfRangeException,
                        // and the ArgumentException handler returns "0".
                        T_index = resMsg.IndexOf(tranId);
                        resMsg = resMsg.Substring(T_index);
                        string[] values = resMsg.Split('|');
                        int vallen = values[0].Length;

                        if (vallen == 9)
                        {

                            // With a 9-character first field, the reply header is id (2), type
                            // (2), a four-digit length, and the code at index 8. Example: "4213" +
                            // "0004" + "1" + "|WXYZ" returns "0004" + "421300041" + "|" + "WXYZ".
                            resLen = resMsg.Substring(4, 4);

                            e_code = resMsg.Substring(8, 1);

                            if (e_code == "1")
                            {
                                rom_resp = resLen + resMsg.Substring(0, 9) + "|" + resMsg.Substring(10, Convert.ToInt32(resLen));
                                return rom_resp;
                            }
                            else if (e_code == "0")
                            {
                                return "0|" + resMsg;
                            }
                            else
                            {
                                return "Error:-102";
                            }
                        }
                        else if (vallen == 8)
                        {

                            // With an 8-character first field, the length has three digits and the
                            // code sits at index 7. Example: "4213" + "004" + "1" + "|WXYZ"
                            // returns "00442130041|WXYZ", whose first three characters equal
                            // characters 7 to 9, as talderexCash checks.
                            resLen = resMsg.Substring(4, 3);

                            e_code = resMsg.Substring(7, 1);

                            if (e_code == "1")
                            {
                                rom_resp = resLen + resMsg.Substring(0, 8) + "|" + resMsg.Substring(9, Convert.ToInt32(resLen));
                                return rom_resp;
                            }
                            else if (e_code == "0")
                            {
                                return "0|" + resMsg;
                            }
                            else
                            {
                                return "Error:-102";
                            }
                        }
                        else
                        {

                            // Other first-field lengths are read with the 8-character layout. A
                            // "0" code with length "001" counts as a failed response and gives
                            // "Error:-101".
                            resLen = resMsg.Substring(4, 3);

                            e_code = resMsg.Substring(7, 1);

                            if (e_code == "1")
                            {
                                rom_resp = resLen + resMsg.Substring(0, 8) + "|" + resMsg.Substring(9, Convert.ToInt32(resLen));
                                return rom_resp;
                            }
                            else if (e_code == "0")
                            {
                                if (resLen == "001")
                                {
                                    log.Error(": DLL V." + dll_version + @":form_Req_Msg   : ERR  :  [Res Msg from device :ERROR in getting response] ");
                                    return "Error:-101";
                                }
                                else
                                {
                                    log.Info(": DLL V." + dll_version + @":form_Req_Msg   : INFO :  [Res Msg from device : 0|" + resMsg + "]");
                                    return "0|" + resMsg;
                                }
                            }
                            else
                            {
                                log.Error(": DLL V." + dll_version + @":form_Req_Msg   : ERR  :  [Res Msg from device : ERROR:-102]");
                                return "Error:-102";
                            }

                        }
                    }
                    else if (dataLen == 8)
                    {
                        tranId = msg1.Substring(0, 2);
                        reqMsg = dataInStr + Convert.ToChar(ETX).ToString();
                        reqMsg = Convert.ToChar(STX).ToString() + reqMsg;

                        resMsg = sendReq(reqMsg);

                        if (resMsg == "")
                        {
                            log.Error(": DLL V." + dll_version + @":form_Req_Msg   : ERR  :  [Res Msg from device == NULL ]");
                            return "Error:-101";
                        }
                        // Here the reply is read with its leading STX and without searching for
                        // the id, so the length is at index 5 and the code at index 8. Example:
                        // STX + "4213" + "004" + "1" + "|WXYZ" returns "00442130041|WXYZ", the
                        // same result as the branch above.
                        if (resMsg.Length > 8)
                        {
                            resLen = resMsg.Substring(5, 3);

                            e_code = resMsg.Substring(8, 1);

                        }
                        if (e_code == "1")
                        {
                            rom_resp = resLen + resMsg.Substring(1, 8) + "|" + resMsg.Substring(10, Convert.ToInt32(resLen));
                            return rom_resp;
                        }
                        else if (e_code == "0")
                        {
                            return "0|" + resMsg;
                        }
                        else
                        {
                            return "Error:-102";
                        }

                    }
                    // A first field of any other length sends nothing and returns "Error:-100".
                    return "Error:-100";
                }// if MsgType '13'
                else
                {
                    // Type "11" (receipt text) is sent as given. Every other frame is upper-cased
                    // whole, so lower-case hex keys such as "0a1b..." reach the device as
                    // "0A1B...".
                    if (msgType == "11")
                    {
                        resMsg = sendReq(reqMsg);
                    }
                    else
                    {
                        resMsg = sendReq(reqMsg.ToUpper());
                    }

                    // A "0" from sendReq (no reply, or an exception) is passed straight back.
                    if (resMsg != "0")
                    {

                        // The device must echo the id at characters 1-2, right after STX. A
                        // mismatch returns "0". sendReq's "Error:-110" also returns "0", because
                        // its characters 1-2 are "rr".
                        if (tranId.PadLeft(2, '0') != resMsg.Substring(1, 2))
                        {
                            return "0";
                        }

                        // Reply layout: STX at 0, id at 1-2, type at 3-4, length at 5-7, payload
                        // from 8. Example: STX "07" "04" "003" "1AB" ETX plus one check character
                        // gives payload "1AB" and returns "0031AB".
                        if (resMsg.Length > 10)//STX+TranId+LLL+RespCode+ETX+LRC
                        {
                            resLen = resMsg.Substring(5, 3);

                            resMsg = resMsg.Substring(8, Convert.ToInt32(resLen));

                            // A payload that does not start with "1" carries a three-digit code
                            // after its first character: "0105" gives "Error:-105". A shorter
                            // payload makes Substring throw, and the handler returns "0".
                            if (resMsg.Substring(0, 1) != "1")
                            {
                                log.Error(": DLL V." + dll_version + @":form_Req_Msg   :  ERR : Res Error == Error:-" + resMsg.Substring(1, 3));
                                return "Error:-" + resMsg.Substring(1, 3);

                            }
                            return resLen + resMsg;
                        }
                        // Replies of ten characters or fewer are returned raw, STX included.
                        // Callers that parse a three-digit length from them throw and end in their
                        // own catch blocks.
                        return resMsg;
                    }
                    return resMsg;

                }




            }
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":form_Req_Msg   :  ERR : [" + ex1.Message.ToString() + "]");
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":form_Req_Msg   :  ERR : [" + ex2.Message.ToString() + "]");
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":form_Req_Msg   :  ERR : [" + ex3.Message.ToString() + "]");
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":form_Req_Msg   :  ERR : [" + ex4.Message.ToString() + "]");
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":form_Req_Msg   :  ERR : [" + ex.Message.ToString() + "]");
            }

            // "0" after any caught exception; this is the same value sendReq uses when no reply
            // arrives.
            return "0";

        }

        /// <summary>
        /// Sends one frame on the discovered COM port (115200 baud, 8 data bits, no parity, one
        /// stop bit, no handshake) and returns the first non-empty text read. Silence and
        /// exceptions return "0", and a missing port returns "Error:-110". The exception and
        /// no-port paths also delete pinpad.inf so the next call finds the port again.
        /// </summary>
        public string sendReq(string tranReq)
        {

            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));


            // Creates a new SerialPort on each call; the finally block closes it on every exit.
            SerialPort port = new SerialPort();
            string o_file = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad.log";
            if (File.Exists(o_file))
            {
                File.Delete(o_file);
            }

            string trandata, devname, PORT;
            trandata = "";
            devname = "";
            PORT = "";

            try
            {

                // Only the first seven characters (STX through the first two length digits) are
                // logged, so request data stays out of the log.
                if (tranReq.Length > 7)
                {
                    log.Info(": DLL V." + dll_version + @":SendReq        :  INFO : Req:[" + tranReq.Substring(0, 7) + "]");
                }
                else
                {
                    log.Info(": DLL V." + dll_version + @":SendReq        :  INFO : Req:[" + tranReq + "]");
                }



                // readPortName runs again for every send and may probe ports itself, which adds
                // its own waits before this request goes out.
                PORT = readPortName(ref devname);



                if (string.IsNullOrEmpty(PORT) | PORT == "0")
                {
                    string infpath = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "pinpad.inf";

                    if (File.Exists(infpath))
                    {
                        File.Delete(infpath);
                    }
                    return "Error:-110";
                }

                port.PortName = PORT;
                port.BaudRate = 115200;
                port.Parity = Parity.None;
                port.DataBits = 8;
                port.StopBits = StopBits.One;
                port.Handshake = Handshake.None;

                if (port.IsOpen)
                {
                    port.Close();
                }
                port.Open();

                // Discarding both buffers right after opening keeps bytes left from an earlier
                // exchange out of this reply.
                port.DiscardInBuffer();
                port.DiscardOutBuffer();

                port.Write(tranReq);

                int i = 0;


                log.Info(": DLL V." + dll_version + @":SendReq        :  INFO : [ WAITING FOR RESPONSE ]");
                // Sleeps before each read, so even a quick reply takes at least 3 s, and 40 polls
                // cap the wait at about 120 s. The loop stops at the first non-empty ReadExisting,
                // so only what has arrived by then is returned.
                for (i = 1; i <= 40; i++)
                {
                    Thread.Sleep(3000);


                    trandata = port.ReadExisting();
                    if (!string.IsNullOrEmpty(trandata))
                    {
                        break;
                    }
                }
                // Logs at most the first eight characters of the reply.
                if (trandata.Length > 8)
                {
                    log.Info(": DLL V." + dll_version + @":SendReq        :  INFO : Response in sendreq func() is:   [" + trandata.Substring(0, 8) + "]");
                }
                else
                {
                    log.Info(": DLL V." + dll_version + @":SendReq        :  INFO : Response in sendreq func() is:   [" + trandata + "]");
                }


                if (port.IsOpen == true)
                {
                    port.Close();
                }

                // Replies from devname "VX 520" or "VX 805" are reshaped. A single field of 14
                // characters with "0" at index 8, or of 11 characters with "1" there, is returned
                // untouched. Otherwise, when the first field is over 9 characters, its last 12
                // characters (after a single field is cut to 13) give an 8-character value: their
                // first four plus their last four. That value replaces the field, and STX is put
                // in front.
                if (devname == "VX 520" || devname == "VX 805")
                {
                    int val_flag=0;
                    string[] respdat = trandata.Split('|');
                    if (respdat.Length > 1)
                    {
                    }
                    else if (respdat.Length == 1)
                    {
                        if (respdat[0].Length > 14)
                        {
                            respdat[0] = respdat[0].Substring(0, 13);
                        }
                        else if (respdat[0].Length == 14 && respdat[0].Substring(8, 1) == "0")
                        {
                            respdat[0] = trandata;
                            val_flag = 1;
                        }
                        else if (respdat[0].Length == 11 && respdat[0].Substring(8, 1) == "1")
                        {
                            respdat[0] = trandata;
                            val_flag = 1;
                        }
                    }
                    else
                    {
                        respdat[0] = trandata;
                    }

                    if (val_flag == 1)
                    {
                        return trandata;
                    }
                    
                    

                    if (respdat[0].Length > 9)
                    {
                        string hexpan = "";
                        int resplen = respdat[0].Length;
                        string last12c = "";
                        // A first field of 10 or 11 characters makes resplen - 12 negative;
                        // Substring then throws and the handler returns "0". Example: the 13
                        // characters "ABCDEFGHIJKLM" give last12c "BCDEFGHIJKLM" and hexpan
                        // "BCDEJKLM".
                        last12c = respdat[0].Substring(resplen - 12, 12);
                        int last12len = last12c.Length;
                        if (last12len == 12)
                        {
                            hexpan = last12c.Substring(0, 4) + last12c.Substring(8, 4);
                        }

                        if (hexpan != "")
                        {
                            trandata = trandata.Replace(respdat[0], hexpan);
                        }
                        trandata = Convert.ToChar(STX).ToString() + trandata;
                    }


                }

                // No reply is reported as "0", the value callers test for.
                if (string.IsNullOrEmpty(trandata))
                {
                    return "0";
                }
                else
                {
                    if (trandata.Length > 10)
                    {
                        log.Info(": DLL V." + dll_version + @":SendReq        :  INFO : Res:[" + trandata.Substring(0, 8) + "]");
                        return trandata;
                    }
                    else
                    {
                        log.Info(": DLL V." + dll_version + @":SendReq        :  INFO : Res:[" + trandata + "]");
                        return trandata;
                    }

                }

            }
            catch (System.ArgumentException ex1)
            {
                // Each handler closes the port, deletes pinpad.inf so the next readPortName finds
                // the device again, and returns "0". The finally block closes the port again only
                // if it is still open.
                port.Close();
                string infpath = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "pinpad.inf";

                if (File.Exists(infpath))
                {
                    File.Delete(infpath);
                }
                trandata = "0";
                log.Info(": DLL V." + dll_version + @":SendReq        :  ERR : [" + ex1.Message.ToString() + "]");
                return trandata;
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                port.Close();
                string infpath = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "pinpad.inf";

                if (File.Exists(infpath))
                {
                    File.Delete(infpath);
                }
                trandata = "0";
                log.Info(": DLL V." + dll_version + @":SendReq        :  ERR : [" + ex2.Message.ToString() + "]");
                return trandata;
            }
            catch (System.IO.InvalidDataException ex3)
            {
                port.Close();
                string infpath = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "pinpad.inf";

                if (File.Exists(infpath))
                {
                    File.Delete(infpath);
                }
                trandata = "0";
                log.Info(": DLL V." + dll_version + @":SendReq        :  ERR : [" + ex3.Message.ToString() + "]");
                return trandata;
            }
            catch (System.Data.DataException ex4)
            {
                port.Close();
                string infpath = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "pinpad.inf";

                if (File.Exists(infpath))
                {
                    File.Delete(infpath);
                }
                trandata = "0";
                log.Info(": DLL V." + dll_version + @":SendReq        :  ERR : [" + ex4.Message.ToString() + "]");
                return trandata;
            }
            catch (Exception ex)
            {
                port.Close();
                string infpath = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "pinpad.inf";

                if (File.Exists(infpath))
                {
                    File.Delete(infpath);
                }
                trandata = "0";
                log.Info(": DLL V." + dll_version + @":SendReq        :  ERR : [" + ex.Message.ToString() + "]");
                return trandata;
            }
            finally
            {
                if (port.IsOpen)
                {
                    port.Close();
                }
            }
        }

        //===========================TaldeRex Cash==========
        public string talderexCash(string e_mode, string amount, string pkey)
        {

            // Sends a type "13" request whose data is e_mode, amount, the certificate from the
            // setup folder as PEM text and its public key as hex, each followed by '|'. The reply
            // is rebuilt into "1|..." fields or mapped to an "Error:-" string. Every exception
            // gives "Error:-102".
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));

            log.Info(": DLL V." + dll_version + @":YONOCASH       :  INFO : Entered");

            try
            {
                string o_file = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad.log";
                if (File.Exists(o_file))
                {
                    File.Delete(o_file);
                }
                string devname, PORT;
                devname = null;
                PORT = readPortName(ref devname);
                string cd_data = "";
                string pu_data = "";

                string path = @"C:" + Path.DirectorySeparatorChar + "OBDAVIO" + Path.DirectorySeparatorChar + "Verifone_Setup_V4.8" + Path.DirectorySeparatorChar + "TALDEREX.CRT";
                // A missing certificate file returns before anything is sent.
                if (File.Exists(path))
                {

                }
                else
                {
                    log.Error(": DLL V." + dll_version + @":YONOCASH       :  ERR : Certificate Doesnot Exists");
                    return "ERROR:-Certificate Doesnot Exists";
                }




                if (path == "")
                {
                    log.Error(": DLL V." + dll_version + @":YONOCASH       :  ERR : Certificate Location Not provided as a input");
                    return "Error:-Certificate Location Not provided as a input";
                }

                // A file that cannot be parsed as a certificate throws CryptographicException,
                // which the final handler turns into "Error:-102".
                X509Certificate crt = X509Certificate.CreateFromCertFile(path);
                if (crt == null)
                {
                    log.Error(": DLL V." + dll_version + @":YONOCASH       :  ERR :  Certificate Creation Failure");
                    return "Error:-Certificate Creation Failure";
                }

                // The raw DER bytes are base64-encoded as one unbroken line between the PEM
                // markers, joined with '\n'.
                string cert = Convert.ToBase64String(crt.GetRawCertData());

                cd_data = "-----BEGIN CERTIFICATE-----\n" + cert + "\n-----END CERTIFICATE-----";
                // GetPublicKeyString gives the public key bytes as a hex string. This hex string,
                // not the base64 form built next, goes into the request.
                pu_data = crt.GetPublicKeyString();

                string public_key = "";
                // The base64 form is only written to standard output.
                public_key = Convert.ToBase64String(crt.GetPublicKey());

                string resp = null;

                string tranid = Convert.ToString(GetRandom(1, 99));
                string tran_type = "13";

                string req_msg1 = null;
                string tran_data = null;

                System.Console.WriteLine(public_key);
                tran_data = e_mode + "|" + amount + "|" + cd_data + "|" + pu_data + "|";
                // Four-digit character count of tran_data; 1234 characters give "1234". A count of
                // 10000 or more gives five digits, str becomes 9 characters, and the method
                // returns "Error:- 101" without sending.
                req_msg1 = Convert.ToString(tran_data.Length).PadLeft(4, '0');


                string str, final_str;
                // Header of id, "13" and the length, e.g. "07" + "13" + "1234" = "07131234".
                // form_Req_Msg finds it at the start of the first '|' field.
                str = tranid.PadLeft(2, '0') + tran_type.PadLeft(2, '0') + req_msg1;
                if (str.Length != 8)
                {
                    log.Error(": DLL V." + dll_version + @":YONOCASH       :  INFO : Response:ERROR: Error: -101");
                    return "Error:- 101";
                }
                final_str = str + tran_data;
                resp = null;
                // Because tran_data starts with e_mode, form_Req_Msg sees a first field of 8 plus
                // e_mode's length and picks its reply layout from that.
                resp = form_Req_Msg("13", final_str, "");

                if (resp != "0")
                {
                    string[] vall = resp.Split('|');

                    // "0|" means the device returned code "0". The code follows at index 8 of the
                    // raw reply: "4213" "004" "0" "105..." gives "Error:-105". When the part after
                    // "0|" is 10 characters or fewer, it is returned whole as the code.
                    if (vall[0] == "0")
                    {
                        if (resp.Length > 12)
                        {
                            log.Error(": DLL V." + dll_version + @":YONOCASH       :  INFO : Response:ERROR: Error:-" + vall[1].Substring(8, 3));
                            return "Error:-" + vall[1].Substring(8, 3);
                        }
                        else
                        {
                            log.Error(": DLL V." + dll_version + @":YONOCASH       :  INFO : Response:ERROR: Error:-" + vall[1]);
                            return "Error:-" + vall[1];
                        }


                    }
                    else
                    {
                        // The reply from form_Req_Msg repeats its length. "00442130041|WXYZ" has
                        // "004" at positions 0-2 and again at 7-9, so it passes. On a mismatch,
                        // only a reply containing "ERR" is passed on.
                        if (resp.Substring(0, 3) == resp.Substring(7, 3))//LLL ~ RND~ LEN ~ RESPONSE ~ DATA
                        {
                            int r_len = Convert.ToInt32(resp.Substring(0, 3));

                            // The field count decides what is kept. With 3 to 6 fields, the result
                            // is "1|" plus fields 1 to n-2, leaving out the last field, which
                            // follows the trailing '|'. With 2 fields the method returns at once:
                            // "00442130041|WXYZ" has r_len 4 and gives "WX".
                            if (vall.Length == 6)
                            {
                                final_str = "1|" + vall[1] + "|" + vall[2] + "|" + vall[3] + "|" + vall[4];

                            }
                            else if (vall.Length == 5)
                            {
                                final_str = "1|" + vall[1] + "|" + vall[2] + "|" + vall[3];

                            }
                            else if (vall.Length == 4)
                            {
                                final_str = "1|" + vall[1] + "|" + vall[2];

                            }
                            else if (vall.Length == 3)
                            {
                                final_str = "1|" + vall[1];

                            }
                            else if (vall.Length == 2)
                            {
                                final_str = vall[1].Substring(0, r_len - 2);
                                log.Info(": DLL V." + dll_version + @":YONOCASH       :  INFO : Final response is Obtained:");
                                return final_str;

                            }
                            else
                            {
                                // One field, or seven or more, keeps the whole reply after "1|".
                                final_str = "1|" + resp;
                            }

                        }
                        else
                        {
                            // Contains is case-sensitive, so "Error:-102" from form_Req_Msg does
                            // not match "ERR" and is reported as "Error:-101".
                            if (resp.Contains("ERR"))
                            {
                                log.Info(": DLL V." + dll_version + @":YONOCASH       :  INFO : RESPONSE [ " + resp + " ]");
                                return resp;

                            }
                            else
                            {
                                log.Error(": DLL V." + dll_version + @":YONOCASH       :  INFO : RESPONSE [ Error:-101 ]");
                                return "Error:-101";
                            }


                        }
                    }


                }

                // These checks run on the raw reply before final_str is returned. Once the length
                // prefix is stripped, the response code stands at index 7, after the id, "13" and
                // the length.
                if (resp == "0")
                {
                    log.Error(": DLL V." + dll_version + @":YONOCASH       :  INFO : RESPONSE [ Error:-101 ]");
                    return "Error:-101";
                }
                if (Convert.ToInt32(resp.Substring(0, 3)) < 5)//LLL ~ RND~ LEN ~ RESPONSE ~ DATA
                {
                    log.Error(": DLL V." + dll_version + @":YONOCASH       :  INFO : RESPONSE [ Error:-101 ]");
                    return "Error:-101";
                }
                resp = resp.Substring(3);
                if (resp.Substring(7, 1) == "0")
                {
                    log.Error(": DLL V." + dll_version + @":YONOCASH       :  INFO : RESPONSE [ Error:-101 ]");
                    return "Error:-101";
                }

                log.Info(": DLL V." + dll_version + @":YONOCASH       :  INFO : Final response is: Obtained");
                // The value returned is final_str as rebuilt above; the stripped resp is used only
                // for the code check.
                return final_str;
            }
            catch (System.ArgumentException ex1)
            {
                // Every exception, including a bad certificate or a short reply, ends as
                // "Error:-102".
                log.Error(": DLL V." + dll_version + @":TALDEREX CASH      :  ERR  : [" + ex1.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":TALDEREX CASH      :  ERR  : [" + ex2.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":TALDEREX CASH      :  ERR  : [" + ex3.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":TALDEREX CASH      :  ERR  : [" + ex4.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":TALDEREX CASH      :  ERR  : [" + ex.Message.ToString() + "]");
                return "Error:-102";
            }
        }

        //=========================Initialize==========
        public string initialize()
        {

            // Checks that a device answers. PAX must report a serial number, the native device
            // must initialize, and serial devices must answer request type "4" with a payload that
            // starts with "1". Returns "1", "Error:-100", or "0" after a caught exception.
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));

            string resMsg, infpath, o_file, devname;
            try
            {
                devname = null;
                resMsg = null;
                 o_file = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad.log";
                if (File.Exists(o_file))
                {
                    File.Delete(o_file);
                }

                infpath = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "pinpad.inf";

                // Deleting pinpad.inf before readPortName means a "Sagem" entity, if the scan
                // reaches one, is probed with a type "04" frame that refreshes Sagem_resp. The
                // SAGEM branch below can then use that reply instead of sending a second request.
                if (File.Exists(infpath))
                {
                    File.Delete(infpath);
                }
                string PORT = readPortName(ref devname);
                log.Info(": DLL V." + dll_version + @":Initialize     :  INFO : Port-" + PORT);
                if (string.IsNullOrEmpty(PORT) | PORT == "0")
                {
                    log.Error(": DLL V." + dll_version + @":Initialize     :  INFO : Error:-100");
                    return "Error:-100";
                }

                if (devname == "PAX")
                {
                    config_Pax();
                    // config_Pax runs first so readSN uses the saved port.
                    string p_ver = baseSystem.readSN();
                    if (!string.IsNullOrEmpty(p_ver))
                    {
                        log.Info(": DLL V." + dll_version + @":Initialize     :  INFO : Serial No :" + p_ver);
                        return "1";
                    }
                    else
                    {
                        log.Error(": DLL V." + dll_version + @":Initialize     :  ERR  : Response [Error:-100]");
                        return "Error:-100";
                    }
                }
                else if (devname == "SUNYARD" & PORT == "1")
                {
                    //-------------------------Code Specific to Sunyard Pinpad SDK
                    int result = Sunyard_initialize();
                    if (result == 1)
                    {
                        log.Info(": DLL V." + dll_version + @":Initialize     :  INFO : Init-Return :" + result);
                        return "1";
                    }
                    else
                    {
                        log.Error(": DLL V." + dll_version + @":Initialize     :  ERR  : Device Closed :Response [Error:-100]");
                        return "Error:-100";
                    }
                    //-------------------------Code Specific to Sunyard Pinpad SDK
                }
                else
                {
                    // A probe reply is reused only when it is longer than 10 characters.
                    // "Error:-105" is exactly 10, so it leads to a fresh type "4" request.
                    // Sagem_resp persists between calls, so a name-matched "SAGEM" entity may
                    // reuse a reply from an earlier probe.
                    if (devname == "SAGEM" & Sagem_resp!=string.Empty)
                    {
                        if (Sagem_resp.Length > 10)
                        {
                            resMsg = Sagem_resp;
                        }
                        else
                            resMsg = form_Req_Msg("4", "", "");
                    }
                    else
                    {
                        resMsg = form_Req_Msg("4", "", "");
                    }
                    // A device error comes back from form_Req_Msg as "Error:-nnn".
                    if (resMsg == "0" || resMsg.StartsWith("Error"))
                    {

                        return "Error:-100";
                    }
                    // Drops the three-digit length. The reply counts as success when what remains
                    // does not start with "0"; "0031AB" becomes "1AB" and gives "1".
                    if (resMsg.Length > 3)
                    {
                        resMsg = resMsg.Substring(3);
                    }
                    if (resMsg.Substring(0, 1) != "0")
                    {
                        return "1";
                    }
                    return "Error:-100";
                }

            }
            
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":Initialize     :  ERR : [" + ex1.Message.ToString() + "]");
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":Initialize     :  ERR : [" + ex2.Message.ToString() + "]");
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":Initialize     :  ERR : [" + ex3.Message.ToString() + "]");
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":Initialize     :  ERR : [" + ex4.Message.ToString() + "]");
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":Initialize     :   ERR : [" + ex.Message.ToString() + "]");
            }
            return "0";
        }

        //===================setTimeout============================
        public string setTimeout(string timeOut)
        {
            // Only serial devices receive the timeout, as request type "5". PAX, the native device
            // and devname "Sagem" or "SAGEM" get "1" without any exchange. When no port is found,
            // reqMsg is still null, and null is returned.
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));

            try
            {


                string reqMsg, o_file;

                log.Info(": DLL V." + dll_version + @":SetTimeout     :  INFO : Entered ##########---");


                o_file = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad.log";
                if (File.Exists(o_file))
                {
                    File.Delete(o_file);
                }

                reqMsg = null;
                string devname, PORT;
                devname = null;
                PORT = readPortName(ref devname);
                log.Info(": DLL V." + dll_version + @":SetTimeout     :  INFO : Port-" + PORT);
                if (!(string.IsNullOrEmpty(PORT) | PORT == "0"))
                {
                    if (devname == "PAX")
                    {
                        reqMsg = "1";
                    }
                    else if (devname == "SUNYARD" & PORT == "1")
                    {
                        //-------------------------Code Specific to Sunyard Pinpad SDK
                        reqMsg = "1";
                        //-------------------------Code Specific to Sunyard Pinpad SDK
                    }
                    else if (devname == "Sagem" || devname == "SAGEM")
                    {
                        reqMsg = "1";
                    }
                    else
                    {
                        reqMsg = form_Req_Msg("5", timeOut, "");
                        // Drops the three-digit length and returns the payload as is, e.g.
                        // "0031AB" becomes "1AB".
                        if (reqMsg.Length > 3)
                        {
                            reqMsg = reqMsg.Substring(3);
                        }
                    }
                }
                return reqMsg;


            }
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":SetTimeout     :  ERR  : [" + ex1.Message.ToString() + "] RESPONSE: [ Error:-102 ]");
                return "Error:-102";
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":SetTimeout     :  ERR  : [" + ex2.Message.ToString() + "] RESPONSE: [ Error:-102 ]");
                return "Error:-102";
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":SetTimeout     :  ERR  : [" + ex3.Message.ToString() + "] RESPONSE: [ Error:-102 ]");
                return "Error:-102";
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":SetTimeout     :  ERR  : [" + ex4.Message.ToString() + "] RESPONSE: [ Error:-102 ]");
                return "Error:-102";
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":SetTimeout     :  ERR  : [" + ex.Message.ToString() + "] RESPONSE: [ Error:-102 ]");
                return "Error:-102";
            }
        }

        //===============getDetails=============
        public string getDetails()
        {

            // Returns "1|serial|serial|<field>". For PAX, that is the serial from readSN twice
            // plus the fixed "1111". For the native device, it is an eight-character serial twice
            // plus field 2 of Sunyard_getDetails. Serial devices answer request type "7"; their
            // payload must be at least 23 characters and is returned as is. Failures give
            // "Error:-101".
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));

            try
            {
                string reqMsg = null;


                log.Info(": DLL V." + dll_version + @":getDetails     :  INFO : Entered ##########---");



                string o_file = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad.log";
                if (File.Exists(o_file))
                {
                    File.Delete(o_file);
                }
                string devname = null;
                string PORT = readPortName(ref devname);
                log.Info(": DLL V." + dll_version + @":getDetails     :  INFO : Port-" + PORT);
                if (string.IsNullOrEmpty(PORT) | PORT == "0")
                {
                    return "Error:-101";
                }
                if (devname == "PAX")
                {


                    config_Pax();
                    // config_Pax is called before readSN so the SDK targets the current port.
                    string p_ver = baseSystem.readSN();
                    if (!string.IsNullOrEmpty(p_ver))
                    {
                        log.Info(": DLL V." + dll_version + @":getDetails     :  INFO : Serial No :" + p_ver);


                        return "1|" + p_ver + "|" + p_ver + "|1111";


                    }

                    else
                    {

                        log.Info(": DLL V." + dll_version + @":getDetails     : ERR :Serial No :" + p_ver);
                        return "Error:-101";
                    }
                }
                else if (devname == "SUNYARD" & PORT == "1")
                {
                    //-------------------------Code Specific to Sunyard Pinpad SDK
                    IntPtr dev_det = IntPtr.Zero;
                    // A 30-byte buffer that both branches free.
                    dev_det = Marshal.AllocHGlobal(30);
                    int result = Sunyard_getDetails(dev_det);
                    if (result == 1)
                    {
                        det_str = Marshal.PtrToStringAnsi(dev_det);
                        Marshal.FreeHGlobal(dev_det);
                        string[] values = det_str.Split('|');
                        // Field 1 is normalized to eight characters. "12345" is left-padded to
                        // "00012345", and "ABCDEFGHIJ" keeps its last eight, "CDEFGHIJ".
                        if (values[1].Length < 8)
                        {
                            det_str = values[1].PadLeft(8, '0');
                        }
                        else
                            det_str = values[1].Substring(values[1].Length - 8, 8);


                        log.Info(": DLL V." + dll_version + @":getDetails     :  INFO : Serial No " + det_str);
                        return "1|" + det_str + "|" + det_str + "|" + values[2];
                    }
                    else
                    {
                        Marshal.FreeHGlobal(dev_det);
                        log.Error(": DLL V." + dll_version + @":getDetails     :  ERR  : Device Closed");
                        return "Error:-101";
                    }


                    //-------------------------Code Specific to Sunyard Pinpad SDK
                }
                else
                {
                    reqMsg = form_Req_Msg("7", "", "");
                    if (reqMsg == "0")
                    {

                        return "Error:-101";
                    }
                    // Same length-then-payload form as the other serial calls, but a payload under
                    // 23 characters counts as a failure.
                    if (Convert.ToInt32(reqMsg.Substring(0, 3)) < (23))//STX+TranID+LLL+Response(0/1)+ETX
                    {
                        return "Error:-101";
                    }
                    reqMsg = reqMsg.Substring(3);
                    if (reqMsg.Substring(0, 1) != "0")
                    {
                        return reqMsg;
                    }
                    return "Error:-101";
                }

            }
           
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":getDetails     :  ERR  : [" + ex1.Message.ToString() + "]");
                return "Error:-101";
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":getDetails     :  ERR  : [" + ex2.Message.ToString() + "]");
                return "Error:-101";
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":getDetails     :  ERR  : [" + ex3.Message.ToString() + "]");
                return "Error:-101";
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":getDetails     :  ERR  : [" + ex4.Message.ToString() + "]");
                return "Error:-101";
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":getDetails     :  ERR  : [" + ex.Message.ToString() + "]");
                return "Error:-101";
            }
        }

        //===================GenKeyPair============================
        public string GenKeyPair(string algName)
        {

            // Sends algName as request type "8", the same type getCardInfo sends. Returns the
            // payload after the length when it is at least 5 characters and does not start with
            // "0"; otherwise, or on any exception, returns "Error:-102". There is no device-type
            // branch, so PAX and the native device also go through the serial path.
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));

            try
            {
                string reqMsg = null;

                reqMsg = form_Req_Msg("8", algName, "");
                if (reqMsg == "0")
                {

                    return "Error:-102";
                }
                // For an "Error:-nnn" reply, Convert.ToInt32("Err") throws, and that case also
                // ends as "Error:-102".
                if (Convert.ToInt32(reqMsg.Substring(0, 3)) < 5)
                {//STX+TranID+LLL+Response(0/1)+ETX
                    return "Error:-102";
                }
                reqMsg = reqMsg.Substring(3);
                if (reqMsg.Substring(0, 1) != "0")
                {
                    return reqMsg;
                }
                return "Error:-102";
            }
           
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":GenKeyPair     :  ERR  : [" + ex1.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":GenKeyPair     :  ERR  : [" + ex2.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":GenKeyPair     :  ERR  : [" + ex3.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":GenKeyPair     :  ERR  : [" + ex4.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":GenKeyPair     :  ERR  : [" + ex.Message.ToString() + "]");
                return "Error:-102";
            }
        }

        //========================swipeCard==========
        public string swipeCard(string hsmMode, string PPK, string DPK)
        {

            // Sends hsm and PPK as request type "2" and returns the payload when it is at least 48
            // characters and does not start with "0". A PPK or DPK that fails the hex pattern
            // skips the length check here, whereas getCardInfo rejects it.
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));


            try
            {
                string reqMsg = null;
                string inputdata = null;
                // The numeric parse normalizes the mode, so "03" is sent as "3". A non-number
                // throws FormatException, and the method returns "Error:-102".
                int hsm = Convert.ToInt32(hsmMode);

                log.Info(": DLL V." + dll_version + @":swipeCard      :  INFO : Entered ##########");

                if (PPK != "#")
                {
                    if (validate.IsMatch(PPK))
                    {
                        if (PPK.Length != 32)
                        {
                            return "Error:-108";
                        }
                    }
                }
                if (DPK != "#")
                {
                    if (validate.IsMatch(DPK))
                    {
                        if (DPK.Length != 32)
                        {
                            return "Error:-108";
                        }

                    }
                }
                // For example, mode 1 with a 32-character PPK sends "1|" followed by those
                // characters, and with PPK "#" it sends "1|#".
                inputdata = hsm + "|" + PPK;

                reqMsg = form_Req_Msg("2", inputdata, "");
                if (reqMsg == "0")
                {

                    return "Error:-104";
                }
                if (Convert.ToInt32(reqMsg.Substring(0, 3)) < (48))//STX+TranID+LLL+Response(0/1)+ETX
                {
                    return "Error:-104";
                }
                reqMsg = reqMsg.Substring(3);
                if (reqMsg.Substring(0, 1) != "0")
                {
                    return reqMsg;
                }
                return "Error:-104";
            }
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":swipeCard      :  ERR  : [" + ex1.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":swipeCard      :  ERR  : [" + ex2.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":swipeCard      :  ERR  : [" + ex3.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":swipeCard      :  ERR  : [" + ex4.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":swipeCard      :  ERR  : [" + ex.Message.ToString() + "]");
                return "Error:-102";
            }


        }






        /// <summary>
        /// Reads a swiped card on the PAX device and returns "1|GET|PAN|expiry|track2|name|PIN
        /// block|serial". It configures the SDK and loads PPK and DPK unless they are "#". It then
        /// waits up to 60 s for a swipe, reads the tracks in the mode hsmmode selects, and takes a
        /// PIN. A chip card, a timeout or a "0" from a key load returns "0".
        /// </summary>
        public string pax_getcardinfo(string hsmmode, string PPK, string DPK)
        {
            BasicConfigurator.Configure();
            ILog log = LogManager.GetLogger(typeof(Verifone));
            log.Info(": DLL V." + dll_version + @":pax_getcardinfo:  INFO : Entered");


            try
            {
                string resp;
                string serno = null;

                string combString = "";
                string encPin = "";
                string encmsg = "";
                string[] values = null;
                string value = null;


                bool swiped = false;
                uint msStart, msCurrent, msEndOp, stStart, stCurrent, hrStart, hrCurrent, mnStart, mnCurrent;
                long endTime;

                config_Pax();

                baseSystem.beep();
                // The serial number read here becomes the last field of the reply.
                serno = baseSystem.readSN();
                ui.scrCls();

                byte[] termInfo;
                termInfo = baseSystem.getTermInfo();

                if (PPK != "#")
                {

                    // Key type "3" is pax_load_key's PPK path. A "0" from it is returned at once,
                    // and getCardInfo reports that as "Error:-108".
                    resp = pax_load_key("3", PPK);

                    if (resp == "0") return resp;
                }
                if (DPK != "#")
                {
                    resp = pax_load_key("2", DPK);

                    if (resp == "0") return resp;
                }


                //******** Card Swipe***********
                if (termInfo[0] == 0x23)
                {
                    // The prompt is shown only when the first byte of getTermInfo is 0x23; the
                    // wait below runs either way.
                    ui.scrShowText("%P1400%F1Swipe  Card %P1410Insert Card");
                }
                // magReset clears any earlier swipe before the wait starts.
                mag.magOpen();
                mag.magReset();

                msStart = Convert.ToUInt32(System.DateTime.Now.Millisecond);
                stStart = Convert.ToUInt32(System.DateTime.Now.Second);
                hrStart = Convert.ToUInt32(System.DateTime.Now.Hour);
                mnStart = Convert.ToUInt32(System.DateTime.Now.Minute);

                int TimeLimit = 60000;

                // The deadline is measured in milliseconds since midnight. A start at 13:59:30.500
                // gives 46,800,000 + 3,540,000 + 30,000 + 500 + 60,000 = 50,430,500. A check at
                // 14:00:30.600 gives 50,430,600, which ends the wait.
                endTime = (hrStart * 3600 * 1000) + (mnStart * 60 * 1000) + (stStart * 1000) + msStart + TimeLimit;  //60x1000=60s

                while (true)
                {
                    if (mag.magSwiped())
                    {
                        swiped = true;
                        break;
                    }
                    // A chip card ends the wait with swiped still false. The method then returns
                    // "0" and does not read the chip here.
                    if (icc.iccDetect(0x00))
                    {
                        break;
                    }

                    // The reader is polled once a second, so the deadline can pass by up to about
                    // a second before it is noticed.
                    Thread.Sleep(1000);

                    msCurrent = Convert.ToUInt32(System.DateTime.Now.Millisecond);
                    stCurrent = Convert.ToUInt32(System.DateTime.Now.Second);
                    hrCurrent = Convert.ToUInt32(System.DateTime.Now.Hour);
                    // Past midnight the hour counts on from 24.
                    if (hrCurrent < hrStart) hrCurrent += 24;
                    mnCurrent = Convert.ToUInt32(System.DateTime.Now.Minute);

                    msEndOp = (hrCurrent * 3600 * 1000) + (mnCurrent * 60 * 1000) + (stCurrent * 1000) + msCurrent;

                    if (msEndOp >= endTime)
                    {
                        ui.scrShowText("%P1400%F1Timed Out%P1410");
                        break;
                    }
                }


                ui.scrCls();
                if (swiped)
                {
                    name = expdt = cardno = track2data = msk_pan = null;
                    if (hsmmode == "0" || hsmmode == "2")
                    {
                        // Reads in CLEAR mode with 3 as the second argument. Both tracks must be
                        // present; otherwise the reader is closed and "0" is returned.
                        track_clr = mag.magRead(EncryptionMode.CLEAR, 3);

                        log.Info(": DLL V." + dll_version + @":pax_getcardinfo:  INFO : Track 1 len" + track_clr.track1?.Length);
                        if (track_clr.track1 == null)
                        {
                            log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR  : Track 1 is Empty");

                            mag.magClose();
                            return "0";
                        }

                        string Track1_data = System.Text.Encoding.ASCII.GetString(track_clr.track1);
                        // The first character of track 1 is dropped before the track is split on
                        // '^'.
                        Track1_data = Track1_data.Substring(1);





                        log.Info(": DLL V." + dll_version + @":pax_getcardinfo:  INFO : Track 2 len" + track_clr.track2?.Length);
                        if (track_clr.track2 == null)
                        {
                            log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR  : Track 2 is Empty");
                            mag.magClose();
                            return "0";
                        }


                        // Hex round trip: bytes 0x34 0x3D become "34-3D", then "343D", then the
                        // same bytes again. combString is therefore the track read as ASCII, here
                        // "4=".
                        value = BitConverter.ToString(track_clr.track2);

                        values = value.Split('-');

                        combString = "";
                        foreach (string cstring in values)
                        {
                            combString = combString + cstring;

                        }

                        int NumberOfCharacters = combString.Length;

                        byte[] raw = new byte[NumberOfCharacters / 2];

                        for (int i = 0; i < NumberOfCharacters; i += 2)
                        {
                            raw[i / 2] = Convert.ToByte(combString.Substring(i, 2), 16);
                        }

                        combString = System.Text.Encoding.ASCII.GetString(raw);

                        // The fields are used only if track 1 has at least 45 characters and track
                        // 2 at least 21. Track 1 gives the name (first 25 characters of field 1)
                        // and the expiry (first 4 of field 2). Track 2 gives the PAN before '='.
                        // These instance fields are cleared above, so when a check fails no value
                        // of the previous read is left in them.
                        if (Track1_data.Length >= 45 && (combString.Length >= 21))
                        {

                            string[] Track1_values = Track1_data.Split('^');
                            string[] Track2_values = combString.Split('=');

                            // Track 1 must split into at least three fields. Fewer makes the index
                            // throw IndexOutOfRangeException, which the final handler returns as
                            // "Error:-102".
                            if (Track1_values[0].Length >= 16 && Track1_values[1].Length >= 25 && Track1_values[2].Length >= 4 && Track2_values[0].Length >= 16 && Track2_values[1].Length >= 4)
                            {
                                name = Track1_values[1].Substring(0, 25);
                                expdt = Track1_values[2].Substring(0, 4);
                                cardno = Track2_values[0];
                                // Mode "0" returns track 2 as text, and mode "2" returns base64 of
                                // its UTF-8 bytes, e.g. "AB=12" becomes "QUI9MTI=".
                                if (hsmmode == "0")
                                    track2data = combString;
                                else if (hsmmode == "2")
                                    track2data=Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(combString));
                            }

                        }


                    }

                    if (hsmmode == "1")
                    {


                        // Mode "1" reads with SENCORD_ZONE. Track 2 stays a hex string and is not
                        // decoded, and the PAN comes from track 1's first field instead of from
                        // track 2.
                        track_bcd = mag.magRead(EncryptionMode.SENCORD_ZONE, 3);

                        log.Info(": DLL V." + dll_version + @":pax_getcardinfo:  INFO : Track 1 len" + track_bcd.track1?.Length);
                        if (track_bcd.track1 == null)
                        {
                            log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR  : Track 1 is Empty");

                            mag.magClose();
                            return "0";
                        }

                        string Track1_data = System.Text.Encoding.ASCII.GetString(track_bcd.track1);
                        Track1_data = Track1_data.Substring(1);




                        log.Info(": DLL V." + dll_version + @":pax_getcardinfo:  INFO : Track 2 len" + track_bcd.track2?.Length);
                        if (track_bcd.track2 == null)
                        {
                            log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR  : Track 2 is Empty");
                            mag.magClose();
                            return "0";
                        }


                        value = BitConverter.ToString(track_bcd.track2);

                        values = value.Split('-');

                        combString = "";
                        foreach (string cstring in values)
                        {
                            combString = combString + cstring;

                        }



                        if (Track1_data.Length >= 45 && (combString.Length >= 21))
                        {

                            string[] Track1_values = Track1_data.Split('^');
                            if (Track1_values[0].Length >= 16 && Track1_values[1].Length >= 25 && Track1_values[2].Length >= 4)
                            {
                                name = Track1_values[1].Substring(0, 25);
                                expdt = Track1_values[2].Substring(0, 4);
                                cardno = Track1_values[0];
                                track2data = combString;
                            }

                        }

                        // Masks all but the first six and last four digits: "1234567890123456"
                        // becomes "123456XXXXXX3456". When the field checks above failed, cardno
                        // is null and this throws; a PAN under 10 characters makes PadLeft throw.
                        // Both cases end as "Error:-102".
                        msk_pan = cardno.Substring(0, 6) + "X".PadLeft(cardno.Length - 10, 'X') + cardno.Substring(cardno.Length - 4);
                    }

                    if (hsmmode == "3")
                    {



                        // Mode "3" reads with PEDECRYPT and otherwise follows mode "1": track 2
                        // stays hex, and the PAN comes from track 1.
                        track = mag.magRead(EncryptionMode.PEDECRYPT, 3);

                        log.Info(": DLL V." + dll_version + @":pax_getcardinfo:  INFO : Track 1 len" + track.track1?.Length);
                        if (track.track1 == null)
                        {
                            log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR  : Track 1 is Empty");

                            mag.magClose();
                            return "0";
                        }

                        string Track1_data = System.Text.Encoding.ASCII.GetString(track.track1);
                        Track1_data = Track1_data.Substring(1);





                        log.Info(": DLL V." + dll_version + @":pax_getcardinfo:  INFO : Track 2 len" + track.track2?.Length);
                        if (track.track2 == null)
                        {
                            log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR  : Track 2 is Empty");
                            mag.magClose();
                            return "0";
                        }


                        value = BitConverter.ToString(track.track2);

                        values = value.Split('-');

                        combString = "";
                        foreach (string cstring in values)
                        {
                            combString = combString + cstring;

                        }



                        if (Track1_data.Length >= 45 && (combString.Length >= 21))
                        {

                            string[] Track1_values = Track1_data.Split('^');
                            if (Track1_values[0].Length >= 16 && Track1_values[1].Length >= 25 && Track1_values[2].Length >= 4)
                            {
                                name = Track1_values[1].Substring(0, 25);
                                expdt = Track1_values[2].Substring(0, 4);
                                cardno = Track1_values[0];
                                track2data = combString;
                            }

                        }

                        msk_pan = cardno.Substring(0, 6) + "X".PadLeft(cardno.Length - 10, 'X') + cardno.Substring(cardno.Length - 4);
                    }


                    ui.scrCls();
                    ui.scrShowText("%P1400%F1 ENTER  PIN:%P0020");


                    // The PIN block is requested against the unmasked cardno as ASCII bytes. A
                    // null cardno makes GetBytes throw ArgumentNullException, returned as
                    // "Error:-102"; a PedException from this call gives "Error:-106".
                    byte[] pin = ped.pedGetPinBlock(1, "4,6", System.Text.Encoding.ASCII.GetBytes(cardno), 0, 30000);
                    string strPin = BitConverter.ToString(pin);

                    ui.scrCls();

                    // Joins the hex pairs into one upper-case string, e.g. "1A-2B" becomes "1A2B".
                    values = strPin.Split('-');

                    encPin = "";
                    foreach (string cstring in values)
                    {
                        encPin = encPin + cstring;


                    }

                    mag.magClose();
                    if (hsmmode == "0" || hsmmode == "2")
                    {
                        // Modes "0" and "2" return the clear PAN, and modes "1" and "3" the masked
                        // one; both end with the serial number.
                        encmsg = "1|GET|" + cardno + "|" + expdt + "|" + track2data + "|" + name + "|" + encPin + "|" + serno;
                        return encmsg;
                    }
                    else if (hsmmode == "1" || hsmmode == "3")
                    {
                        encmsg = "1|GET|" + msk_pan + "|" + expdt + "|" + track2data + "|" + name + "|" + encPin + "|" + serno;
                        return encmsg;
                    }
                    return "0";
                }

                // Reached when no swipe happened: a chip card was detected or the wait timed out.
                mag.magClose();
                return "0";


            }
            catch (com.pax.mposapi.PedException ex3)
            {
                // PIN-pad errors map to "Error:-106" and reader errors to "Error:-103"; the
                // generic handlers below return "Error:-102".
                ui.scrCls();
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR  : [" + ex3.Message.ToString() + "]");
                mag.magClose();
                return "Error:-106";
            }

            catch (com.pax.mposapi.MagException ex2)
            {
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  Ecode: [" + ex2.exceptionCode + "]");
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  StTrc: [" + ex2.StackTrace + "]");
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  Src  : [" + ex2.Source + "]");
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR  : [" + ex2.Message.ToString() + "]");
                mag.magClose();
                return "Error:-103";
            }
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR  : [" + ex1.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR  : [" + ex2.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR  : [" + ex3.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR  : [" + ex4.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR  : [" + ex.Message.ToString() + "]");
                return "Error:-102";
            }

        }

        //===================PAX EMV====================
        public string PAX_emv(string Hsmmode, bool PinFlag)
        {

            // Reads a chip card through the PAX EMV kernel. Applications are registered, the
            // terminal parameters set, then an application is selected and its data read. Returns
            // "1|GET|PAN|expiry|track2|name", plus the PIN block when PinFlag is false. A non-zero
            // selection result is logged and returns "Error:-106", as an EMV error does. Only EMV
            // and magnetic-reader exceptions are caught; any other exception reaches the caller.
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));
            log.Info(": DLL V." + dll_version + @":EMV INIT");

            // The callback object is built with this instance and registered before any kernel
            // call, so it is in place when appSelect runs.
            EmvCB emvCB = new EmvCB(this);
            EmvManager emvManager = new EmvManager();
            emvManager.setCallbackHandler(emvCB);
            try
            {
                EMV_PARAM emvp;

                // Each entry gets a name, AID bytes, an explicit AidLen, and the same FloorLimit
                // of 100000 and Threshold of 50000.
                EMV_APPLIST application1 = new EMV_APPLIST();//Visa
                Array.Copy(Encoding.ASCII.GetBytes("Visa"), application1.AppName, Encoding.ASCII.GetBytes("Visa").Length);
                byte[] aid1 = new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x03, 0x10, 0x10 };
                Array.Copy(aid1, application1.AID, aid1.Length);
                application1.AidLen = 7;
                application1.FloorLimit = 100000;
                application1.Threshold = 50000;

                EMV_APPLIST application2 = new EMV_APPLIST();//American Express
                Array.Copy(Encoding.ASCII.GetBytes("american"), 0, application2.AppName, 0, Encoding.ASCII.GetBytes("american").Length);
                byte[] aid2 = new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x25, 0x01 };
                Array.Copy(aid2, 0, application2.AID, 0, aid2.Length);
                application2.AidLen = 6;
                application2.FloorLimit = 100000;
                application2.Threshold = 50000;

                EMV_APPLIST application3 = new EMV_APPLIST();//Maestro
                Array.Copy(Encoding.ASCII.GetBytes("mastero"), 0, application3.AppName, 0, Encoding.ASCII.GetBytes("mastero").Length);
                byte[] aid3 = new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x04, 0x30, 0x60 };
                Array.Copy(aid3, 0, application3.AID, 0, aid3.Length);
                application3.AidLen = 7;
                application3.FloorLimit = 100000;
                application3.Threshold = 50000;


                EMV_APPLIST application4 = new EMV_APPLIST();//MasterCard
                Array.Copy(Encoding.ASCII.GetBytes("mastercard"), 0, application4.AppName, 0, Encoding.ASCII.GetBytes("mastercard").Length);
                byte[] aid4 = new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x04, 0x99, 0x99 };
                Array.Copy(aid4, 0, application4.AID, 0, aid4.Length);
                application4.AidLen = 5;
                application4.FloorLimit = 100000;
                application4.Threshold = 50000;

                EMV_APPLIST application5 = new EMV_APPLIST();//RuPay
                Array.Copy(Encoding.ASCII.GetBytes("rupay"), 0, application5.AppName, 0, Encoding.ASCII.GetBytes("rupay").Length);
                byte[] aid5 = new byte[] { 0xA0, 0x00, 0x00, 0x05, 0x24, 0x10, 0x10 };
                Array.Copy(aid5, 0, application5.AID, 0, aid5.Length);
                application5.AidLen = 5;
                application5.FloorLimit = 100000;
                application5.Threshold = 50000;

                EMV_APPLIST application6 = new EMV_APPLIST();//Master
                Array.Copy(Encoding.ASCII.GetBytes("Master"), application6.AppName, Encoding.ASCII.GetBytes("Master").Length);
                byte[] aid6 = new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x04, 0x10, 0x10 };
                Array.Copy(aid6, application6.AID, aid6.Length);
                application6.AidLen = 5;
                application6.FloorLimit = 100000;
                application6.Threshold = 50000;
   

                
                emvManager.addApp(application1);
                emvManager.addApp(application2);
                emvManager.addApp(application3);
                emvManager.addApp(application5);
                emvManager.addApp(application6);




                // Read, modify, write back: getParameter supplies the kernel's current set, so
                // fields not assigned here keep their values through setParameter.
                emvp = emvManager.getParameter();


                // Country, reference currency and transaction currency all receive the same two
                // bytes.
                emvp.CountryCode[0] = 0x01;
                emvp.CountryCode[1] = 0x24;

                Array.Copy(Encoding.ASCII.GetBytes("111111111111111"), emvp.MerchId, 15);

                emvp.ReferCurrCode[0] = 0x01;
                emvp.ReferCurrCode[1] = 0x24;


                Array.Copy(Encoding.ASCII.GetBytes("12345678"), emvp.TermId, 8);

                emvp.TransCurrCode[0] = 0x01;
                emvp.TransCurrCode[1] = 0x24;
                Array.Copy(new byte[] { 0xe0, 0xf8, 0xe8 }, emvp.Capability, 3);
                emvManager.setParameter(emvp);
                // A non-zero result is only logged; the method then falls through to the final
                // "Error:-106".
                int ret = emvManager.appSelect(0x00, 0x00, 0x00);

                if (ret != 0)
                {
                    log.Info(": DLL V." + dll_version + @":PAX_emv ret1" + ret);
                }
                else
                {
                    // Application data must be read before the TLV lookups below.
                    emvManager.readAppData();
                    
                    string cardno = "";
                    string expdt = "";
                    string tk2 = "";
                    string holderName = "";
                    byte[] pin;
                    string pinBlock = "";

                    if (Hsmmode == "0" || Hsmmode == "2")
                    {
                        // Only this lookup is null-checked; when it returns null, tk2 stays "". In
                        // clear mode the hex text is decoded back to ASCII, so tk2 holds the track
                        // as read.
                        DataWithEncryptionMode track2Tlv = emvManager.getTLVData(0x57, EncryptionMode.CLEAR, 3);
                        if (track2Tlv != null)
                        {
                            tk2 = BitConverter.ToString(track2Tlv.data);
                            tk2 = tk2.Replace("-", "");
                            int NumberOfCharacters_track = tk2.Length;

                            byte[] raw_track = new byte[NumberOfCharacters_track / 2];

                            for (int i = 0; i < NumberOfCharacters_track; i += 2)
                            {
                                raw_track[i / 2] = Convert.ToByte(tk2.Substring(i, 2), 16);
                            }

                            tk2 = System.Text.Encoding.ASCII.GetString(raw_track);
                        }
                        if (Hsmmode == "2")
                        {
                            tk2 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(tk2));
                        }

                        DataWithEncryptionMode panTlv = emvManager.getTLVData(0x5A, EncryptionMode.CLEAR, 3);
                        // The PAN is the hex text of its bytes, so 0x12 0x34 becomes "1234". It is
                        // not decoded to ASCII as the name is.
                        cardno = BitConverter.ToString(panTlv.data);
                        cardno = cardno.Replace("-", "");

                        DataWithEncryptionMode nameTlv = emvManager.getTLVData(0x5F20, EncryptionMode.CLEAR, 3);
                        holderName = BitConverter.ToString(nameTlv.data);
                        holderName = holderName.Replace("-", "");
                        byte[] raw = new byte[holderName.Length / 2];
                        for (int i = 0; i < raw.Length; i++)
                        {
                            raw[i] = Convert.ToByte(holderName.Substring(i * 2, 2), 16);
                        }
                        // Name bytes go from hex text back to bytes and then to ASCII, e.g. 0x41
                        // 0x42 gives "AB".
                        holderName = System.Text.Encoding.ASCII.GetString(raw);

                        DataWithEncryptionMode expiryTlv = emvManager.getTLVData(0x5F24, EncryptionMode.CLEAR, 3);
                        // The expiry stays as hex text. Bytes 0x25 0x12 0x31 give "251231", of
                        // which the reply keeps "2512".
                        expdt = BitConverter.ToString(expiryTlv.data);
                        expdt = expdt.Replace("-", "");
                    }
                    if (Hsmmode == "1")
                    {

                       // Mode "1" fetches track 2, name and expiry with SENCORD_ZONE but the PAN
                       // in CLEAR; track 2 stays hex text.
                       DataWithEncryptionMode track2Tlv = emvManager.getTLVData(0x57, EncryptionMode.SENCORD_ZONE, 3);
                        if (track2Tlv != null)
                        {
                            tk2 = BitConverter.ToString(track2Tlv.data);
                            tk2 = tk2.Replace("-", "");
                        }

                        DataWithEncryptionMode panTlv = emvManager.getTLVData(0x5A, EncryptionMode.CLEAR, 3);
                        cardno = BitConverter.ToString(panTlv.data);
                        cardno = cardno.Replace("-", "");
                        // Writes the masked PAN to the msk_pan field, using the same masking as
                        // pax_getcardinfo.
                        msk_pan = cardno.Substring(0, 6) + "X".PadLeft(cardno.Length - 10, 'X') + cardno.Substring(cardno.Length - 4);

                        DataWithEncryptionMode nameTlv = emvManager.getTLVData(0x5F20, EncryptionMode.SENCORD_ZONE, 3);
                        holderName = BitConverter.ToString(nameTlv.data);
                        holderName = holderName.Replace("-", "");
                        byte[] raw = new byte[holderName.Length / 2];
                        for (int i = 0; i < raw.Length; i++)
                        {
                            raw[i] = Convert.ToByte(holderName.Substring(i * 2, 2), 16);
                        }
                        holderName = System.Text.Encoding.ASCII.GetString(raw);

                        DataWithEncryptionMode expiryTlv = emvManager.getTLVData(0x5F24, EncryptionMode.SENCORD_ZONE, 3);
                        expdt = BitConverter.ToString(expiryTlv.data);
                        expdt = expdt.Replace("-", "");
                    }

                    if (Hsmmode == "3")
                    {

                        // Mode "3" mirrors mode "1", using PEDECRYPT instead.
                        DataWithEncryptionMode track2Tlv = emvManager.getTLVData(0x57, EncryptionMode.PEDECRYPT, 3);
                        if (track2Tlv != null)
                        {
                            tk2 = BitConverter.ToString(track2Tlv.data);
                            tk2 = tk2.Replace("-", "");
                        }

                        DataWithEncryptionMode panTlv = emvManager.getTLVData(0x5A, EncryptionMode.CLEAR, 3);
                        cardno = BitConverter.ToString(panTlv.data);
                        cardno = cardno.Replace("-", "");
                        msk_pan = cardno.Substring(0, 6) + "X".PadLeft(cardno.Length - 10, 'X') + cardno.Substring(cardno.Length - 4);

                        DataWithEncryptionMode nameTlv = emvManager.getTLVData(0x5F20, EncryptionMode.PEDECRYPT, 3);
                        holderName = BitConverter.ToString(nameTlv.data);
                        holderName = holderName.Replace("-", "");
                        byte[] raw = new byte[holderName.Length / 2];
                        for (int i = 0; i < raw.Length; i++)
                        {
                            raw[i] = Convert.ToByte(holderName.Substring(i * 2, 2), 16);
                        }
                        holderName = System.Text.Encoding.ASCII.GetString(raw);

                        DataWithEncryptionMode expiryTlv = emvManager.getTLVData(0x5F24, EncryptionMode.PEDECRYPT, 3);
                        expdt = BitConverter.ToString(expiryTlv.data);
                        expdt = expdt.Replace("-", "");
                    }

                    // When PinFlag is false, the PIN is taken against the PAN read from the card,
                    // and the PIN block becomes the last field of the reply.
                    if (!PinFlag)
                    {
                        baseSystem.beep();
                        ui.scrCls();
                        ui.scrShowText("%P1400%F1 ENTER  PIN:%P0020");
                         pin = ped.pedGetPinBlock(1, "4,6", Encoding.ASCII.GetBytes(cardno), 0, 30000);

                        string strPin = BitConverter.ToString(pin);
                        pinBlock = strPin.Replace("-", "");

                        ui.scrCls();
                        if (Hsmmode == "0" || Hsmmode == "2")
                            return "1|GET|" + cardno + "|" + expdt.Substring(0, 4) + "|" + tk2 + "|" + holderName + "|" + pinBlock;
                        else
                            return "1|GET|" + msk_pan + "|" + expdt.Substring(0, 4) + "|" + tk2 + "|" + holderName + "|" + pinBlock;
                    }
                    else
                    {
                        // With PinFlag set there is no PIN field, and cardno is used whatever the
                        // mode.
                        return "1|GET|" + cardno + "|" + expdt.Substring(0, 4) + "|" + tk2 + "|" + holderName;
                    }



                }




            }
            catch (com.pax.mposapi.EmvException ex3)
            {
                log.Error(": DLL V." + dll_version + @":emv:  ERR  : [" + ex3.Message.ToString() + "]");
                mag.magClose();
                return "Error:-106";
            }

            catch (com.pax.mposapi.MagException ex2)
            {
                log.Error(": DLL V." + dll_version + @":emv:  Ecode: [" + ex2.exceptionCode + "]");
                log.Error(": DLL V." + dll_version + @":emv:  StTrc: [" + ex2.StackTrace + "]");
                log.Error(": DLL V." + dll_version + @":emv:  Src  : [" + ex2.Source + "]");
                log.Error(": DLL V." + dll_version + @":emv:  ERR  : [" + ex2.Message.ToString() + "]");
                mag.magClose();
                return "Error:-103";
            }
            return "Error:-106";

        }



        //========================getCardInfo==========
        public string getCardInfo(string hsmMode, string PPK, string DPK)//      (L1,L2)
        {

            // Reads card data after checking PPK and DPK: each must be "#" or exactly 32
            // characters matching the hex pattern, otherwise "Error:-108". For modes below 5, PAX
            // goes to pax_getcardinfo and the native device to Func_getcardinfo. Serial devices
            // send request type "8" with "hsm|PPK|DPK" for modes below 4. Serial failures give
            // "Error:-110" or the device's "Error:-nnn"; exceptions give "Error:-102".
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));


            try
            {
                string resMsg = null;
                string inputdata = null;
                // A non-number throws FormatException here, before the key checks, and returns
                // "Error:-102". Negative values pass the upper-bound checks below.
                int hsm = Convert.ToInt32(hsmMode);




                log.Info(": DLL V." + dll_version + @":GetCardInfo    :  INFO : Entered ##########---");






                string reqMsg = null;

                string path = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad.log";
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                if (PPK != "#")
                {
                    if (validate.IsMatch(PPK))
                    {
                        if (PPK.Length != 32)
                        {
                            return "Error:-108";
                        }
                    }
                    else
                    {
                        return "Error:-108";
                    }
                }
                if (DPK != "#")
                {
                    if (validate.IsMatch(DPK))
                    {
                        if (DPK.Length != 32)
                        {
                            return "Error:-108";
                        }
                    }
                    else
                    {
                        return "Error:-108";
                    }
                }

                string devname, PORT;
                devname = null;
                PORT = readPortName(ref devname);
                log.Info(": DLL V." + dll_version + @":GetCardInfo    :  INFO : Port-" + PORT);
                if (string.IsNullOrEmpty(PORT) | PORT == "0")
                {
                    return "Error:-108";
                }
                if (devname == "PAX")
                {


                    if (hsm < 5)
                    {
                        reqMsg = pax_getcardinfo(hsmMode, PPK, DPK);

                        // "0" or an empty result becomes "Error:-108"; "Error:-" strings from
                        // pax_getcardinfo are returned as they are.
                        if (string.IsNullOrEmpty(reqMsg) | reqMsg == "0")
                        {
                            return "Error:-108";
                        }
                        return reqMsg;
                    }
                    else
                    {
                        return "Error:-108";
                    }
                }
                else if (devname == "SUNYARD")
                {
                    //-------------------------Code Specific to Sunyard Pinpad SDK
                    if (hsm < 5)
                    {
                        reqMsg = Func_getcardinfo(hsmMode, PPK, DPK);

                        if (string.IsNullOrEmpty(reqMsg) | reqMsg == "0")
                        {
                            return "Error:-108";
                        }
                        return reqMsg;
                    }
                    else
                    {
                        return "Error:-108";
                    }
                    //-------------------------Code Specific to Sunyard Pinpad SDK
                }
                else
                {
                    if (hsm < 4)
                    {
                        // Mode 2 is sent as "0", so the device returns clear data, and the track
                        // field is base64-encoded below.
                        if (hsm == 2)
                        {
                            inputdata = "0" + "|" + PPK + "|" + DPK;
                        }
                        else
                        {
                            // For example, mode "1" with both keys "#" sends "1|#|#".
                            inputdata = hsm + "|" + PPK + "|" + DPK;
                        }



                        resMsg = form_Req_Msg("8", inputdata, "");
                        // Guards against "0" and against a reply too short to hold a length and a
                        // result code.
                        if (resMsg == "0" || resMsg.Length < 4)
                        {

                            return "Error:-110";
                        }

                        // The payload's result code follows the three-digit length; "0" carries a
                        // three-digit error code after it.
                        if (resMsg.Substring(3, 1) == "0")
                        {
                            return "Error:-" + resMsg.Substring(4, 3);
                        }
                        // A length below 48 fails. An "Error:-nnn" reply never gets past this
                        // point: its character at index 3 is "o", Convert.ToInt32("Err") then
                        // throws, and the method returns "Error:-102".
                        if (Convert.ToInt32(resMsg.Substring(0, 3)) < 48)
                        {
                            //STX+LLL+RespCode+ETX
                            return "Error:-110";
                        }
                        if (resMsg.Substring(0, 5) == "Error")
                        {
                            return resMsg;
                        }
                        resMsg = resMsg.Substring(3);
                        if (resMsg.Substring(0, 1) != "0")
                        {
                            if (hsmMode == "2")
                            {
                                // Base64-encodes the fifth '|' field, where track data sits in the
                                // "1|GET|PAN|expiry|track2|..." shape; "1234=56" becomes
                                // "MTIzND01Ng==". Every field gets a trailing '|', which TrimEnd
                                // removes below.
                                string[] vall = resMsg.Split('|');
                                string base_str = "";
                                int i = 0;
                                foreach (string value in vall)
                                {
                                    i++;
                                    if (i == 5)
                                    {
                                        base_str = base_str + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value)) + "|";
                                    }
                                    else
                                    {
                                        base_str = base_str + value + "|";
                                    }

                                }
                                resMsg = base_str;
                            }
                            // TrimEnd also strips any '|' the device left at the end.
                            return resMsg.TrimEnd('|');
                        }
                        return "Error:-110";
                    }

                    return "Error:-110";
                }
            }
            
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":GetCardInfo    :  ERR  : [" + ex1.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":GetCardInfo    :  ERR  : [" + ex2.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":GetCardInfo    :  ERR  : [" + ex3.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":GetCardInfo    :  ERR  : [" + ex4.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":GetCardInfo    :  ERR  : [" + ex.Message.ToString() + "]");
                return "Error:-102";
            }
        }

        //========================loadKey==========
        public string loadKey(string keyType, string keyValue)
        {
            // Loads one key after checking that keyValue is 32 characters matching the hex
            // pattern. PAX uses pax_load_key, the native device uses Func_loadkey, and serial
            // devices use request type "6". Failures give "Error:-105" and exceptions
            // "Error:-102". Success is reported as "1", so the check value pax_load_key computes
            // for types "0" and "1" is not passed on.
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));


            try
            {
                log.Info(": DLL V." + dll_version + @":loadKey        :  INFO : Entered");


                string reqMsg = null;


                string path = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad.log";
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                string devname = null;
                string PORT = readPortName(ref devname);
                if (string.IsNullOrEmpty(PORT) | PORT == "0")
                {
                    return "Error:-105";
                }

                if (validate.IsMatch(keyValue))
                {
                    if (keyValue.Length != 32)
                    {
                        return "Error:-105";
                    }
                }
                else
                {
                    return "Error:-105";
                }

                if (devname == "PAX")
                {
                    config_Pax();

                    reqMsg = pax_load_key(keyType, keyValue);

                    if (reqMsg == "0")
                    {
                        return "Error:-105";
                    }
                    return "1";
                }
                else if (devname == "SUNYARD")
                {
                    //-------------------------Code Specific to Sunyard Pinpad SDK
                    reqMsg = Func_loadkey(keyType, keyValue);

                    if (string.IsNullOrEmpty(reqMsg) | reqMsg == "0")
                    {
                        return "Error:-105";
                    }
                    return "1";
                    //-------------------------Code Specific to Sunyard Pinpad SDK
                }
                else
                {
                    // keyType and keyValue are joined without a separator: type "0" with a
                    // 32-character key gives 33 characters of data and length "033".
                    reqMsg = form_Req_Msg("6", keyType, keyValue);
                    if (reqMsg == "0" || reqMsg.StartsWith("Error"))
                    {
                        return "Error:-105";
                    }
                    // After the length is dropped, any payload that does not start with "0" counts
                    // as loaded.
                    if (reqMsg.Length > 3)
                    {
                        reqMsg = reqMsg.Substring(3);
                    }
                    if (reqMsg.Substring(0, 1) != "0")
                    {
                        return "1";
                    }
                    return "Error:-105";
                }

            }
            
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":loadKey        :  ERR  : [" + ex1.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":loadKey        :  ERR  : [" + ex2.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":loadKey        :  ERR  : [" + ex3.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":loadKey        :  ERR  : [" + ex4.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":loadKey        :  ERR  : [" + ex.Message.ToString() + "]");
                return "Error:-102";
            }
        }



        /// <summary>
        /// Writes a 16-byte key, built from 32 hex characters, into the PAX PIN pad. Types "0" and
        /// "1" write from source index 0 into slots 1 and 2, then return "1|" plus a locally
        /// computed check value. Types "3" (PPK) and "2" (DPK) name as their source the type and
        /// slot that "0" and "1" write (2/1 and 4/2). Any other type returns "1" without writing.
        /// </summary>
        public string pax_load_key(string keyType, string keyValue)
        {
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));
            log.Info(": DLL V." + dll_version + @":pax_load_key   :  INFO : Entered#######");


            ST_KEY_INFO KeyInfo = new ST_KEY_INFO();
            ST_KCV_INFO KcvInfo = new ST_KCV_INFO();
            ST_KCV_INFO KcvInfo1 = new ST_KCV_INFO();

            string KCV;
            byte[] key = null;
            // The length is checked before the try. A 32-character string with a non-hex character
            // makes GetByte return null; key.Length then throws NullReferenceException inside the
            // try, and the method returns "0".
            if (keyValue.Length != 32)
                return "0";
            key = GetByte(keyValue);
            try
            {




                if (keyType == "0")
                {
                    ui.scrCls();
                    ui.scrShowText("%P1400%F1Loading TMK1.");
                    // The 3-second sleeps keep each message on screen, so a type "0" load takes
                    // over 6 s.
                    System.Threading.Thread.Sleep(3000);
                    KeyInfo.ucSrcKeyIdx = 0x00;
                    KeyInfo.ucDstKeyIdx = 1;
                    KeyInfo.ucDstKeyType = 2;
                    KeyInfo.iDstKeyLen = Convert.ToByte(key.Length);

                    Array.Copy(key, KeyInfo.aucDstKeyValue, key.Length);

                    KcvInfo.iCheckMode = 0x01;
                    KcvInfo.iCheckMode = 0x01;
                    KcvInfo.isForGetKcv = true;
                    KcvInfo.aucCheckBuf[0] = 0x04;
                    ped.pedWriteKey(KeyInfo, KcvInfo);
                    // The check value is computed here from the clear key, not read from the
                    // device. A key whose two 8-byte halves are equal is refused by the TripleDES
                    // provider, so Generate_KCV returns "Error". This then returns "0", after the
                    // key has already been written.
                    KCV = Generate_KCV(key);

                    if (KCV == "Error")
                    {

                        return "0";
                    }


                    log.Info(": DLL V." + dll_version + @":pax_load_key   :  INFO : Genarated TMK1 KCV " + KCV);
                    ui.scrCls();
                    ui.scrShowText("%P1400%F1TMK1 Loaded..");
                    System.Threading.Thread.Sleep(3000);

                    ui.scrCls();

                    log.Info(": DLL V." + dll_version + @":pax_load_key   :  INFO : TMK(PIN) Loaded");
                    return "1|" + KCV;
                }
                else if (keyType == "1")
                {
                    ui.scrCls();
                    ui.scrShowText("%P1400%F1Loading TMK2.");
                    System.Threading.Thread.Sleep(3000);
                    KeyInfo.ucSrcKeyIdx = 0x00;
                    KeyInfo.ucDstKeyIdx = 2;
                    KeyInfo.ucDstKeyType = 4;
                    KeyInfo.iDstKeyLen = Convert.ToByte(key.Length);
                    Array.Copy(key, KeyInfo.aucDstKeyValue, key.Length);

                    KcvInfo.iCheckMode = 0x01;
                    KcvInfo.iCheckMode = 0x01;
                    KcvInfo.isForGetKcv = true;
                    KcvInfo.aucCheckBuf[0] = 0x04;
                    ped.pedWriteKey(KeyInfo, KcvInfo);
                    KCV = Generate_KCV(key);
                    if (KCV == "Error")
                    {

                        return "0";
                    }


                    log.Info(": DLL V." + dll_version + @":pax_load_key   :  INFO : Genarated TMK2 KCV " + KCV);
                    ui.scrCls();
                    ui.scrShowText("%P1400%F1TMK2 Loaded..");
                    System.Threading.Thread.Sleep(3000);
                    ui.scrCls();





                    log.Info(": DLL V." + dll_version + @":pax_load_key   :  INFO : TMK(CARD) Loaded");
                    return "1|" + KCV;
                }
                else if (keyType == "3")
                {
                    ui.scrCls();
                    ui.scrShowText("%P1400%F1Loading PPK..");
                    log.Info(": DLL V." + dll_version + @":pax_load_key   :  INFO : Loading PPK");

                    // PPK write: from source key type 2 at slot 1, where type "0" writes, into
                    // slot 1 as type 3.
                    KeyInfo.ucSrcKeyType = 2;
                    KeyInfo.ucSrcKeyIdx = 1;
                    KeyInfo.ucDstKeyIdx = 1;
                    KeyInfo.ucDstKeyType = 3;
                    KeyInfo.iDstKeyLen = Convert.ToByte(key.Length);
                    Array.Copy(key, KeyInfo.aucDstKeyValue, key.Length);

                    KcvInfo.iCheckMode = 0x03;
                    KcvInfo.isForGetKcv = true;
                    KcvInfo.aucCheckBuf[0] = 0x04;
                    ped.pedWriteKey(KeyInfo, KcvInfo);


                    ui.scrCls();
                    ui.scrShowText("%P1400%F1 PPK Loaded");
                    System.Threading.Thread.Sleep(3000);
                    ui.scrCls();

                    log.Info(": DLL V." + dll_version + @":pax_load_key   :  INFO : PPK loaded");

                    return "1";
                }
                else if (keyType == "2")
                {
                    ui.scrCls();
                    ui.scrShowText("%P1400%F1Loading DPK..");
                    log.Info(": DLL V." + dll_version + @":pax_load_key   :  INFO : Loading DPK");
                    System.Threading.Thread.Sleep(3000);

                    // DPK write: from source type 4 at slot 2, where type "1" writes, into slot 3
                    // as type 5.
                    KeyInfo.ucSrcKeyType = 4;
                    KeyInfo.ucSrcKeyIdx = 2;
                    KeyInfo.ucDstKeyIdx = 3;
                    KeyInfo.ucDstKeyType = 5;
                    KeyInfo.iDstKeyLen = Convert.ToByte(key.Length);
                    Array.Copy(key, KeyInfo.aucDstKeyValue, key.Length);

                    KcvInfo.iCheckMode = 0x01;
                    KcvInfo.iCheckMode = 0x04;
                    KcvInfo.isForGetKcv = true;
                    KcvInfo.aucCheckBuf[0] = 0x04;
                    ped.pedWriteKey(KeyInfo, KcvInfo);

                    ui.scrCls();
                    ui.scrShowText("%P1400%F1 DPK Loaded");
                    System.Threading.Thread.Sleep(3000);
                    ui.scrCls();

                    log.Info(": DLL V." + dll_version + @":pax_load_key   :  INFO :  DPK Loaded");
                    return "1";

                }
                else
                {
                    // Unrecognized types report success without writing anything.
                    return "1";
                }
            }
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":pax_load_key     :  ERR  : [" + ex1.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":pax_load_key     :  ERR  : [" + ex2.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":pax_load_key     :  ERR  : [" + ex3.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":pax_load_key     :  ERR  : [" + ex4.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (Exception ex)
            {
                // Only this handler returns "0"; the specific handlers above return "Error:-102".
                log.Error(": DLL V." + dll_version + @":pax_load_key     : ERR : [" + ex.Message.ToString() + "]");
                return "0";
            }
        }


        /// <summary>
        /// Parses pairs of hex characters into bytes, e.g. "0A1F" gives 0x0A, 0x1F. An odd trailing
        /// character is ignored. An invalid pair makes Convert.ToByte throw, the error is logged,
        /// and null is returned.
        /// </summary>
        public byte[] GetByte(string KEY)
        {
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));

            byte[] keybyte = null;

            try
            {


                int NumberOfCharacters = KEY.Length / 2;

                byte[] raw = new byte[NumberOfCharacters];
                for (int i = 0; i <= NumberOfCharacters - 1; i++)
                {
                    raw[i] = Convert.ToByte(KEY.Substring(i * 2, 2), 16);

                }
                keybyte = raw;
            }

           
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":GetByte       :  ERR  : [" + ex1.Message.ToString() + "]");
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":GetByte       :  ERR  : [" + ex2.Message.ToString() + "]");
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":GetByte       :  ERR  : [" + ex3.Message.ToString() + "]");
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":GetByte       :  ERR  : [" + ex4.Message.ToString() + "]");
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":GetByte       : ERR : [" + ex.Message.ToString() + "]");
            }
            return keybyte;
        }

        /// <summary>
        /// Encrypts 16 zero bytes with 3DES in ECB mode under keyval and returns the first three
        /// cipher bytes as six hex digits. BitConverter gives "AB-CD-EF-...", Substring(0, 8) keeps
        /// "AB-CD-EF", and the loop removes the dashes to give "ABCDEF".
        /// </summary>
        public string Generate_KCV(byte[] keyval)
        {
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));
            log.Info(": DLL V." + dll_version + @":Generate_KCV   :  INFO : Entered");

            string kcv = "";
            string[] values = null;

            TripleDESCryptoServiceProvider provider = null;
            byte[] encrypted = null;

            // ECB does not use the IV, so this zero value has no effect on the result.
            byte[] IV = new byte[8];
            byte[] zeroBlocks = new byte[16];
            try
            {

                provider = new TripleDESCryptoServiceProvider();
                // keyval must be 16 or 24 bytes. Other lengths and weak keys make the setter throw
                // CryptographicException, which reaches the last handler and returns "Error". A
                // null key throws ArgumentNullException instead and returns "Error:-102".
                provider.Key = keyval;
                // Zero padding adds nothing, because 16 bytes is already two whole blocks.
                provider.Padding = PaddingMode.Zeros;
                provider.IV = IV;
                provider.Mode = CipherMode.ECB;
                ICryptoTransform encryptor = provider.CreateEncryptor();
                encrypted = encryptor.TransformFinalBlock(zeroBlocks, 0, zeroBlocks.Length);
                kcv = BitConverter.ToString(encrypted).Substring(0, 8);

                provider.Clear();

                values = kcv.Split('-');

                kcv = "";
                foreach (string cstring in values)
                {
                    kcv += cstring;

                }
                log.Info(": DLL V." + dll_version + @":Generate_KCV   :  INFO : KCV " + kcv);
                return kcv;
            }
           
            catch (System.ArgumentException ex1)
            {
                log.Info(": DLL V." + dll_version + @":Generate_KCV   :  ERR  : [" + ex1.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":Generate_KCV   :  ERR  : [" + ex2.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":Generate_KCV   :  ERR  : [" + ex3.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":Generate_KCV   :  ERR  : [" + ex4.Message.ToString() + "]");
                return "Error:-102";
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":Generate_KCV   :  ERR  : [" + ex.Message.ToString() + "]");
                return "Error";
            }
        }

        //=====================generatePinBlock==========
        public string generatePinBlock(string keyValue)
        {

            // Splits keyValue at '|' and sends the first part, then "|" and the second part, as
            // request type "3"; "AB|CD|EF" sends "AB|CD". The payload after the length must be at
            // least 16 characters and must not start with "0", otherwise "Error:-106". Any
            // exception, such as input without '|', returns "Error".
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));

            try
            {
                string[] dataIn;
                string dataIn1 = null;
                string dataIn2 = null;
                dataIn = keyValue.Split('|');
                dataIn1 = dataIn[0];
                dataIn2 = "|" + dataIn[1];

                string resp = null;


                resp = form_Req_Msg("3", dataIn1, dataIn2);
                if (resp == "0")
                {

                    return "Error:-106";
                }
                if (Convert.ToInt32(resp.Substring(0, 3)) < 16)
                {

                    return "Error:-106";
                }
                resp = resp.Substring(3);
                if (resp.Substring(0, 1) != "0")
                {
                    return resp;
                }
                return "Error:-106";
            }
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":generatePinBlock:  ERR  : [" + ex1.Message.ToString() + "]");

            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":generatePinBlock:  ERR  : [" + ex2.Message.ToString() + "]");

            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":generatePinBlock:  ERR  : [" + ex3.Message.ToString() + "]");

            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":generatePinBlock:  ERR  : [" + ex4.Message.ToString() + "]");

            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":generatePinBlock: ERR : [" + ex.Message.ToString() + "]");

            }
            return "Error";
        }


        public byte[] BCDConvertion(string asciiArr, ref int intRes)
        {

            // Packs a string of digits and hex letters A-F two characters per byte, with intRes
            // reporting the bytes written. '=' is recognised only as the first character of a pair
            // (as 6), and a trailing odd character is not read. Any exception yields a single zero
            // byte with intRes 0.
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));

            int i = 0, j = 0;
            // The output has Length / 2 bytes; "12D5" gives 0x12, 0xD5 and intRes 2.
            byte[] tmpArr = new byte[asciiArr.Length / 2];
            int byteValue = 0;
            int lowNibble = 0;



            try
            {
                while (i < asciiArr.Length - 1)
                {

                    string curValue = asciiArr.Substring(i, 1);
                    // 'D' is mapped to 13 only in the first position of a pair, so "D5" gives 13 ×
                    // 16 + 5 = 213 (0xD5). Lower-case letters are not mapped: Convert.ToInt16("a")
                    // throws FormatException, and the catch returns one zero byte.
                    if (curValue == "D")
                    {
                        curValue = "13";


                    }

                    else if (curValue == "=")
                    {
                        curValue = "6";

                    }

                    else
                    {
                        if ((Convert.ToInt32(curValue[0]) > 47) & (Convert.ToInt32(curValue[0]) < 58))
                        {
                            curValue = Convert.ToString(Convert.ToInt32(curValue[0]) - 48);


                        }
                        else if ((Convert.ToInt32(curValue[0]) >= 65) & (Convert.ToInt32(curValue[0]) <= 70))
                        {
                            curValue = Convert.ToString(Convert.ToInt32(curValue[0]) - 55);
                        }


                    }
                    byteValue = Convert.ToInt16(curValue);



                    curValue = asciiArr.Substring(i + 1, 1);
                    if ((Convert.ToInt32(curValue[0]) > 47) & (Convert.ToInt32(curValue[0]) < 58))
                    {
                        curValue = Convert.ToString(Convert.ToInt32(curValue[0]) - 48);
                    }
                    else if ((Convert.ToInt32(curValue[0]) >= 65) & (Convert.ToInt32(curValue[0]) <= 70))
                    {
                        curValue = Convert.ToString(Convert.ToInt32(curValue[0]) - 55);
                    }
                    lowNibble = Convert.ToInt16(curValue);
                    byteValue *= 16;
                    byteValue += lowNibble;
                    tmpArr[j] = Convert.ToByte(byteValue);
                    j++;
                    i = i + 2;




                }
                intRes = j;
                return tmpArr;
            }

           
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":BCDConvertion        : ERR : [" + ex1.Message.ToString() + "]");
                intRes = 0;
                tmpArr = new byte[1];
                tmpArr[0] = 0;
                return tmpArr;
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":BCDConvertion        : ERR : [" + ex2.Message.ToString() + "]");
                intRes = 0;
                tmpArr = new byte[1];
                tmpArr[0] = 0;
                return tmpArr;
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":BCDConvertion        : ERR : [" + ex3.Message.ToString() + "]");
                intRes = 0;
                tmpArr = new byte[1];
                tmpArr[0] = 0;
                return tmpArr;
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":BCDConvertion        : ERR : [" + ex4.Message.ToString() + "]");
                intRes = 0;
                tmpArr = new byte[1];
                tmpArr[0] = 0;
                return tmpArr;
            }
            catch (Exception ex)
            {

                log.Info(": DLL V." + dll_version + @":BCDConvertion        : ERR : [" + ex.Message.ToString() + "]");
                intRes = 0;
                tmpArr = new byte[1];
                tmpArr[0] = 0;
                return tmpArr;

            }

        }

        //=======readPortName==
        public string readPortName(ref string devname)
        {

            // Finds the pinpad by enumerating Win32_PnPEntity objects of one device class through
            // WMI and matching each entity's Name against device substrings in a fixed order; the
            // first match ends the scan. Sets devname and returns the COM name (e.g. "COM7"), "1"
            // for a native-DLL device, "0" after an exception, or null when nothing matches.
            // Name-matched ports are written to pinpad.inf. A "Sagem" entity reads that file, or
            // probes ports to fill it.
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));

            log.Info(": DLL V." + dll_version + @":ReadPortName   :  INFO : Entered ##########---");
            ManagementObjectSearcher searcher = null;
            string path = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad.log";
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            string deviceName = null;
            string port_addr = null;

            int comIndex = 0;
            string origname = "";
            string infpath = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "pinpad.inf";
            bool portFound = false;
            int errno = 0;
            try
            {

                // The query filters by a class GUID, so only entities of that class are visited,
                // in the order WMI returns them. With several pinpads attached, that order decides
                // which one is used.
                searcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\"");
                foreach (ManagementObject Mo in searcher.Get())
                {

                    deviceName = Mo.GetPropertyValue("Name").ToString();


                    string comPrefix = "COM";
                  
                    if ((deviceName.IndexOf("PAX")) != -1)
                    {
                        comIndex = deviceName.IndexOf(comPrefix);
                        // Takes everything from "COM" to the end and trims ')', so "PAX Port
                        // (COM7)" gives "COM7". A name without "COM" makes IndexOf return -1 and
                        // Substring throw; the method then deletes pinpad.inf and returns "0".
                        port_addr = deviceName.Substring(comIndex, deviceName.Length - comIndex).TrimEnd(')');
                        devname = "PAX";

                        log.Info(": DLL V." + dll_version + @":ReadPortName   :  INFO : PAX " + port_addr);
                        portFound = true;

                        break;
                    }
                    else if ((deviceName.IndexOf("Castles")) != -1)
                    {
                        comIndex = deviceName.IndexOf(comPrefix);
                        port_addr = deviceName.Substring(comIndex, deviceName.Length - comIndex).TrimEnd(')');
                        devname = "CASTLES";

                        log.Info(": DLL V." + dll_version + @":ReadPortName   :  INFO : CASTLES " + port_addr);
                        portFound = true;
                        break;
                    }
                    else if ((deviceName.IndexOf("VX 805")) != -1)
                    {
                        comIndex = deviceName.IndexOf(comPrefix);
                        port_addr = deviceName.Substring(comIndex, deviceName.Length - comIndex).TrimEnd(')');
                        devname = "VX 805";

                        log.Info(": DLL V." + dll_version + @":ReadPortName   :  INFO : VX 805 " + port_addr);
                        portFound = true;
                        break;
                    }
                    else if ((deviceName.IndexOf("VX 520")) != -1)
                    {
                        comIndex = deviceName.IndexOf(comPrefix);
                        port_addr = deviceName.Substring(comIndex, deviceName.Length - comIndex).TrimEnd(')');
                        devname = "VX 520";

                        log.Info(": DLL V." + dll_version + @":ReadPortName   :  INFO : VX 520 " + port_addr);
                        portFound = true;
                        break;
                    }


                    //-------------------------Code Specific to Sunyard Pinpad SDK
                    else if ((deviceName.IndexOf("HID-compliant device") != -1) && errno == 0)
                    {
                        // Each "HID-compliant device" entity tries the native initialization. A
                        // success returns "1" at once without writing pinpad.inf. After a failure,
                        // errno blocks further attempts for the rest of this scan.
                        int result = Sunyard_initialize();
                        if (result == 1)
                        {
                            devname = "SUNYARD";
                            log.Info(": DLL V." + dll_version + @":ReadPortName   :  INFO : SUNYARD");
                            return "1";
                        }
                        else
                        {
                            log.Info(": DLL V." + dll_version + @":Initialize     :  ERR  : Device Closed");
                            errno = 1;
                        }
                    }
                    //-------------------------Code Specific to Sunyard Pinpad SDK
                    else if ((deviceName.IndexOf("SAGEM") != -1))
                    {
                        // An upper-case "SAGEM" name without "COM" is skipped, and the scan goes
                        // on.
                        if ((deviceName.IndexOf(comPrefix) != -1))
                        {
                            comIndex = deviceName.IndexOf(comPrefix);
                            port_addr = deviceName.Substring(comIndex, deviceName.Length - comIndex).TrimEnd(')');
                            devname = "SAGEM";

                            log.Info(": DLL V." + dll_version + @":ReadPortName   :  INFO : SAGEM " + port_addr);
                            portFound = true;
                            break;
                        }
                    }

                    else if ((deviceName.IndexOf("Sagem") != -1))
                    {
                        // A "Sagem" entity either trusts pinpad.inf or, when the file is absent,
                        // probes ports. In both cases the scan ends after this entity.
                        SerialPort port = new SerialPort();
                        string trandata = "";
                        string resLen = "";
                        string charID = null;
                        string port_a = null;
                        char char_data = '\0';
                        // Probe id from 1 to 98, padded to two digits when framed.
                        string sid = System.Convert.ToString(random.Next(1, 99));
                        if (File.Exists(infpath))
                        {
                            try
                            {
                                FileStream stream = new FileStream(infpath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                StreamReader reader = new StreamReader(stream);
                                // Only the first line of the file is read.
                                origname = reader.ReadLine();
                                reader.Close();
                                stream.Close();


                                if (string.IsNullOrEmpty(origname))
                                {
                                    if (File.Exists(infpath))
                                    {
                                        File.Delete(infpath);
                                    }
                                }
                                else
                                {
                                    // A first line under three characters makes Substring throw,
                                    // and the inner catch deletes the file.
                                    if ((origname.Substring(0, 3)) != "COM")
                                    {
                                        if (File.Exists(infpath))
                                        {
                                            File.Delete(infpath);
                                        }
                                    }
                                    else
                                    {
                                        // Accepted names are under six characters, start with
                                        // "COM", and are neither "COM1" nor "COM3", e.g. "COM12".
                                        // "COM123" causes the file to be deleted.
                                        if ((origname.Length < 6) & (origname.Substring(0, 3) == "COM"))
                                        {

                                            if ((origname != "COM1") & (origname != "COM3"))
                                            {
                                                charID = origname.Replace("COM", "");
                                                port_a = "COM";
                                                // Digits are copied until the first non-digit, which
                                                // deletes the file but keeps the digits copied so
                                                // far, so "COM4x" yields "COM4".
                                                foreach (char c in charID)
                                                {
                                                    char_data = c;
                                                    if (!Char.IsNumber(char_data))
                                                    {
                                                        if (File.Exists(infpath))
                                                        {
                                                            File.Delete(infpath);
                                                        }
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        port_a = port_a + char_data;
                                                    }
                                                }
                                                port_addr = port_a;
                                                devname = "SAGEM";
                                                log.Info(": DLL V." + dll_version + @":readPortName   :  INFO : Sagem Telium " + port_addr);
                                            }
                                        }
                                        else
                                        {
                                            if (File.Exists(infpath))
                                            {
                                                File.Delete(infpath);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Info(": DLL V." + dll_version + @":readPortName  : ERR: [" + ex.Message.ToString() + "]");
                                if (File.Exists(infpath))
                                {
                                    File.Delete(infpath);
                                }

                            }
                        }
                        else
                        {
                            // The probe starts with Sagem_resp cleared, so if no port gives a
                            // usable answer it stays empty.
                            Sagem_resp = string.Empty;
                            foreach (string s in SerialPort.GetPortNames())
                            {
                                // Probe frame: STX, id, "04" "000", ETX. This is the same request
                                // type "4" that initialize sends.
                                trandata = sid.PadLeft(2, '0') + "04000" + Convert.ToChar(ETX).ToString();
                                trandata = Convert.ToChar(STX).ToString() + trandata;

                                port.PortName = s;
                                // COM1 and COM3 are never probed.
                                if (s != "COM1" & s != "COM3")
                                {
                                    try
                                    {
                                        port.Open();
                                        port.DiscardInBuffer();
                                        port.DiscardOutBuffer();
                                        port.Write(trandata);
                                        int i = 0;
                                        // Up to 20 one-second polls per port, so each silent port
                                        // costs about 20 s.
                                        for (i = 1; i <= 20; i++)
                                        {
                                            Thread.Sleep(1000);

                                            trandata = port.ReadExisting();
                                            if (!string.IsNullOrEmpty(trandata))
                                            {
                                                break;
                                            }
                                        }

                                        port.Close();
                                        if (string.IsNullOrEmpty(trandata))
                                        {
                                            log.Error(": DLL V." + dll_version + @":readPortName    : ERR: Response empty");
                                        }


                                        log.Info(": DLL V." + dll_version + @":readPortName   :  INFO : Res:[" + trandata + "]");

                                        if (trandata != "0")
                                        {
                                            // The id must come back at characters 1-2. An empty
                                            // reply makes Substring throw; the inner catch then
                                            // closes the port, deletes pinpad.inf and moves on to
                                            // the next port.
                                            if (sid.PadLeft(2, '0') != trandata.Substring(1, 2))
                                            {
                                                log.Info(": DLL V." + dll_version + @":readPortName    : ERR: Tran id not matched");
                                            }

                                            else
                                            {

                                                // The reply must be longer than 9 characters and
                                                // longer than 9 plus the stated length. Example: STX
                                                // "42" "04" "003" "1AB" ETX plus one more character
                                                // is 13 characters, more than 12, and gives payload
                                                // "1AB".
                                                if (trandata.Length > 9)//STX+TranId+LLL+RespCode+ETX+LRC
                                                {
                                                    resLen = trandata.Substring(5, 3);
                                                    if (trandata.Length > 9 + Convert.ToInt32(resLen))
                                                    {
                                                        trandata = trandata.Substring(8, Convert.ToInt32(resLen));
                                                        if ((trandata.Substring(0, 1) != "1" || (trandata.Substring(0, 1) != "0")))
                                                        {
                                                            // The first port to answer is recorded in
                                                            // pinpad.inf. Sagem_resp becomes "Error:-nnn" for a
                                                            // payload such as "0105", and otherwise the length
                                                            // plus the payload, such as "0031AB".
                                                            port_addr = s;
                                                            devname = "SAGEM";

                                                            FileStream stream = new FileStream(infpath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                                                            StreamWriter writer = new StreamWriter(stream);
                                                            writer.WriteLine(port_addr);
                                                            writer.Close();
                                                            stream.Close();

                                                            if (trandata.Substring(0, 1) != "1")
                                                            {
                                                                Sagem_resp = "Error:-" + trandata.Substring(1, 3);
                                                            }
                                                            else
                                                            {
                                                                Sagem_resp = resLen + trandata;
                                                            }



                                                            break;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        log.Info(": DLL V." + dll_version + @":ReadPortName   :  ERR  : Invalid Response ");
                                                    }
                                                }
                                                else
                                                {
                                                    log.Info(": DLL V." + dll_version + @":ReadPortName   :  ERR  : Invalid Response:Length < 9");
                                                }
                                            }

                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        port.Close();
                                        log.Info(": DLL V." + dll_version + @":readPortName  : ERR: [" + ex.Message.ToString() + "]");

                                        if (File.Exists(infpath))
                                        {
                                            File.Delete(infpath);
                                        }

                                    }
                                }

                            }
                        }
                        // Leaves the entity scan after the first "Sagem" entity, whether or not a
                        // port was found.
                        break;
                    }
                }
                // Only the name-matched branches set portFound. The probe and cache paths have
                // already written or read the file themselves and return port_addr below.
                if (portFound == true)
                {
                    FileStream stream = new FileStream(infpath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                    StreamWriter writer = new StreamWriter(stream);
                    writer.WriteLine(port_addr);
                    writer.Close();
                    stream.Close();

                    return port_addr;
                }


                // Returns null when no entity matched; callers test the result with IsNullOrEmpty.
                return port_addr;

            }
           
            catch (System.ArgumentException ex1)
            {
                // Any exception deletes pinpad.inf and returns "0", which callers treat the same
                // as no port.
                string path1 = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "pinpad.inf";
                if (File.Exists(path1))
                {
                    File.Delete(path1);
                }
                log.Error(": DLL V." + dll_version + @":ReadPortName     :  ERR  : " + ex1.Message.ToString());
                return "0";
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                string path1 = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "pinpad.inf";
                if (File.Exists(path1))
                {
                    File.Delete(path1);
                }
                log.Error(": DLL V." + dll_version + @":ReadPortName     :  ERR  : " + ex2.Message.ToString());
                return "0";
            }
            catch (System.IO.InvalidDataException ex3)
            {
                string path1 = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "pinpad.inf";
                if (File.Exists(path1))
                {
                    File.Delete(path1);
                }
                log.Error(": DLL V." + dll_version + @":ReadPortName     :  ERR  : " + ex3.Message.ToString());
                return "0";
            }
            catch (System.Data.DataException ex4)
            {
                string path1 = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "pinpad.inf";
                if (File.Exists(path1))
                {
                    File.Delete(path1);
                }
                log.Error(": DLL V." + dll_version + @":ReadPortName     :  ERR  : " + ex4.Message.ToString());
                return "0";
            }
            catch (Exception ex)
            {
                string path1 = @"C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "pinpad.inf";
                if (File.Exists(path1))
                {
                    File.Delete(path1);
                }
                log.Error(": DLL V." + dll_version + @":ReadPortName     :  ERR  : " + ex.Message.ToString());
                return "0";
            }
        }

        //=======Sunyard- Func_getcardinfo==
        public string Func_getcardinfo(string hsmmode, string PPK, string DPK)
        {

            // Reads a card on the native device. Loads DPK (type 2) and PPK (type 3) unless they
            // are "#", refreshes det_str from Sunyard_getDetails, then calls Sunyard_getCardInfo
            // with secureType 1 for mode "3" or 2 for mode "1". Fields 2 to 6 of the '|' record
            // are checked and returned as "1|GET|PAN|expiry|track|name|PIN block|serial". Modes
            // "0" and "2" return "Error:-109", and a failed key load returns "0".
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));

            log.Info(": DLL V." + dll_version + @":Func_getcardinfo:  INFO : Entered");

            string Enc_data = String.Empty;
            string cust_name = String.Empty;
            string MaskedPAN = String.Empty;
            string exp_date = String.Empty;
            string masked_no = String.Empty;

            string Pinblock = String.Empty;
            int retval1, retval2, retval3;
            string cardData;
            IntPtr dpkValue = IntPtr.Zero;
            IntPtr ppkValue = IntPtr.Zero;

          IntPtr cardInfo = IntPtr.Zero;
          // The finally block frees all three unmanaged buffers. FreeHGlobal on IntPtr.Zero does
          // nothing, so a "#" key, whose pointer stays zero, needs no special case.
          cardInfo = Marshal.AllocHGlobal(200);

            try
            {
                if (DPK != "#")
                {
                    //Load DPK
                    dpkValue = Marshal.StringToHGlobalAnsi(DPK);
                    retval1 = Sunyard_loadKey(2, dpkValue);
                    // A failed load returns "0" at once; the finally still frees the buffers.
                    if (retval1 != 1) return "0";
                }

                if (PPK != "#")
                {
                    //Load PPK
                    ppkValue = Marshal.StringToHGlobalAnsi(PPK);
                    retval2 = Sunyard_loadKey(3, ppkValue);
                    if (retval2 != 1) return "0";
                }


                
                IntPtr pdev = IntPtr.Zero;
                pdev = Marshal.AllocHGlobal(30);

                int result = Sunyard_getDetails(pdev);
                if (result == 1)
                {
                    det_str = Marshal.PtrToStringAnsi(pdev);
                    string[] values1 = det_str.Split('|');
                    // If the details call fails, det_str keeps whatever an earlier call left, and
                    // that value ends the reply.
                    if (values1[1].Length < 8)
                    {
                        det_str = values1[1].PadLeft(8, '0');
                    }
                    else
                        det_str = values1[1].Substring(values1[1].Length - 8, 8);
                }
                Marshal.FreeHGlobal(pdev);

                if (hsmmode == "3")
                {
                    retval3 = Sunyard_getCardInfo(30, 1, cardInfo);
                    if (retval3 == 1)
                    {
                        cardData = Marshal.PtrToStringAnsi(cardInfo);
                        string[] vals = cardData.Split('|');

                        // Field 2 is the PAN. '*' becomes 'X', and fewer than 16 characters is
                        // refused with "Error:-103".
                        MaskedPAN = vals[2];
                        if (MaskedPAN.Length < 16)
                        {
                            log.Error(": DLL V." + dll_version + @":Func_getcardinfo:  ERR : Invalid Card Number");
                            return "Error:-103";
                        }
                        MaskedPAN = MaskedPAN.Replace('*', 'X');
                        masked_no = MaskedPAN.Substring(0, 6) + "X".PadLeft(MaskedPAN.Length - 10, 'X') + MaskedPAN.Substring(MaskedPAN.Length - 4);
                        exp_date = vals[3];
                        if (exp_date.Length < 4)
                        {
                            log.Error(": DLL V." + dll_version + @":Func_getcardinfo:  ERR : Invalid Card Expiry Date");
                            return "Error:-103";
                        }
                        Enc_data = vals[4];
                        // Spaces are removed and letters upper-cased, so "ab cd" becomes "ABCD".
                        // Mode "3" needs at least 64 characters.
                        Enc_data = Enc_data.Replace(" ", "").ToUpper();
                        if (Enc_data == null || Enc_data.Length < 64)
                        {
                            log.Error(": DLL V." + dll_version + @":sunyard_getcardinfo:  ERR : Invalid encTrack ");
                            return "Error:-103";
                        }
                        // The name must be at least 25 characters and the PIN block at least 16.
                        // The name is not trimmed before it is returned.
                        cust_name = vals[5];
                        if (cust_name.Length <25) {
                            log.Error(": DLL V." + dll_version + @":sunyard_getcardinfo:  ERR : Incorrect Customer Name");
                            return "Error:-103";

                        }

                        Pinblock = vals[6];
                        if (Pinblock.Length < 16)
                        {
                            log.Error(": DLL V." + dll_version + @":sunyard_getcardinfo:  ERR  : Invalid Pinblock");
                            return "Error:-103";
                        }

                        return "1|GET|" + MaskedPAN + "|" + exp_date + "|" + Enc_data + "|" + cust_name + "|" + Pinblock + "|" + det_str;
                    }
                    else
                    {
                        log.Error(": DLL V." + dll_version + @":Func_getcardinfo:  ERR  : Sunyard_GetcardInfo " + retval3);
                        return "Error:-103";
                    }
                }
                else if (hsmmode == "1")
                {
                    retval3 = Sunyard_getCardInfo(30, 2, cardInfo);
                    if (retval3 == 1)
                    {
                        cardData = Marshal.PtrToStringAnsi(cardInfo);
                        string[] vals = cardData.Split('|');
                        MaskedPAN = vals[2];
                        if (MaskedPAN.Length < 16)
                        {
                            log.Error(": DLL V." + dll_version + @":Func_getcardinfo:  ERR  : Invalid Card Number");
                            return "Error:-103";
                        }
                        MaskedPAN = MaskedPAN.Replace('*', 'X');
                        masked_no = MaskedPAN.Substring(0, 6) + "X".PadLeft(MaskedPAN.Length - 10, 'X') + MaskedPAN.Substring(MaskedPAN.Length - 4);
                        exp_date = vals[3];
                        if (exp_date.Length < 4)
                        {
                            log.Error(": DLL V." + dll_version + @":Func_getcardinfo:  ERR  : Invalid Card Expiry Date");
                            return "Error:-103";
                        }
                        Enc_data = vals[4];
                        Enc_data = Enc_data.Replace(" ", "").ToUpper();
                        if (Enc_data == null || Enc_data.Length < 32)
                        {
                            log.Error(": DLL V." + dll_version + @":Func_getcardinfo:  ERR  : Invalid encTrack ");
                            return "Error:-103";
                        }
                        cust_name = vals[5];
                        if (cust_name.Length < 25)
                        {
                            log.Error(": DLL V." + dll_version + @":Func_getcardinfo:  ERR  : Incorrect Customer Name");
                            return "Error:-103";

                        }
                        Pinblock = vals[6];
                        if (Pinblock.Length < 16)
                        {
                            log.Error(": DLL V." + dll_version + @":Func_getcardinfo:  ERR  : Invalid Pinblock");
                            return "Error:-103";
                        }

                        return "1|GET|" + MaskedPAN + "|" + exp_date + "|" + Enc_data + "|" + cust_name + "|" + Pinblock + "|" + det_str;
                    }
                    else
                    {
                        log.Error(": DLL V." + dll_version + @":Func_getcardinfo:  ERR  : Sunyard_GetcardInfo " + retval3);
                        return "Error:-103";
                    }
                }
                else if (hsmmode =="0" || hsmmode =="2")
                {
                    
                    // Modes "0" and "2" return "Error:-109" without reading a card, after any key
                    // loads above have run.
                    return "Error:-109";
                }
                else
                {
                    log.Error(": DLL V." + dll_version + @":Func_getcardinfo:  ERR  : Sunyard_GetcardInfo");
                    return "Error:-103";
                }

            }
            catch (System.ArgumentException ex1)
            {
                // Most handlers return "0"; the generic one returns "Error:-106".
                log.Error(": DLL V." + dll_version + @":Func_getcardinfo: ERR  : [" + ex1.Message.ToString() + "]");
                return "0";
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":Func_getcardinfo: ERR  : [" + ex2.Message.ToString() + "]");
                return "0";
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":Func_getcardinfo: ERR  : [" + ex3.Message.ToString() + "]");
                return "0";
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":Func_getcardinfo: ERR  : [" + ex4.Message.ToString() + "]");
                return "0";
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":Func_getcardinfo:  ERR  : [" + ex.Message.ToString() + "]");
                return "Error:-106";
            }
            finally
            {
                Marshal.FreeHGlobal(dpkValue);
                Marshal.FreeHGlobal(ppkValue);
                Marshal.FreeHGlobal(cardInfo);
            }
        }
        //=======Sunyard- Func_loadkey==
        public string Func_loadkey(string keyType, string keyValue)
        {
            // Passes a 32-character key to Sunyard_loadKey as an ANSI string, with the same
            // numeric type for types "0" to "3". A 1 from the DLL gives "1", anything else "0".
            // Any other keyType leaves the if chain, the finally frees the buffer, and "1" is
            // returned.
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));
            log.Info(": DLL V." + dll_version + @":Func_loadkey   :  INFO : Entered");
            int retkey0, retkey1, retkey2, retkey3;
            IntPtr kval = IntPtr.Zero;
            IntPtr kval1 = IntPtr.Zero;
            if (keyValue.Length != 32)
                return "0";
            // Allocated before the try so the finally can free it on every exit.
            kval = Marshal.StringToHGlobalAnsi(keyValue);
            try
            {

                if (keyType == "0")
                {
                    retkey0 = Sunyard_loadKey(0, kval);
                    if (retkey0 == 1)
                        return "1";
                    return "0";
                }
                else if (keyType == "1")
                {
                    retkey1 = Sunyard_loadKey(1, kval);
                    if (retkey1 == 1)
                        return "1";
                    return "0";
                }
                else if (keyType == "2")
                {
                    retkey2 = Sunyard_loadKey(2, kval);
                    if (retkey2 == 1)
                        return "1";
                    return "0";
                }
                else if (keyType == "3")
                {
                    retkey3 = Sunyard_loadKey(3, kval);
                    if (retkey3 == 1)
                        return "1";
                    return "0";
                }

                
            }
            

           
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":Func_loadkey   : ERR  : [" + ex1.Message.ToString() + "]");
                return "0";
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":Func_loadkey   : ERR  : [" + ex2.Message.ToString() + "]");
                return "0";
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":Func_loadkey   : ERR  : [" + ex3.Message.ToString() + "]");
                return "0";
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":Func_loadkey   : ERR  : [" + ex4.Message.ToString() + "]");
                return "0";
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":Func_loadkey   : ERR  : [" + ex.Message.ToString() + "]");
                return "0";
            }
            finally
            {
                Marshal.FreeHGlobal(kval);
            }
            return "1";
        }
        //====ChangePin===
        public string ChangePin(string hsmMode, string PPK, string DPK, string flag)
        {

            // Runs PIN-change flows selected by flag. For PAX, modes below 5 with flags below 4 go
            // to pax_ChangePin. Other devices send "hsm|PPK|DPK" as request type "2" (flag 0),
            // "10" (flag 2) or "9" (flag 3), or call getCardInfo (flag 1). Replies are parsed like
            // getCardInfo's. Key values that fail the hex pattern are not length-checked here.
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));


            try
            {

                string reqMsg = null;


                string inputdata = null;
                int hsm = Convert.ToInt32(hsmMode);
                // flag is parsed the same way as hsmMode; "x" throws FormatException, and the
                // method returns "".
                int flg = Convert.ToInt32(flag);

                log.Info(": DLL V." + dll_version + @":ChangePin    :  INFO : Entered ##########");

                if (PPK != "#")
                {
                    if (validate.IsMatch(PPK))
                    {
                        if (PPK.Length != 32)
                        {
                            return "Error:-110";
                        }
                    }
                }

                if (DPK != "#")
                {
                    if (validate.IsMatch(DPK))
                    {
                        if (DPK.Length != 32)
                        {
                            return "Error:-110";
                        }

                    }
                }

                string devname, PORT;
                devname = null;
                PORT = readPortName(ref devname);
                if (string.IsNullOrEmpty(PORT) | PORT == "0")
                {
                    return "Error:-100";
                }

                if (devname == "PAX")
                {
                    if (hsm < 5)
                    {

                        if (flg < 4)
                        {
                            // "0" or an empty result maps to "Error:-104"; other strings,
                            // including "Error:-" codes, are returned unchanged.
                            reqMsg = pax_ChangePin(hsmMode, PPK, DPK, flag);
                            if (string.IsNullOrEmpty(reqMsg) | reqMsg == "0")
                            {
                                return "Error:-104";
                            }
                            else
                            {
                                return reqMsg;
                            }


                        }
                        else
                        {
                            return "Error:-104";
                        }
                    }
                    else
                    {
                        return "Error:-104";
                    }
                }
                
                else
                {

                    if (hsm < 5)
                    {
                        // As in getCardInfo, mode 2 is sent as "0", and its track field is
                        // base64-encoded after the reply arrives.
                        if (flg == 0)//for changepin
                        {
                            if (hsm == 2)
                            {
                                inputdata = "0" + "|" + PPK + "|" + DPK;
                            }
                            else
                            {
                                inputdata = hsm + "|" + PPK + "|" + DPK;
                            }

                            reqMsg = form_Req_Msg("2", inputdata, "");

                        }
                        else if (flg == 1)//for getcardinfo
                        {
                            reqMsg = getCardInfo(hsmMode, PPK, DPK);
                            return reqMsg;
                        }
                        else if (flg == 2)//for wrong pin puk
                        {
                            if (hsm == 2)
                            {
                                inputdata = "0" + "|" + PPK + "|" + DPK;
                            }
                            else
                            {
                                inputdata = hsm + "|" + PPK + "|" + DPK;
                            }

                            reqMsg = form_Req_Msg("10", inputdata, "");
                        }
                        else if (flg == 3)
                        {
                            if (hsm == 2)
                            {
                                inputdata = "0" + "|" + PPK + "|" + DPK;
                            }
                            else
                            {
                                inputdata = hsm + "|" + PPK + "|" + DPK;
                            }

                            reqMsg = form_Req_Msg("9", inputdata, "");
                        }
                        // A flag outside 0 to 3 leaves reqMsg null, which ends here as
                        // "Error:-110".
                        if (reqMsg == "0" || reqMsg == null || reqMsg == "")
                        {

                            return "Error:-110";
                        }
                        if (reqMsg.Length < 4)
                        {
                            return "Error:-110";
                        }

                        // A four-character reply makes Substring(0, 5) throw; the handlers log it
                        // and the method returns "".
                        if (reqMsg.Substring(0, 5) == "Error")
                        {
                            return reqMsg;
                        }
                        // A "0" result code is followed by a three-digit code, so "0040105" gives
                        // "Error:-105".
                        if (reqMsg.Substring(3, 1) == "0")
                        {
                            return "Error:-" + reqMsg.Substring(4, 3);
                        }
                        if (Convert.ToInt32(reqMsg.Substring(0, 3)) < 48)
                        {
                            //STX+LLL+RespCode+ETX
                            return "Error:-110";
                        }
                        reqMsg = reqMsg.Substring(3);
                        // Unlike getCardInfo, this loop's trailing '|' stays in the reply.
                        if (hsmMode == "2") 
                        {
                            string[] vall = reqMsg.Split('|');
                            string base_str = "";
                            int i = 0;
                            foreach (string value in vall)
                            {
                                i++;
                                if (i == 5)
                                {
                                    base_str = base_str + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value)) + "|";
                                }
                                else
                                {
                                    base_str = base_str + value + "|";
                                }

                            }
                            reqMsg = base_str;
                        }
                        return reqMsg;
                    }
                    // Modes 5 and above on non-PAX devices give "Error:-118".
                    return "Error:-118";
                }

            }
           
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":ChangePin      :  ERR : [" + ex1.Message.ToString() + "]");
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":ChangePin      :  ERR : [" + ex2.Message.ToString() + "]");
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":ChangePin      :  ERR : [" + ex3.Message.ToString() + "]");
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":ChangePin      :  ERR : [" + ex4.Message.ToString() + "]");
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":ChangePin      :  ERR : [" + ex.Message.ToString() + "]");
            }

            return "";
        }


        public string pax_ChangePin(string hsmmode, string PPK, string DPK, string Pin_flag)
        {
            // PAX side of ChangePin. Pin_flag "1" hands off to getCardInfo. Other flags configure
            // the SDK, load keys, wait 60 s for a swipe and read the tracks as pax_getcardinfo
            // does. Then "2" asks for a new PIN and a confirmation, and "3" asks for the old PIN
            // first. The reply has no PIN for "0", the confirmed block for "2", and the old plus
            // confirmed blocks for "3", each ending with the serial number.
            BasicConfigurator.Configure();
            ILog log = LogManager.GetLogger(typeof(Verifone));
            log.Info(": DLL V." + dll_version + @":pax_ChangePin:  INFO : Entered");


            try
            {
                string resp;
                string serno = null;

                string combString = "";
                string encmsg = "";
                string[] values = null;
                string value = null;
                string oldPin = "";
                string newPin = "";
                string conPin = "";

                bool swiped = false;
                uint msStart, msCurrent, msEndOp, stStart, stCurrent, hrStart, hrCurrent, mnStart, mnCurrent;
                long endTime;

                if (Pin_flag != "1")
                {
                    config_Pax();

                    baseSystem.beep();
                    serno = baseSystem.readSN();
                    ui.scrCls();

                    byte[] termInfo;
                    termInfo = baseSystem.getTermInfo();

                    if (PPK != "#")
                    {

                        resp = pax_load_key("3", PPK);

                        if (resp == "0") return resp;
                    }
                    if (DPK != "#")
                    {
                        resp = pax_load_key("2", DPK);

                        if (resp == "0") return resp;
                    }


                    //******** Card Swipe***********
                    if (termInfo[0] == 0x23)
                    {
                        ui.scrShowText("%P1400%F1Swipe  Card %P1410Insert Card");
                    }
                    mag.magOpen();
                    mag.magReset();

                    msStart = Convert.ToUInt32(System.DateTime.Now.Millisecond);
                    stStart = Convert.ToUInt32(System.DateTime.Now.Second);
                    hrStart = Convert.ToUInt32(System.DateTime.Now.Hour);
                    mnStart = Convert.ToUInt32(System.DateTime.Now.Minute);

                    int TimeLimit = 60000;

                    endTime = (hrStart * 3600 * 1000) + (mnStart * 60 * 1000) + (stStart * 1000) + msStart + TimeLimit;  //60x1000=60s

                    while (true)
                    {
                        if (mag.magSwiped())
                        {
                            swiped = true;
                            break;
                        }
                        // A chip card sets swiped to false; nothing more is read, and the method
                        // returns "0" at the end.
                        if (icc.iccDetect(0x00))
                        {
                            swiped = false;
                            break;
                        }

                        Thread.Sleep(1000);

                        msCurrent = Convert.ToUInt32(System.DateTime.Now.Millisecond);
                        stCurrent = Convert.ToUInt32(System.DateTime.Now.Second);
                        hrCurrent = Convert.ToUInt32(System.DateTime.Now.Hour);
                        // Past midnight the hour counts on from 24.
                        if (hrCurrent < hrStart) hrCurrent += 24;
                        mnCurrent = Convert.ToUInt32(System.DateTime.Now.Minute);

                        msEndOp = (hrCurrent * 3600 * 1000) + (mnCurrent * 60 * 1000) + (stCurrent * 1000) + msCurrent;

                        if (msEndOp >= endTime)
                        {
                            ui.scrShowText("%P1400%F1Timed Out%P1410");
                            break;
                        }
                    }


                    ui.scrCls();
                    if (swiped)
                    {
                        name = expdt = cardno = track2data = msk_pan = null;
                        if (hsmmode == "0" || hsmmode == "2")
                        {
                            track_clr = mag.magRead(EncryptionMode.CLEAR, 3);

                            log.Info(": DLL V." + dll_version + @":pax_ChangePin:  INFO : Track 1 len" + track_clr.track1?.Length);
                            if (track_clr.track1 == null)
                            {
                                log.Error(": DLL V." + dll_version + @":pax_ChangePin:  ERR  : Track 1 is Empty");

                                mag.magClose();
                                return "0";
                            }

                            string Track1_data = System.Text.Encoding.ASCII.GetString(track_clr.track1);
                            Track1_data = Track1_data.Substring(1);





                            log.Info(": DLL V." + dll_version + @":pax_ChangePin:  INFO : Track 2 len" + track_clr.track2?.Length);
                            if (track_clr.track2 == null)
                            {
                                log.Error(": DLL V." + dll_version + @":pax_ChangePin:  ERR  : Track 2 is Empty");
                                mag.magClose();
                                return "0";
                            }


                            value = BitConverter.ToString(track_clr.track2);

                            values = value.Split('-');

                            combString = "";
                            foreach (string cstring in values)
                            {
                                combString = combString + cstring;

                            }

                            int NumberOfCharacters = combString.Length;

                            byte[] raw = new byte[NumberOfCharacters / 2];

                            for (int i = 0; i < NumberOfCharacters; i += 2)
                            {
                                raw[i / 2] = Convert.ToByte(combString.Substring(i, 2), 16);
                            }

                            combString = System.Text.Encoding.ASCII.GetString(raw);

                            if (Track1_data.Length >= 45 && (combString.Length >= 21))
                            {

                                string[] Track1_values = Track1_data.Split('^');
                                string[] Track2_values = combString.Split('=');

                                if (Track1_values[0].Length >= 16 && Track1_values[1].Length >= 25 && Track1_values[2].Length >= 4 && Track2_values[0].Length >= 16 && Track2_values[1].Length >= 4)
                                {
                                    name = Track1_values[1].Substring(0, 25);
                                    expdt = Track1_values[2].Substring(0, 4);
                                    cardno = Track2_values[0];
                                    if (hsmmode == "0")
                                        track2data = combString;
                                    else if (hsmmode == "2")
                                        track2data = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(combString));
                                }

                            }
                        }

                        if (hsmmode == "1")
                        {


                            track_bcd = mag.magRead(EncryptionMode.SENCORD_ZONE, 3);

                            log.Info(": DLL V." + dll_version + @":pax_ChangePin:  INFO : Track 1 len" + track_bcd.track1?.Length);
                            if (track_bcd.track1 == null)
                            {
                                log.Error(": DLL V." + dll_version + @":pax_ChangePin:  ERR  : Track 1 is Empty");

                                mag.magClose();
                                return "0";
                            }

                            string Track1_data = System.Text.Encoding.ASCII.GetString(track_bcd.track1);
                            Track1_data = Track1_data.Substring(1);




                            log.Info(": DLL V." + dll_version + @":pax_ChangePin:  INFO : Track 2 len" + track_bcd.track2?.Length);
                            if (track_bcd.track2 == null)
                            {
                                log.Error(": DLL V." + dll_version + @":pax_ChangePin:  ERR  : Track 2 is Empty");
                                mag.magClose();
                                return "0";
                            }


                            value = BitConverter.ToString(track_bcd.track2);

                            values = value.Split('-');

                            combString = "";
                            foreach (string cstring in values)
                            {
                                combString = combString + cstring;

                            }



                            if (Track1_data.Length >= 45 && (combString.Length >= 21))
                            {

                                string[] Track1_values = Track1_data.Split('^');
                                if (Track1_values[0].Length >= 16 && Track1_values[1].Length >= 25 && Track1_values[2].Length >= 4)
                                {
                                    name = Track1_values[1].Substring(0, 25);
                                    expdt = Track1_values[2].Substring(0, 4);
                                    cardno = Track1_values[0];
                                    track2data = combString;
                                }

                            }

                            msk_pan = cardno.Substring(0, 6) + "X".PadLeft(cardno.Length - 10, 'X') + cardno.Substring(cardno.Length - 4);
                        }

                        if (hsmmode == "3")
                        {



                            track = mag.magRead(EncryptionMode.PEDECRYPT, 3);

                            log.Info(": DLL V." + dll_version + @":pax_ChangePin:  INFO : Track 1 len" + track.track1?.Length);
                            if (track.track1 == null)
                            {
                                log.Error(": DLL V." + dll_version + @":pax_ChangePin:  ERR  : Track 1 is Empty");

                                mag.magClose();
                                return "0";
                            }

                            string Track1_data = System.Text.Encoding.ASCII.GetString(track.track1);
                            Track1_data = Track1_data.Substring(1);





                            log.Info(": DLL V." + dll_version + @":pax_ChangePin:  INFO : Track 2 len" + track.track2?.Length);
                            if (track.track2 == null)
                            {
                                log.Error(": DLL V." + dll_version + @":pax_ChangePin:  ERR  : Track 2 is Empty");
                                mag.magClose();
                                return "0";
                            }


                            value = BitConverter.ToString(track.track2);

                            values = value.Split('-');

                            combString = "";
                            foreach (string cstring in values)
                            {
                                combString = combString + cstring;

                            }



                            if (Track1_data.Length >= 45 && (combString.Length >= 21))
                            {

                                string[] Track1_values = Track1_data.Split('^');
                                if (Track1_values[0].Length >= 16 && Track1_values[1].Length >= 25 && Track1_values[2].Length >= 4)
                                {
                                    name = Track1_values[1].Substring(0, 25);
                                    expdt = Track1_values[2].Substring(0, 4);
                                    cardno = Track1_values[0];
                                    track2data = combString;
                                }

                            }

                            msk_pan = cardno.Substring(0, 6) + "X".PadLeft(cardno.Length - 10, 'X') + cardno.Substring(cardno.Length - 4);
                        }


                        //enter old pin
                        if (Pin_flag == "2" || Pin_flag == "3")
                        {
                            // The old PIN is taken only for flag "3"; for flag "2", oldPin stays
                            // empty.
                            if (Pin_flag == "3")
                            {
                                ui.scrCls();
                                ui.scrShowText("%P1400%F1ENTER OLD PIN%P0020");
                                byte[] oldPinbyte = ped.pedGetPinBlock(1, "4,6", System.Text.Encoding.ASCII.GetBytes(cardno), 0, 30000);
                                string oldpinhexstring = BitConverter.ToString(oldPinbyte);
                                ui.scrCls();
                                oldPin = oldpinhexstring.Replace("-", "");
                            }


                            ui.scrCls();
                            ui.scrShowText("%P1200%F1ENTER %P1410NEW PIN%P0020");
                            byte[] NewPinbyte = ped.pedGetPinBlock(1, "4,6", System.Text.Encoding.ASCII.GetBytes(cardno), 0, 30000);
                            string Newpinhexstring = BitConverter.ToString(NewPinbyte);
                            ui.scrCls();
                            newPin = Newpinhexstring.Replace("-", "");


                            if (Pin_flag == "3")
                            {
                                // Blocks are compared as hex strings. A new block equal to the old
                                // one gives "Error:-107"; a confirmation that differs from the new
                                // block gives "Error:-108".
                                if (newPin == oldPin)
                                {
                                    return "Error:-107";
                                }
                            }
                            ui.scrCls();
                            ui.scrShowText("%P1400%F1ENTER %P1410CONFIRM PIN%P0020");
                            byte[] ConPinbyte = ped.pedGetPinBlock(1, "4,6", System.Text.Encoding.ASCII.GetBytes(cardno), 0, 30000);
                            string Conpinhexstring = BitConverter.ToString(ConPinbyte);
                            ui.scrCls();
                            conPin = Conpinhexstring.Replace("-", "");

                            if (newPin != conPin)
                            {
                                return "Error:-108";
                            }
                        }

                    }
                    mag.magClose();

                }
                else
                {
                    // Flag "1" skips the swipe entirely; getCardInfo reads the port again and
                    // picks the device path itself.
                    resp = getCardInfo(hsmmode, PPK, DPK);
                    if (string.IsNullOrEmpty(resp) | resp == "0")
                    {
                        return "Error:-104";
                    }
                    else
                    {
                        return resp;
                    }
                }


                // ChangePin passes the flag as typed, so "02" parses to 2 there but matches none
                // of these strings here.
                if (swiped)
                {
                    if (Pin_flag == "0")
                    {
                        if (hsmmode == "0" || hsmmode == "2")
                        {
                            encmsg = "1|GET|" + cardno + "|" + expdt + "|" + track2data + "|" + name + "|" + serno;
                            return encmsg;
                        }
                        else if (hsmmode == "1" || hsmmode == "3")
                        {
                            encmsg = "1|GET|" + msk_pan + "|" + expdt + "|" + track2data + "|" + name + "|" + serno;
                            return encmsg;
                        }
                        return "0";
                    }
                    else if (Pin_flag == "2")
                    {
                        if (hsmmode == "0" || hsmmode == "2")
                        {
                            encmsg = "1|GET|" + cardno + "|" + expdt + "|" + track2data + "|" + name + "|" + conPin + "|" + serno;
                            return encmsg;
                        }
                        else if (hsmmode == "1" || hsmmode == "3")
                        {
                            encmsg = "1|GET|" + msk_pan + "|" + expdt + "|" + track2data + "|" + name + "|" + conPin + "|" + serno;
                            return encmsg;
                        }
                        return "0";
                    }
                    else if (Pin_flag == "3")
                    {
                        if (hsmmode == "0" || hsmmode == "2")
                        {
                            encmsg = "1|GET|" + cardno + "|" + expdt + "|" + track2data + "|" + name + "|" + oldPin + "|" + conPin + "|" + serno;
                            return encmsg;
                        }
                        else if (hsmmode == "1" || hsmmode == "3")
                        {
                            encmsg = "1|GET|" + msk_pan + "|" + expdt + "|" + track2data + "|" + name + "|" + oldPin + "|" + conPin + "|" + serno;
                            return encmsg;
                        }
                        return "0";
                    }
                }

            }
            
            catch (com.pax.mposapi.PedException ex3)
            {
                ui.scrCls();
                // PIN-pad errors return "Error:-106" and reader errors "Error:-103"; the generic
                // handlers fall through to "0".
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR  : [" + ex3.Message.ToString() + "]");
                mag.magClose();
                return "Error:-106";
            }

            catch (com.pax.mposapi.MagException ex2)
            {
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  Ecode: [" + ex2.exceptionCode + "]");
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  StTrc: [" + ex2.StackTrace + "]");
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  Src  : [" + ex2.Source + "]");
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR  : [" + ex2.Message.ToString() + "]");
                mag.magClose();
                return "Error:-103";
            }
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR : [" + ex1.Message.ToString() + "]");
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR : [" + ex2.Message.ToString() + "]");
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR : [" + ex3.Message.ToString() + "]");
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR : [" + ex4.Message.ToString() + "]");
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":pax_getcardinfo:  ERR : [" + ex.Message.ToString() + "]");
            }


            // Reached when no card was swiped, when Pin_flag is not "0", "2" or "3", or after the
            // generic handlers: "0", which ChangePin reports as "Error:-104".
            return "0";

        }

        //========hash calculation
        private string ucGetLRC(string dataToCalculate)
        {


            // Adds the ASCII bytes, keeps the low eight bits and formats them as two upper-case
            // hex digits. "AB" gives 65 + 66 = 131, shown as "83"; "zz" gives 244, shown as "F4".
            // Characters outside ASCII count as '?' (63).
            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));
            try
            {
                byte[] bData = System.Text.Encoding.ASCII.GetBytes(dataToCalculate);
                int iLRC = 0;
                foreach (byte bData1 in bData)
                {
                    iLRC += bData1;
                }

                iLRC &= 0xff;
                return iLRC.ToString("X2");
            }
            
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":ucGetLRC       : ERR  : [" + ex1.Message.ToString() + "]");
                return "0";
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":ucGetLRC       : ERR  : [" + ex2.Message.ToString() + "]");
                return "0";
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":ucGetLRC       : ERR  : [" + ex3.Message.ToString() + "]");
                return "0";
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":ucGetLRC       : ERR  : [" + ex4.Message.ToString() + "]");
                return "0";
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":ucGetLRC       : ERR  : [" + ex.Message.ToString() + "]");
                return "0";
            }





        }

        /// <summary>
        /// Returns "1" when the last two characters match ucGetLRC of the inner span, otherwise
        /// "0". A response under five characters makes one of the two Substring calls throw, and
        /// the handler also returns "0".
        /// </summary>
        public string checkLRC(string response)
        {

            BasicConfigurator.Configure();

            ILog log = LogManager.GetLogger(typeof(Verifone));
            try
            {

                string skLRC = null;
                string receivedLRC = null;
                receivedLRC = response.Substring(response.Length - 2, 2);

                // The sum covers Length - 5 characters starting at index 2; a 12-character
                // response sums characters 2 to 8. It is compared with the last two characters.
                skLRC = ucGetLRC(response.Substring(2, response.Length - 5));

                if (receivedLRC != skLRC)
                {
                    return "0";
                }
                return "1";
            }
            
            catch (System.ArgumentException ex1)
            {
                log.Error(": DLL V." + dll_version + @":checkLRC       : ERR  : [" + ex1.Message.ToString() + "]");
                return "0";
            }
            catch (System.IO.FileNotFoundException ex2)
            {
                log.Error(": DLL V." + dll_version + @":checkLRC       : ERR  : [" + ex2.Message.ToString() + "]");
                return "0";
            }
            catch (System.IO.InvalidDataException ex3)
            {
                log.Error(": DLL V." + dll_version + @":checkLRC       : ERR  : [" + ex3.Message.ToString() + "]");
                return "0";
            }
            catch (System.Data.DataException ex4)
            {
                log.Error(": DLL V." + dll_version + @":checkLRC       : ERR  : [" + ex4.Message.ToString() + "]");
                return "0";
            }
            catch (Exception ex)
            {
                log.Error(": DLL V." + dll_version + @":checkLRC       : ERR  : [" + ex.Message.ToString() + "]");
                return "0";
            }

        }
    }
}
