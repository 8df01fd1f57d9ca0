/*
 * Drives attached card readers and PIN pads. It lists Windows Plug and Play devices through WMI,
 * and the device name it finds picks the path: the com.pax.mposapi managers, the native
 * CardPinAPI.dll functions, or framed text requests over a serial port. Most public methods call
 * readPortName first. That call also sets Make and writes the found COM port to pinpad.inf. Serial
 * requests pass through form_Req_Msg, which frames them and checks the echoed request number, and
 * then sendReq, which opens the port, writes the frame and polls for the reply. Results are
 * strings: "1" or a '|'-separated record on success, and "0" or an "Error:-" code on failure.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.IO.Ports;
using System.Management;
using com.pax.mposapi;
using com.pax.mposapi.model;
using com.pax.mposapi.DataModel;
namespace ZenroTra
{
    /// <summary>
    /// No method takes a lock. Several methods write shared instance state: Make, det_str, the
    /// track and card fields, and the pinpad.inf file. Calls that overlap on one instance can
    /// therefore see each other's values.
    /// </summary>
    public  class Verifone
    {
        /// <summary>
        /// Detail text from Sunyard_getDetails, reduced to an 8-character serial. getDetails and
        /// Func_getcardinfo both write it, and Func_getcardinfo puts it at the end of its card
        /// record.
        /// </summary>
        string det_str;
        /// <summary>
        /// Version text from Sunyard_getVersion, which getVersion cuts down to four characters.
        /// </summary>
        string ver_str;       
        /// <summary>
        /// Singleton ConfigManager. config_Pax stores the COM port found by readPortName in it and
        /// saves it before the PAX manager calls.
        /// </summary>
        ConfigManager cfg;
        /// <summary>
        /// PAX SDK managers, one set per instance. The card, PIN and key methods use ui, mag, icc
        /// and ped only after config_Pax has saved the port.
        /// </summary>
        private BaseSystemManager baseSystem = new BaseSystemManager();
        private UIManager ui = new UIManager();
        /// <summary>
        /// Result of the last clear-mode stripe read. track holds the DUKPT read and track_bcd the
        /// BCD read. pax_getcardinfo and pax_ChangePin overwrite all three.
        /// </summary>
        MagManager.TrackDataOutput track_clr;
        MagManager.TrackDataOutput track;
        MagManager.TrackDataOutput track_bcd;
        private MagManager mag = new MagManager();
        private IccManager icc = new IccManager();
        private PedManager ped = new PedManager();
        private PiccManager.PiccCardInfo PiccCardInfo = new PiccManager.PiccCardInfo();
        private Logger log = new Logger();
        /// <summary>
        /// Model label set by readPortName for the device it matched, and appended by getDetails.
        /// One serial branch of readPortName does not set it, so for that device it keeps an
        /// earlier match's value or stays empty.
        /// </summary>
        private string Make=string.Empty;
        /// <summary>
        /// form_Req_Msg wraps each request as this byte, request number, type, data length, data,
        /// then ETX.
        /// </summary>
        const byte STX = 0x02; // start byte
        const byte ETX = 0x03; // end byte
        public string[] tracks;
        private string pan;
        private byte[] track1;
        private byte[] track2;
        private byte[] track3;
        private string maskedPan;
        private string name;
        private string expdt;
        private string cardno;
        private string track2data;
        private string enctrack2data;
        private string track_data;
        private string msk_pan;        
        private EncryptionMode encMode;
        byte[] ksn;
        byte[] serviceCode;
        /// <summary>
        /// initialize uses this text as the device's reply instead of sending a request, but only
        /// when devname is "SAGEM" and the text is longer than 10 characters. It starts empty.
        /// </summary>
        string Sagem_resp = "";
        bool Sagem_flag;
        /// <summary>
        /// Matches one or more hex digits or whitespace characters. The key checks pair it with an
        /// exact length of 32, so a 32-hex-digit (16-byte) key passes and an empty string fails.
        /// </summary>
        Regex validate = new Regex("^[a-fA-F0-9\\s]+$");
        /// <summary>
        /// Static, so all instances share it. form_Req_Msg draws each request number from it and
        /// expects the reply to echo that number.
        /// </summary>
        private static Random random = new Random();


        /// <summary>
        /// Native entry points with cdecl calling. Callers treat a return of 1 as success. Callers
        /// allocate and free the buffers passed in with Marshal.AllocHGlobal and read them back as
        /// ANSI text.
        /// </summary>
        [DllImport("CardPinAPI.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sunyard_initialize")]
        static extern int Sunyard_initialize();
        [DllImport("CardPinAPI.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sunyard_getVersion")]
        static extern int Sunyard_getVersion(System.IntPtr version);
        [DllImport("CardPinAPI.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sunyard_getDetails")]
        static extern int Sunyard_getDetails(System.IntPtr details);
        [DllImport("CardPinAPI.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sunyard_getCardInfo")]
        static extern int Sunyard_getCardInfo(int timeout, int secureType, System.IntPtr finalOutputData);
        [DllImport("CardPinAPI.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sunyard_loadKey")]
        static extern int Sunyard_loadKey(int keyType, System.IntPtr keyValue);
        [DllImport("CardPinAPI.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sunyard_loadKeyFirstTime")]
        static extern int Sunyard_loadKeyFirstTime(int keyType, System.IntPtr keyValue);

        /***------ Pax Functionalities ------****/
        public void config_Pax()
        {
            // Points the PAX SDK at the port readPortName finds. The singleton gets "usb" mode and
            // the COM name, is saved, and then the device beeps and clears its screen.
            // readPortName runs again here, so every PAX operation that calls config_Pax rescans
            // the devices. With no port (null, empty or "0") only an error line is logged and
            // nothing is saved.
            string devname = null;
            string comPort = readPortName(ref devname);
            cfg = ConfigManager.getInstance();
            cfg.commType = "usb";
            // The single & evaluates both sides. That is harmless here because null != "0" is just
            // true.
            if (!string.IsNullOrEmpty(comPort) & comPort != "0")
            {
                cfg.usbPort = comPort;
                cfg.save();
                baseSystem.beep();
                ui.scrCls();
                log.CreateLogFile("config_Pax     :  INFO : PAX PORT  : " + comPort);
            }
            else
            {
                log.CreateLogFile("config_Pax     :  ERR : Please Plug-in device");
            }
        }

        /// <summary>
        /// Sends receipt lines to a serial device as message type "11". line is the line count and
        /// rcptData holds the lines, '|'-separated. Checks run in order: port found (-100), count
        /// present and not "00" (-101), count at most 20 (-200), each line at most 40 characters
        /// and at most 20 lines (-201), and line count equal to the stated count (-202). Example:
        /// line "2" with "TOTAL 10.00|THANK YOU" passes and sends "2|TOTAL 10.00|THANK YOU".
        /// </summary>
        public string PrintReceipt(string line, string rcptData)
        {
            string req_msg = null;
            string res_msg = null;
            log.CreateLogFile("PrintReceipt     :  INFO : Entered ##########---");
            string devname = null;
            // Deleting pinpad.inf before the scan means the file afterwards holds only the port
            // found by this call.
            if(System.IO.File.Exists(@"C:\OBDAVIOKioskPinpad\pinpad.inf"))
            {
                System.IO.File.Delete(@"C:\OBDAVIOKioskPinpad\pinpad.inf");
                log.CreateLogFile("PrintReceipt     :  INFO : pinpad.inf File deleted");               
            }
            // This port lookup only decides whether to go on. sendReq performs its own lookup when
            // the request is sent.
            string com_port = readPortName(ref devname);
            log.CreateLogFile("PrintReceipt     :  INFO : Port-" + com_port);
            if (string.IsNullOrEmpty(com_port) || com_port == "0")
            {
                return "Error:-100";
            }
            if (string.IsNullOrEmpty(line) || line == "00")
            {
                return "Error:-101";
            }
            // A count that is not a number throws FormatException here, and this method does not
            // catch it. "0" passes this test but then fails the count match with -202.
            if (Convert.ToInt32(line) > 20)
            {
                return "Error:-200";
            }
            req_msg = line + "|" + rcptData;
            // Split on '|' always yields at least one element, so an empty rcptData counts as one
            // empty line.
            string[] strrec = rcptData.Split('|');
            for (int i = 0; i < strrec.Length; ++i)
            {
                if (strrec[i].Length > 40)
                {
                    log.CreateLogFile("PrintReceipt Data Len- "+ strrec[i].Length);
                    return "Error:-201";
                }
            }
            if (strrec.Length > 20)
            {
                return "Error:-201";
            }
            if (strrec.Length != Convert.ToInt32(line))
            {
                return "Error:-202";
            }

            // Type "11" is the only message form_Req_Msg sends without upper-casing, so the
            // receipt text keeps its case.
            res_msg = form_Req_Msg("11", req_msg, "");
            // form_Req_Msg returns "0" for any transport or echo failure. A reply too short to
            // hold the 3-digit length prefix is treated the same way and gives -109.
            if (res_msg == "0" || res_msg.Length < 4)
            {
                return "Error:-109";
            }
            else if (res_msg.Substring(0, 3) == "Err")
            {
                // Device rejections arrive from form_Req_Msg as "Error:-" plus three characters
                // and are passed through unchanged.
                return res_msg;
            }
            else if (res_msg.Substring(2, Convert.ToInt32(res_msg.Substring(0, 3))) != "0")
            {
                return "1";
            }
            else
            {
                return "Error:-110";
            }
        }

        /// <summary>
        /// Returns "1|version|3.8" for the PAX and native-DLL devices, or the serial device's data
        /// plus "|3.8". The "3.8" is a fixed text appended to every successful result. Failures
        /// give -100 ("-107" only if form_Req_Msg returns exactly "107").
        /// </summary>
        public string getVersion()
        {
            string res_msg = null;
            string ver = null;
            log.CreateLogFile("getVersion     :  INFO : Entered ##########---");
            string devname = null;
            string com_port = readPortName(ref devname);
            log.CreateLogFile("getVersion     :  INFO : Port-" + com_port);
            if (string.IsNullOrEmpty(com_port) || com_port == "0")
            {
                return "Error:-100";
            }
            // PAX path: config_Pax saves the port first, then pedGetVer from the PIN pad manager
            // supplies the version text. An empty version gives -100.
            if (devname == "PAX")
            {
                config_Pax();
                ver = ped.pedGetVer();
                byte[] verata = baseSystem.readVerInfo();
                string verHex = BitConverter.ToString(verata);
                if (!string.IsNullOrEmpty(ver))
                {
                    log.CreateLogFile("getVersion     :  INFO : Version No " + ver);
                    return "1" + "|" + ver + "|" + "3.8";
                }
                else
                {
                    return "Error:-100";
                }
            }
            else if (devname == "SUNYARD" && com_port == "1")
            {
                // readPortName returns "1" rather than a COM name when the native device
                // initialised, so both conditions hold only for that device. The DLL writes ANSI
                // text into a 100-byte unmanaged buffer allocated here, and the buffer is freed on
                // both outcomes.
                System.IntPtr pVersion = System.IntPtr.Zero;
                pVersion = Marshal.AllocHGlobal(100);
                if (Sunyard_getVersion(pVersion) == 1)
                {
                    ver_str = Marshal.PtrToStringAnsi(pVersion);
                    Marshal.FreeHGlobal(pVersion);
                    string[] strdet = ver_str.Split('-');
                    // Keeps four characters starting at offset 1 of the third '-'-separated part,
                    // e.g. a third part "V1234x" gives "1234". Fewer than three parts, or a third
                    // part shorter than five characters, throws and is not caught here.
                    ver_str = strdet[2].Substring(1, 4);
                    log.CreateLogFile("getVersion     :  INFO : Version No " + ver_str);
                    return "1" + "|" + ver_str + "|" + "3.8";
                }
                else
                {
                    Marshal.FreeHGlobal(pVersion);
                    log.CreateLogFile("getVersion     :  ERR  : Device Closed");
                    return "Error:-100";
                }
            }
            // Serial path: type "1" with no data. A timeout, a short reply, a wrong echoed number
            // or a missing port all arrive here as "0".
            res_msg = form_Req_Msg("1", "", "");
            if (res_msg == "0" || res_msg.StartsWith("Error"))
            {
                return "Error:-100";
            }
            if (res_msg == "107")
            {
                return "Error:-107";
            }
            // The first three characters are the data length, and fewer than 5 counts as failure.
            // Example: "0071|V1.23" has length 7 and data "1|V1.23", so the method returns
            // "1|V1.23|3.8".
            if (Convert.ToInt32(res_msg.Substring(0, 3)) < 5)
            {
                return "Error:-100";
            }
            res_msg = res_msg.Substring(3);
            if (res_msg.Substring(0, 1) != "0")
            {
                return res_msg + "|" + "3.8";
            }
            else
            {
                return "Error:-100";
            }
        }

        /// <summary>
        /// Builds one framed request, sends it through sendReq and unwraps the reply. The frame is
        /// STX, a two-digit request number, a two-digit type, a three-digit data length, the data,
        /// then ETX. msg1 and msg2 are joined with no separator. Example: type "4", no data, number
        /// 42 gives STX "42" "04" "000" ETX. The return is "0" on any failure, an "Error:-" code
        /// when the device reports failure, or the length field followed by the data.
        /// </summary>
        public string form_Req_Msg(string msgType, string msg1, string msg2)
        {
            string tranReq = null;
            string len = null;
            string data = null;
            // Random.Next(1, 99) excludes 99, so the number runs from 1 to 98 and is padded to two
            // digits, e.g. 7 becomes "07".
            string randomno = Convert.ToString(random.Next(1, 99));
            string response = null; string response_len = null;

            try
            {
                // With both parts empty, the length field is "000" and no data is sent. With one
                // part empty, only the other is sent.
                if (!string.IsNullOrEmpty(msg1) | !string.IsNullOrEmpty(msg2))
                {
                    if (string.IsNullOrEmpty(msg1))
                    {
                        data = msg2;
                        len = Convert.ToString(data.Length).PadLeft(3, '0');
                    }
                    else if (string.IsNullOrEmpty(msg2))
                    {
                        data = msg1;
                        len = Convert.ToString(data.Length).PadLeft(3, '0'); 
                    }
                    else
                    {
                        data = msg1 + msg2;
                        len = data.Length.ToString().PadLeft(3, '0');
                    }
                }
                else
                {
                    data = "";
                    len = "000".PadLeft(3, '0');
                }
                // The length counts characters before upper-casing, and ToUpper keeps the length.
                // Data longer than 999 characters gives a 4-digit length field, which shifts every
                // later field in the frame.
                tranReq = (randomno.PadLeft(2, '0')) + msgType.PadLeft(2, '0') + len + data+ Convert.ToChar(ETX);
                tranReq = Convert.ToChar(STX) + tranReq;
                // Receipt text (type "11") keeps its case. Every other request, key and card data
                // included, is upper-cased, so lower-case hex keys go out in upper case.
                if (msgType == "11")
                {
                    response = sendReq(tranReq);
                }
                else
                {
                    response = sendReq(tranReq.ToUpper());
                }
                // sendReq returns "0" for no reply, a short reply or an exception, and
                // "Error:-107" when no port is found. That string is not "0", so it reaches the
                // echo check below. Its characters 1-2 are "rr", which never match the number, so
                // this method returns "0" for it.
                if (response != "0") //Check Response
                {
                    // The reply follows the request layout. Characters 1-2 are the echoed number,
                    // 5-7 the data length, and the data starts at 8; characters 0, 3 and 4 are not
                    // checked. Example: STX "42" "04" "005" "1ABCD" returns "0051ABCD". Data
                    // "0123" instead returns "Error:-123".
                    if (randomno.PadLeft(2, '0') == response.Substring(1, 2))
                    {
                        response_len = response.Substring(5, 3);
                        // A length field larger than the data received throws
                        // ArgumentOutOfRangeException, and the catch turns it into "0".
                        response = response.Substring(8, Convert.ToInt32(response_len));
                        if (response.Substring(0, 1) == "1")
                        {
                            return response_len + response;
                        }
                        else
                        {
                            return "Error:-" + response.Substring(1, 3);
                        }
                    }
                    return "0";
                }
                else
                {
                    return response;
                }
            }
            catch (Exception ex)
            {
                log.CreateLogFile("form_Req_Msg     :  ERR : [" + ex.Message + "]");
            }
            return "0";
        }

        /// <summary>
        /// Sends one request over the serial port that readPortName names and waits for the answer.
        /// The port runs at 115200 baud, 8 data bits, no parity, one stop bit and no handshake. It
        /// is opened for each call, and both buffers are discarded before writing, so bytes left
        /// from an earlier exchange are not read as this reply.
        /// </summary>
        public string sendReq(string tranReq)
        {
            SerialPort serialPort = new SerialPort();
            string returnData = "";
            string devname = null;
            string portName = readPortName(ref devname);
            // No device found: pinpad.inf is removed and "Error:-107" is returned without touching
            // any port.
            if (string.IsNullOrEmpty(portName) || portName == "0")
            {               
                if (System.IO.File.Exists(@"C:\OBDAVIOKioskPinpad\pinpad.inf"))
                {
                    System.IO.File.Delete(@"C:\OBDAVIOKioskPinpad\pinpad.inf");
                }
                return "Error:-107";
            }
            serialPort.PortName = portName;
            serialPort.BaudRate = 115200;
            serialPort.Parity = Parity.None;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.Handshake = Handshake.None;
            // Only the first seven characters are logged: the start byte, request number, type and
            // the first two length digits. The request data is not written to the log.
            if (tranReq.Length > 7)
            {
                log.CreateLogFile("SendReq        :  INFO : Req:[" + tranReq.Substring(0, 7) + "]");
            }
            else
            {
                log.CreateLogFile("SendReq        :  INFO : Req:[" + tranReq + "]");
            }
            try
            {
                serialPort.Open();
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();                
                serialPort.Write(tranReq);
                int counter = 0;
                // Polls up to 20 times with a 3-second sleep before each read, so the first read
                // comes after 3 s and the wait ends after about 60 s. The first non-empty
                // ReadExisting result ends the loop with whatever has arrived by then.
                for (counter = 1; counter <= 20; counter++)
                {
                    System.Threading.Thread.Sleep(3000);
                    returnData = serialPort.ReadExisting();
                    if (!string.IsNullOrEmpty(returnData))
                    {
                        break;
                    }                    
                }
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
                if (string.IsNullOrEmpty(returnData))
                {                    
                    return "0";
                }
                else
                {
                    // Replies of 10 characters or fewer are treated as no reply ("0"). Longer ones
                    // are logged by their first 8 characters only and returned whole.
                    if (returnData.Length > 10)
                    {
                        log.CreateLogFile("SendReq RES      :  INFO : Res:[" + returnData.Substring(0, 8) + "]");
                        return returnData;
                    }
                    else
                    {
                        log.CreateLogFile("SendReq RES      :  INFO : Res:[" + returnData + "]");
                        return "0";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, for example when the port is in use or has disappeared, removes
                // pinpad.inf and returns "0".
                if (System.IO.File.Exists(@"C:\OBDAVIOKioskPinpad\pinpad.inf"))
                {
                    System.IO.File.Delete(@"C:\OBDAVIOKioskPinpad\pinpad.inf");
                }
                returnData = "0";
                log.CreateLogFile("SendReq  : ERR: [" + ex.Message + "]");
                return returnData;
            }
        }

        /// <summary>
        /// Checks that a device answers. PAX must return a serial number, the native device must
        /// initialise, and other devices must answer a type "4" request. Returns "1" on success and
        /// "Error:-100" otherwise.
        /// </summary>
        public string initialize()
        {
            log.CreateLogFile("Initialize     :  INFO : Entered ##########---");
            string res_msg = null;
            string devname = null;
            // The file is removed first so that the scan below writes a fresh one.
            if (System.IO.File.Exists(@"C:\OBDAVIOKioskPinpad\pinpad.inf"))
            {
                System.IO.File.Delete(@"C:\OBDAVIOKioskPinpad\pinpad.inf");
                log.CreateLogFile("Initialize     :  INFO : pinpad.inf File deleted");
            }
            string com_port = readPortName(ref devname);
            log.CreateLogFile("Initialize     :  INFO : Port-" + com_port);
            if (string.IsNullOrEmpty(com_port) || com_port == "0")
            {
                return "Error:-100";
            }
            if (devname == "PAX")
            {
                config_Pax();
                res_msg = baseSystem.readSN();
                if (!string.IsNullOrEmpty(res_msg))
                {
                    log.CreateLogFile("initialize     :  INFO : Serial No :" + res_msg);
                    return "1";
                }
                else
                {
                    log.CreateLogFile("initialize     :  ERR  : Response [" + res_msg + "]");
                    return "Error:-100";
                }
            }
            else if (devname == "SUNYARD" && com_port == "1")
            {
                // readPortName already called Sunyard_initialize successfully to reach this
                // branch. It is called a second time here, and this second result decides the
                // answer.
                int iRet_init = Sunyard_initialize();
                if (iRet_init == 1)
                {
                    log.CreateLogFile("initialize     :  INFO : Init-Return :" + iRet_init);
                    return "1";
                }
                else
                {
                    log.CreateLogFile("initialize     :  ERR  : Device Closed");
                    return "Error:-100";
                }
            }
            // The single & evaluates both sides. Sagem_resp replaces the request only when it is
            // longer than 10 characters. Otherwise, and for every other device, a type "4" request
            // is sent.
            if (devname == "SAGEM" & Sagem_resp != string.Empty)
            {
                if (Sagem_resp.Length > 10)
                {
                    res_msg = Sagem_resp;
                }
                else
                {
                    res_msg = form_Req_Msg("4", "", "");
                }
            }
            else
            {
                res_msg = form_Req_Msg("4", "", "");
            }
            if (res_msg == "0" || res_msg.StartsWith("Error"))
            {
                return "Error:-100";
            }
            // Strips the 3-digit length, and the remaining data must not start with "0".
            // form_Req_Msg passes on only data starting with "1", so any reply from it that gets
            // this far gives "1".
            if (res_msg.Length > 3)
            {
                res_msg = res_msg.Substring(3);
            }
            if (res_msg.Substring(0, 1) != "0")
            {
                return "1";
            }

            else
            {
                return "Error:-100";
            }
        }

        /// <summary>
        /// Sends the timeout text to a serial device as type "5". The PAX and native devices skip
        /// it. The reply is trimmed but never returned, so callers get no result and no error. A
        /// missing port also returns silently.
        /// </summary>
        public void setTimeout(string timeOut)
        {
            log.CreateLogFile("SetTimeout     :  INFO : Entered ##########---");
            string res_msg = null;
            string devname = null;
            string com_port = readPortName(ref devname);
            log.CreateLogFile("SetTimeout     :  INFO : Port-" + com_port);
            if (!string.IsNullOrEmpty(com_port) && com_port != "0")
            {
                if (devname == "PAX")
                {
                    res_msg = "1";
                    return;
                }
                else if (devname == "SUNYARD" && com_port == "1")
                {
                    res_msg = "1";
                    return;
                }
                else
                {
                    // The timeout text is sent as the data part and upper-cased like every
                    // non-"11" request, so digits pass through unchanged.
                    res_msg = form_Req_Msg("5", timeOut, "");
                    if (res_msg.Length > 3)
                    {
                        res_msg = res_msg.Substring(3);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Returns "1|serial|serial|field|Make" for PAX, with "1111" as the field, and for the
        /// native device, with the third part of the DLL text as the field. A serial device returns
        /// its data plus "|Make". Every failure gives -101.
        /// </summary>
        public string getDetails()
        {
            string res_msg = null;
            string devname = null;
            log.CreateLogFile("getDetails     :  INFO : Entered ##########---");
            string com_port = readPortName(ref devname);
            log.CreateLogFile("getDetails     :  INFO : Port-" + com_port);
            if (string.IsNullOrEmpty(com_port) || com_port == "0")
            {
                return "Error:-101";
            }
            if (devname == "PAX")
            {
                config_Pax();
                // readSN runs after config_Pax has saved the port. The same serial number fills
                // both of the first two record fields.
                res_msg = baseSystem.readSN();
                if (!string.IsNullOrEmpty(res_msg))
                {
                    log.CreateLogFile("getDetails     :  INFO : Serial No :" + res_msg);
                    return "1" + "|" + res_msg + "|" + res_msg + "|" + "1111" + "|" + Make;
                }
                else
                {
                    log.CreateLogFile("getDetails     : ERR :Serial No :" + res_msg);
                    return "Error:-101";
                }
            }
            else if (devname == "SUNYARD" && com_port == "1")
            {
                // A 30-byte buffer for the DLL's detail text, freed on both outcomes. The text is
                // split on '|' and part 1 holds the serial number.
                System.IntPtr dev_det = System.IntPtr.Zero;
                dev_det = Marshal.AllocHGlobal(30);
                if (Sunyard_getDetails(dev_det) == 1)
                {
                    det_str = Marshal.PtrToStringAnsi(dev_det);
                    Marshal.FreeHGlobal(dev_det);
                    string[] strdet = det_str.Split('|');
                    // The serial is normalised to 8 characters. "12345" becomes "00012345", and
                    // "ABCDEFGHIJ" keeps its last eight, "CDEFGHIJ".
                    if (strdet[1].Length < 8)
                    {
                        det_str = strdet[1].PadLeft(8, '0');
                    }
                    else
                    {
                        det_str = strdet[1].Substring(strdet[1].Length - 8, 8);
                    }
                    log.CreateLogFile("getDetails     :  INFO : Serial No " + det_str);
                    return "1" + "|" + det_str + "|" + det_str + "|" + strdet[2] + "|" + Make;
                }
                else
                {
                    Marshal.FreeHGlobal(dev_det);
                    log.CreateLogFile("getDetails     :  ERR  : Device Closed");
                    return "Error:-101";
                }
            }
            res_msg = form_Req_Msg("7", "", "");
            if (res_msg == "0" || res_msg.StartsWith("Error"))
            {
                return "Error:-101";
            }
            // A serial reply needs at least 23 data characters before its data is used.
            if (Convert.ToInt32(res_msg.Substring(0, 3)) < 23)
            {
                return "Error:-101";
            }
            res_msg = res_msg.Substring(3);
            if (res_msg.Substring(0, 1) != "0")
            {
                return res_msg + "|" + Make;
            }
            else
            {
                return "Error:-101";
            }
        }

        /// <summary>
        /// Asks a serial device to generate a key pair for algName with type "8". The data must be
        /// at least 5 characters long and is returned without its length prefix. No port lookup
        /// happens here beyond the one in sendReq. Every failure maps to -102.
        /// </summary>
        public string GenKeyPair(string algName)
        {
            string res_msg = null;

            res_msg = form_Req_Msg("8", algName, "");
            if (res_msg == "0" || res_msg.StartsWith("Error"))
            {
                return "Error:-102";
            }
            if (Convert.ToInt32(res_msg.Substring(0, 3)) < 5)
            {
                return "Error:-102";
            }
            res_msg = res_msg.Substring(3);
            if (res_msg.Substring(0, 1) != "0")
            {
                return res_msg;
            }
            else
            {
                return "Error:-102";
            }
        }

        /// <summary>
        /// Serial-only card read with message type "2". PPK and DPK are "#" when absent and
        /// otherwise must be 32 hex characters; a bad key gives -108. hsmMode is parsed as an
        /// integer first, so a non-numeric value throws FormatException. A failure or fewer than 48
        /// data characters gives -104. Otherwise the data is returned without its length prefix.
        /// </summary>
        public string swipeCard(string hsmMode, string PPK, string DPK)
        {
            string res_msg = null;
            string msg = null;
            int hsmmode = Convert.ToInt32(hsmMode);
            log.CreateLogFile("swipeCard    :  INFO : Entered ##########");
            if(PPK !="#")
            {
                if (validate.IsMatch(PPK))
                {
                    if (PPK.Length != 32)
                    {
                        return "Error:-108";
                    }
                }
                else { return "Error:-108"; }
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
                else { return "Error:-108"; }
            }
            // hsmmode is written back from the integer, so "01" goes out as "1". The message
            // carries only hsmmode and PPK, e.g. "1|" followed by the 32-character key.
            msg = hsmmode + "|" + PPK;
            res_msg = form_Req_Msg("2", msg, "");
            if (res_msg == "0" || res_msg.StartsWith("Error"))
            {
                return "Error:-104";
            }
            if (Convert.ToInt32(res_msg.Substring(0, 3)) < 48)
            {
                return "Error:-104";
            }
            res_msg = res_msg.Substring(3);
            if (res_msg.Substring(0, 1) != "0")
            {
                return res_msg;
            }
            else
            {
                return "Error:-104";
            }
        }

        /// <summary>
        /// Reads a swiped card and a PIN block on a PAX device. Steps: save the port, read the
        /// serial number, load PPK (key type "3") and DPK (type "2") when given, wait up to 60 s
        /// for a card, read both tracks in the mode hsmmode selects, prompt for the PIN, close the
        /// reader and build the record. Returns "1|GET|card|expiry|track2|name|pinblock|serial", or
        /// "0" for no swipe, a key-load failure or an empty track. PED errors give -106 and reader
        /// errors -103.
        /// </summary>
        public string pax_getcardinfo(string hsmmode, string PPK, string DPK)
        {
            log.CreateLogFile("pax_getcardinfo:  INFO : Entered");
            try
            {
                string res_msg;
                string sn;
                string track1 = "";
                string track2 = "";
                string pinBlock = "";
                bool swiped = false;
                bool detected = false;
                uint msStart, mnStart, stStart;
                uint msCurrent, mnCurrent, stCurrent = 0;
                config_Pax();
                baseSystem.beep();
                sn = baseSystem.readSN();
                ui.scrCls();
                byte[] termInfo = baseSystem.getTermInfo();

                // Keys are loaded before the reader opens, and a "0" from pax_load_key is passed
                // straight back. Loading both keys adds about 3 s for PPK and 6 s for DPK of
                // on-screen pauses.
                if (PPK != "#")
                {
                    res_msg = pax_load_key("3", PPK);
                    if (res_msg == "0")
                    {
                        return res_msg;
                    }
                }
                if (DPK != "#")
                {
                    res_msg = pax_load_key("2", DPK);
                    if (res_msg == "0")
                    {
                        return res_msg;
                    }
                }

                if (termInfo[0] == '#')
                {
                    ui.scrShowText("%P1400%F1Swipe  Card");
                }

                mag.magOpen();
                mag.magReset();
                // The deadline is the start time of day in milliseconds plus 60000. Example: a
                // start at 10:15:30.500 gives 36,930,500 + 60,000 = 36,990,500.
                msStart = Convert.ToUInt32(DateTime.Now.Millisecond);
                stStart = Convert.ToUInt32(DateTime.Now.Second);
                uint hrStart = Convert.ToUInt32(DateTime.Now.Hour);
                mnStart = Convert.ToUInt32(DateTime.Now.Minute);
                uint endTime = (hrStart * 3600 * 1000) + (mnStart * 60 * 1000) + (stStart * 1000) + msStart + 60000;
                uint hrCurrent;
                // Checks for a swipe first, then for an inserted chip card, sleeping 1 s between
                // checks. Only a swipe sets swiped, so an inserted card ends the wait but leads to
                // the "0" branch below.
                do
                {
                    if (mag.magSwiped() == true)
                    {
                        swiped = true;
                        detected = true;
                        break;
                    }
                    else if (icc.iccDetect(0x00))
                    {
                        detected = true;
                        break;
                    }
                    System.Threading.Thread.Sleep(1000);
                    // Example past midnight: a start at 23:59:30.000 sets the deadline at
                    // 86,430,000. At 00:00:10 the hour reads as 24, the current value is
                    // 86,410,000, and the wait goes on.
                    msCurrent = Convert.ToUInt32(DateTime.Now.Millisecond);
                    stCurrent = Convert.ToUInt32(DateTime.Now.Second);
                    hrCurrent = Convert.ToUInt32(DateTime.Now.Hour);
                    // Past midnight the hour counts on from 24.
                    if (hrCurrent < hrStart) hrCurrent += 24;
                    mnCurrent = Convert.ToUInt32(DateTime.Now.Minute);
                }
                while ((((hrCurrent * 3600 * 1000) + (mnCurrent * 60 * 1000) + (stCurrent * 1000) + msCurrent) < endTime));
                // With nothing detected in 60 s, the time-out text is shown, then cleared by the
                // next line, and the method ends in the "0" branch.
                if (!detected)
                {
                    ui.scrShowText("%P1400%F1Timed Out%P1410");
                }
                ui.scrCls();
                if (swiped == true)
                {
                    // These are instance fields. Clearing them keeps a previous card's values out
                    // of this record.
                    name = expdt = cardno = track2data = msk_pan = null;
                    if (hsmmode == "0" || hsmmode == "2") //CLEAR
                    {
                        // Clear mode, used for hsmmode "0" and "2", returns the tracks as plain
                        // bytes. Track 1 loses its first character before parsing.
                        track_clr = mag.magRead(EncryptionMode.MAGMODE_CLEAR, 3);
                        log.CreateLogFile("pax_getcardinfo:  INFO : Track 1 len" + track_clr.track1?.Length);
                        if (track_clr.track1 == null)
                        {
                            log.CreateLogFile("pax_getcardinfo:  ERR  : Track 1 is Empty");
                            mag.magClose();
                            return "0";
                        }
                        track1 = Encoding.ASCII.GetString(track_clr.track1);
                        track1 = track1.Substring(1);
                        log.CreateLogFile("pax_getcardinfo:  INFO : Track 2 len" + track_clr.track2?.Length);
                        if (track_clr.track2 == null)
                        {
                            log.CreateLogFile("pax_getcardinfo:  ERR  : Track 2 is Empty");
                            mag.magClose();
                            return "0";
                        }
                        // Bytes become hex text and then bytes again before ASCII decoding, which
                        // gives the same text as decoding the track bytes directly. Example: bytes
                        // 0x34 0x31 become "34-31", then "3431", then "41".
                        string[] wr = BitConverter.ToString(track_clr.track2).Split('-');
                        track2 = "";
                        foreach (string elem in wr)
                        {
                            track2 = track2 + elem;
                        }
                        int startIndex = track2.Length;
                        byte[] hexRawData = new byte[startIndex / 2];
                        for (int i = 0; i < startIndex; i += 2)
                        {
                            hexRawData[i / 2] = Convert.ToByte(track2.Substring(i, 2), 16);
                        }
                        track2 = Encoding.ASCII.GetString(hexRawData);

                        // Fields are taken only when both tracks are long enough. Otherwise name,
                        // expdt, cardno and track2data stay empty, as cleared above.
                        if (track1.Length >= 45 && track2.Length >= 21)
                        {
                            string[] wrTrack1 = track1.Split('^');
                            string[] wrTrack2 = track2.Split('=');

                            // Track 1 is split on '^' and track 2 on '='. The name keeps its first
                            // 25 characters and the expiry the first 4 of the third track 1 part.
                            // In this mode the card number comes from track 2, not from track 1.
                            // Fewer parts than these indexes expect throws an exception that
                            // neither catch below handles.
                            if (wrTrack1[0].Length >= 16 && wrTrack1[1].Length >= 25 && wrTrack1[2].Length >= 4 && wrTrack2[0].Length >= 16 && wrTrack2[1].Length >= 4)
                            {
                                name = wrTrack1[1].Substring(0, 25);
                                expdt = wrTrack1[2].Substring(0, 4);
                                cardno = wrTrack2[0];
                                if (hsmmode == "0")
                                {
                                    track2data = track2;
                                }
                                else if (hsmmode == "2")
                                {
                                    // Mode "2" returns track 2 as Base64 of its UTF-8 bytes, e.g.
                                    // "12" becomes "MTI=". Mode "0" returns it as text.
                                    track2data = Convert.ToBase64String(Encoding.UTF8.GetBytes(track2));
                                }
                            }
                        }
                    }
                    // Mode "1" reads in BCD form and mode "3" in DUKPT form. In both, the card
                    // number comes from track 1 and track 2 is kept as hex text of the returned
                    // bytes, e.g. {0x12, 0xAB} gives "12AB".
                    if (hsmmode == "1") // MSK
                    {
                        track_bcd = mag.magRead(EncryptionMode.MAGMODE_BCD, 3);
                        log.CreateLogFile("pax_getcardinfo:  INFO : Track 1 len" + track_bcd.track1?.Length);
                        if (track_bcd.track1 == null)
                        {
                            log.CreateLogFile("pax_getcardinfo:  ERR  : Track 1 is Empty");
                            mag.magClose();
                            return "0";
                        }
                        track1 = Encoding.ASCII.GetString(track_bcd.track1);
                        track1 = track1.Substring(1);
                        log.CreateLogFile("pax_getcardinfo:  INFO : Track 2 len" + track_bcd.track2?.Length);
                        if (track_bcd.track2 == null)
                        {
                            log.CreateLogFile("pax_getcardinfo:  ERR  : Track 2 is Empty");
                            mag.magClose();
                            return "0";
                        }
                        string[] wr = BitConverter.ToString(track_bcd.track2).Split('-');
                        track2 = "";
                        foreach (string elem in wr)
                        {
                            track2 = track2 + elem;
                        }
                        if (track1.Length >= 45 && track2.Length >= 21)
                        {
                            string[] wrTrack1 = track1.Split('^');

                            if (wrTrack1[0].Length >= 16 && wrTrack1[1].Length >= 25 && wrTrack1[2].Length >= 4)
                            {
                                name = wrTrack1[1].Substring(0, 25);
                                expdt = wrTrack1[2].Substring(0, 4);
                                cardno = wrTrack1[0];
                                track2data = track2;
                            }
                        }
                        // The mask keeps the first six and last four characters. Example:
                        // 1234567890123456 becomes "123456" + "XXXXXX" + "3456" =
                        // "123456XXXXXX3456". At exactly 10 characters, PadLeft(0) still yields
                        // one "X", so the masked form is 11 characters long.
                        msk_pan = cardno.Substring(0, 6) + "X".PadLeft(cardno.Length - 10, 'X') + cardno.Substring(cardno.Length - 4);
                    }
                    if (hsmmode == "3") //DUKPT
                    {
                        track = mag.magRead(EncryptionMode.MAGMODE_DUKPT, 3);
                        log.CreateLogFile("pax_getcardinfo:  INFO : Track 1 len" + track.track1?.Length);
                        if (track.track1 == null)
                        {
                            log.CreateLogFile("pax_getcardinfo:  ERR  : Track 1 is Empty");
                            mag.magClose();
                            return "0";
                        }
                        track1 = Encoding.ASCII.GetString(track.track1);
                        track1 = track1.Substring(1);
                        log.CreateLogFile("pax_getcardinfo:  INFO : Track 2 len" + track.track2?.Length);
                        if (track.track2 == null)
                        {
                            log.CreateLogFile("pax_getcardinfo:  ERR  : Track 2 is Empty");
                            mag.magClose();
                            return "0";
                        }
                        string[] wr = BitConverter.ToString(track.track2).Split('-');
                        track2 = "";
                        foreach (string elem in wr)
                        {
                            track2 = track2 + elem;
                        }
                        if (track1.Length >= 45 && track2.Length >= 21)
                        {
                            string[] wrTrack1 = track1.Split('^');

                            if (wrTrack1[0].Length >= 16 && wrTrack1[1].Length >= 25 && wrTrack1[2].Length >= 4)
                            {
                                name = wrTrack1[1].Substring(0, 25);
                                expdt = wrTrack1[2].Substring(0, 4);
                                cardno = wrTrack1[0];
                                track2data = track2;
                            }
                        }
                        msk_pan = cardno.Substring(0, 6) + "X".PadLeft(cardno.Length - 10, 'X') + cardno.Substring(cardno.Length - 4);
                    }
                    //--------------------------PIN ENTER ---------------------------
                    ui.scrCls();
                    // The card number's ASCII bytes go to the PIN pad with the PIN request. A
                    // PedException here, as from any PED call, ends in -106 after the reader
                    // closes.
                    ui.scrShowText("%P1400%F1 ENTER  PIN:%P0020");
                    string pinblock = BitConverter.ToString(ped.pedGetPinBlock(0x01, "4,6", Encoding.ASCII.GetBytes(cardno), 0x00, 30000));
                    ui.scrCls();
                    // The PIN block arrives as bytes and is returned as upper-case hex without
                    // dashes, e.g. "0A-1B" becomes "0A1B".
                    string[] wrt = pinblock.Split('-');
                    pinBlock = "";
                    foreach (string elem in wrt)
                    {
                        pinBlock = pinBlock + elem;
                    }
                    mag.magClose();
                    // Modes "0" and "2" return the full card number, and "1" and "3" the masked
                    // one. Any other mode returns "0" after the PIN prompt. Example for mode "1":
                    // "1|GET|123456XXXXXX3456|expiry|track2|name|pinblock|serial".
                    if (hsmmode == "0" || hsmmode == "2")
                    {
                        return "1" + "|" + "GET" + "|" + cardno + "|" + expdt + "|" + track2data + "|" + name + "|" + pinBlock + "|" + sn;
                    }
                    else if (hsmmode == "1" || hsmmode == "3")
                    {
                        return "1" + "|" + "GET" + "|" + msk_pan + "|" + expdt + "|" + track2data + "|" + name + "|" + pinBlock + "|" + sn;
                    }
                    else
                    {
                        return "0";
                    }
                }
                else
                {
                    mag.magClose();
                    return "0";
                }
            }
            catch (PedException pe)
            {
                // Only PedException and MagException are caught. Any other exception type
                // propagates to getCardInfo's caller.
                ui.scrCls();
                log.CreateLogFile("pax_getcardinfo:  ERR  : [" + pe.Message + "]");
                mag.magClose();
                return "Error:-106";
            }
            catch (MagException me)
            {
                log.CreateLogFile("pax_getcardinfo:  Ecode: [" + me.exceptionCode + "]");
                log.CreateLogFile("pax_getcardinfo:  StTrc: [" + me.StackTrace + "]");
                log.CreateLogFile("pax_getcardinfo:  Src  : [" + me.Source + "]");
                log.CreateLogFile("pax_getcardinfo:  ERR  : [" + me.Message + "]");
                mag.magClose();
                return "Error:-103";
            }
        }

        /// <summary>
        /// Entry point for a card read. After the key checks and port lookup, PAX goes to
        /// pax_getcardinfo and the native device to Func_getcardinfo, both for hsmMode below 5. A
        /// "0" or empty result from either becomes -108. Serial devices handle hsmMode 0 to 3
        /// through a type "8" request. ChangePin with flag 1, and pax_ChangePin with Pin_flag "1",
        /// also come here. A non-numeric hsmMode throws FormatException before any check.
        /// </summary>
        public string getCardInfo(string hsmMode, string PPK, string DPK)
        {                        
            string res_msg = null;
            string msg;
            string devname = null;            
            int hsmmode = Convert.ToInt32(hsmMode);
            log.CreateLogFile("GetCardInfo    :  INFO : Entered ##########---");
            // "#" means no key is given. Any other value must be 32 hex characters (16 bytes), or
            // the result is -108.
            if (PPK != "#")
            {
                if (validate.IsMatch(PPK))
                {
                    if (PPK.Length != 32)
                    {
                        return "Error:-108";
                    }
                }
                else { return "Error:-108"; }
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
                else { return "Error:-108"; }
            }          
            string com_port = readPortName(ref devname);
            log.CreateLogFile("GetCardInfo    :  INFO : Port-" + com_port);           
            if (string.IsNullOrEmpty(com_port) || com_port == "0")
            {
                return "Error:-108";
            }
            // A PAX result other than "0" or empty, including pax_getcardinfo's -103 and -106
            // codes, is returned as it is.
            if (devname == "PAX")
            {
                if (hsmmode < 5)
                {
                    res_msg = pax_getcardinfo(hsmMode, PPK, DPK);
                    if (string.IsNullOrEmpty(res_msg) || res_msg == "0")
                    {
                        return "Error:-108";
                    }
                    return res_msg;
                }
                return "Error:-108";
            }
            if (devname == "SUNYARD")
            {
                if (hsmmode < 5)
                {
                    res_msg = Func_getcardinfo(hsmMode, PPK, DPK);
                    if (string.IsNullOrEmpty(res_msg) || res_msg == "0")
                    {
                        return "Error:-108";
                    }
                    return res_msg;
                }
                return "Error:-108";
            }
            if (hsmmode < 4)
            {
                // Serial devices receive mode 0 for hsmMode 2. The Base64 step below then produces
                // the mode-2 track form on the host.
                if (hsmmode == 2)
                {
                    msg = "0|" + PPK + "|" + DPK;
                }
                else
                {
                    msg = hsmmode + "|" + PPK + "|" + DPK;
                }
                res_msg = form_Req_Msg("8", msg, "");
                // Order matters. A rejection from form_Req_Msg ("Error:-" plus three characters)
                // has 'o' at index 3, so it passes the next test and is caught by the "Error"
                // prefix test. In a normal reply, index 3 is the first data character.
                if (res_msg == "0" || res_msg.Length < 4)
                {
                    return "Error:-110";
                }
                else if (res_msg.Substring(3, 1) == "0")
                {
                    return "Error:-" + res_msg.Substring(4, 3);
                }
                else if (res_msg.Substring(0, 5) == "Error")
                {
                    return res_msg;
                }
                else if (Convert.ToInt32(res_msg.Substring(0, 3)) < 48)
                {
                    return "Error:-110";
                }
                else
                {
                    res_msg = res_msg.Substring(3);
                    if (res_msg.Substring(0, 1) != "0")
                    {
                        // Mode "2": the fifth '|' field, counting from 1, is replaced by Base64 of
                        // its UTF-8 bytes. Example: "1|GET|card|exp|12|name" becomes
                        // "1|GET|card|exp|MTI=|name|" before trimming.
                        if (hsmMode == "2")
                        {

                            string[] cardinfo = res_msg.Split('|');
                            string trackdata_new = "";
                            int count = 0;
                            foreach (string elem in cardinfo)
                            {
                                count++;
                                if (count == 5)
                                {
                                    trackdata_new = trackdata_new + Convert.ToBase64String(Encoding.UTF8.GetBytes(elem)) + "|";
                                }
                                else
                                {
                                    trackdata_new = trackdata_new + elem + "|";
                                }
                            }
                            res_msg = trackdata_new;
                        }
                        // TrimEnd removes the '|' added after the last field, and also any empty
                        // fields at the end of the reply.
                        return res_msg.TrimEnd('|');
                    }
                    else
                    {
                        return "Error:-110";
                    }
                }
            }
            else
            {
                return "Error:-110";
            }
        }

        /// <summary>
        /// Loads one key of keyType. keyValue must be 32 hex characters, or the result is -105. PAX
        /// uses pax_load_key and the native device Func_loadkey, and serial devices get a type "6"
        /// request. Success is "1" on all three paths. The KCV that pax_load_key returns for types
        /// "0" and "1" is not passed on.
        /// </summary>
        public string loadKey(string keyType, string keyValue)
        {
            log.CreateLogFile("loadKey        :  INFO : Entered");
            string res_msg = null;
            string devname = null;
            string com_port = readPortName(ref devname);
            if (string.IsNullOrEmpty(com_port) || com_port == "0")
            {
                return "Error:-105";
            }
            if(validate.IsMatch(keyValue))
            {
                if(keyValue.Length !=32)
                {
                    return "Error:-105";
                }
            }
            else { return "Error:-105"; }
            if (devname == "PAX")
            {
                config_Pax();
                // pax_load_key returns "0" only on failure, so both "1" and "1|kcv" become "1".
                res_msg = pax_load_key(keyType, keyValue);
                if (res_msg == "0")
                {
                    return "Error:-105";
                }
                return "1";
            }
            else if (devname == "SUNYARD")
            {
                res_msg = Func_loadkey(keyType, keyValue);
                if (string.IsNullOrEmpty(res_msg) || res_msg == "0")
                {
                    return "Error:-105";
                }
                return "1";
            }
            // keyType and key are joined with no separator. Example: "0" plus 32 hex characters is
            // 33 characters, so the length field is "033".
            res_msg = form_Req_Msg("6", keyType, keyValue);
            if (res_msg == "0" || res_msg.StartsWith("Error"))
            {
                return "Error:-105";
            }
            if (res_msg.Length > 3)
            {
                res_msg = res_msg.Substring(3);
            }
            if (res_msg.Substring(0, 1) != "0")
            {
                return "1";
            }
            else
            {
                return "Error:-105";
            }
        }

        /// <summary>
        /// Writes a 16-byte key into the PAX PIN pad with pedWriteKey. keyType "0" and "1" write
        /// under source index 0 and return "1|" plus a KCV computed on the host. "3" (PPK) and "2"
        /// (DPK) return "1". A keyType outside these writes nothing and still returns "1". A
        /// 32-character length is required, and exceptions inside the try give "0". On-screen
        /// pauses last about 6 s for "0", "1" and "2" and 3 s for "3".
        /// </summary>
        public string pax_load_key(string keyType, string keyValue)
        {
            log.CreateLogFile("pax_load_key   :  INFO : Entered#######");          
            ST_KEY_INFO key_Info = new ST_KEY_INFO();
            ST_KCV_INFO kcvInf = new ST_KCV_INFO();
            ST_KCV_INFO kcv2 = new ST_KCV_INFO();
            string strKCV = null;
            byte[] by_keyvalue = null;
            if (keyValue.Length != 32)
            {
                return "0";
            }
            // GetByte runs before the try, so a non-hex character here throws FormatException out
            // of this method.
            by_keyvalue = GetByte(keyValue);
            try
            {                
                if (keyType == "0")
                {
                    ui.scrCls();
                    ui.scrShowText("%P1400%F1Loading TMK1.");
                    System.Threading.Thread.Sleep(3000);
                    // The index and type values go to the SDK as given. The PPK and DPK branches
                    // name as their source the index and type that the "0" and "1" branches write
                    // as their destination.
                    key_Info.ucSrcKeyIdx = 0X00;
                    key_Info.ucDstKeyIdx = 0X01;
                    key_Info.ucDstKeyType = 0X02;
                    key_Info.iDstKeyLen = (byte)by_keyvalue.Length;
                    System.Array.Copy(by_keyvalue, key_Info.aucDstKeyValue, by_keyvalue.Length);
                    kcvInf.iCheckMode = 0x01;
                    kcvInf.iCheckMode = 0x01;
                    kcvInf.isForGetKcv = true;
                    kcvInf.aucCheckBuf[0] = 0x04;
                    ped.pedWriteKey(key_Info, kcvInf);
                    // The KCV is computed from the same key bytes on the host, not read back from
                    // the PIN pad. If it fails, this method returns "0" even though pedWriteKey
                    // has already run.
                    strKCV = Generate_KCV(by_keyvalue);
                    if (strKCV == "Error")
                    {
                        return "0";
                    }
                    log.CreateLogFile("pax_load_key   :  INFO : Genarated TMK1 KCV " + strKCV);
                    ui.scrCls();
                    ui.scrShowText("%P1400%F1TMK1 Loaded..");
                    System.Threading.Thread.Sleep(3000);
                    ui.scrCls();
                    log.CreateLogFile("pax_load_key   :  INFO : TMK(PIN) Loaded");
                    return "1" + "|" + strKCV;
                }
                else if (keyType == "1")
                {
                    ui.scrCls();
                    ui.scrShowText("%P1400%F1Loading TMK2.");
                    System.Threading.Thread.Sleep(3000);
                    key_Info.ucSrcKeyIdx = 0X0;
                    key_Info.ucDstKeyIdx = 0X02;
                    key_Info.ucDstKeyType = 0X04;
                    key_Info.iDstKeyLen = Convert.ToByte(by_keyvalue.Length);                   
                    System.Array.Copy(by_keyvalue, key_Info.aucDstKeyValue, by_keyvalue.Length);
                    kcvInf.iCheckMode = 0x01;
                    kcvInf.iCheckMode = 1;
                    kcvInf.isForGetKcv = true;
                    kcvInf.aucCheckBuf[0] = 0x04;                    
                    ped.pedWriteKey(key_Info, kcvInf);
                    strKCV = Generate_KCV(by_keyvalue);
                    if (strKCV == "Error")
                    {
                        return "0";
                    }
                    log.CreateLogFile("pax_load_key   :  INFO : Genarated TMK2 KCV " + strKCV);
                    ui.scrCls();
                    ui.scrShowText("%P1400%F1TMK2 Loaded..");
                    System.Threading.Thread.Sleep(3000);
                    ui.scrCls();
                    log.CreateLogFile("pax_load_key   :  INFO : TMK(CARD) Loaded");
                    return "1" + "|" + strKCV;
                }
                else if (keyType == "3")
                {
                    ui.scrCls();
                    ui.scrShowText("%P1400%F1Loading PPK..");
                    log.CreateLogFile("pax_load_key   :  INFO : Loading PPK");
                    // PPK: source type 2 and index 1, the slot the keyType "0" branch writes. The
                    // written key goes to index 1 with type 3.
                    key_Info.ucSrcKeyType = 2;
                    key_Info.ucSrcKeyIdx = 1;
                    key_Info.ucDstKeyIdx = 0x01;
                    key_Info.ucDstKeyType = 3;
                    key_Info.iDstKeyLen = Convert.ToByte(by_keyvalue.Length);                     
                    System.Array.Copy(by_keyvalue, key_Info.aucDstKeyValue, by_keyvalue.Length);
                    kcv2.iCheckMode = 3;
                    kcv2.isForGetKcv = true;
                    kcv2.aucCheckBuf[0] = 0x04;
                    ped.pedWriteKey(key_Info, kcv2);
                    ui.scrCls();
                    ui.scrShowText("%P1400%F1 PPK Loaded");
                    System.Threading.Thread.Sleep(3000);
                    ui.scrCls();
                    log.CreateLogFile("pax_load_key   :  INFO : PPK loaded");
                    return "1";
                }
                else if (keyType == "2")
                {
                    ui.scrCls();
                    ui.scrShowText("%P1400%F1Loading DPK..");
                    log.CreateLogFile("pax_load_key   :  INFO : Loading DPK");                   
                    System.Threading.Thread.Sleep(3000);
                    key_Info.ucSrcKeyType = 4;
                    key_Info.ucSrcKeyIdx = 2;
                    key_Info.ucDstKeyIdx = 0x03;
                    key_Info.ucDstKeyType = 5;
                    key_Info.iDstKeyLen = Convert.ToByte(by_keyvalue.Length);
                    System.Array.Copy(by_keyvalue, key_Info.aucDstKeyValue, by_keyvalue.Length);
                    kcvInf.iCheckMode = 0x01;                    
                    kcvInf.iCheckMode = 4;
                    kcvInf.isForGetKcv = true;
                    kcvInf.aucCheckBuf[0] = 0x04;
                    ped.pedWriteKey(key_Info, kcvInf);                    
                    ui.scrCls();
                    ui.scrShowText("%P1400%F1 DPK Loaded");
                    System.Threading.Thread.Sleep(3000);
                    ui.scrCls();
                    log.CreateLogFile("pax_load_key   :  INFO :  DPK Loaded");
                    return "1";
                }
                // Reached only for keyType values other than "0" to "3".
                return "1";
            }
            catch (Exception ex)
            {
                log.CreateLogFile("pax_load_key     : ERR : [" + ex.Message + "]");
                return "0";
            }
        }

        /// <summary>
        /// Converts hex text to bytes two characters at a time, e.g. "0A1B" becomes {0x0A, 0x1B}.
        /// An odd final character is ignored, and a non-hex pair throws FormatException.
        /// </summary>
        public byte[] GetByte(string KEY)
        {
            int NumberOfCharacters = KEY.Length / 2;
            byte[] raw = new byte[NumberOfCharacters];
            for (int i = 0; i <= NumberOfCharacters - 1; i++)
            {
                raw[i] = Convert.ToByte(KEY.Substring(i * 2, 2), 16);
            }
            return raw;
        }

        /// <summary>
        /// Computes a key check value. Triple DES in ECB mode encrypts 16 zero bytes under keyval,
        /// and the first three bytes of the result are kept as six hex digits. Returns "Error" when
        /// the provider rejects the key, e.g. a length other than 16 or 24 bytes, or a key it
        /// treats as weak.
        /// </summary>
        public string Generate_KCV(byte[] keyval)
        {
            log.CreateLogFile("Generate_KCV   :  INFO : Entered");
            string kcv = "";
            byte[] keyIV = new byte[8];
            byte[] check = new byte[16];
            try
            {
                TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                tdes.Key = keyval;
                // 16 zero bytes already fill two 8-byte blocks, so zero padding adds nothing and
                // the output is 16 bytes. ECB ignores the IV.
                tdes.Padding = PaddingMode.Zeros;
                tdes.IV = keyIV;
                tdes.Mode = CipherMode.ECB;
                ICryptoTransform crypt = tdes.CreateEncryptor();
                byte[] cipher = crypt.TransformFinalBlock(check, 0, 16);
                // BitConverter gives "AA-BB-CC-…". Cutting at 8 characters leaves "AA-BB-CC", and
                // removing the dashes below gives "AABBCC".
                kcv = BitConverter.ToString(cipher).Substring(0, 8);
                tdes.Clear();
                string[] wr = kcv.Split('-');
                kcv = "";
                foreach(string elem in wr)
                {
                    kcv = kcv + elem;
                }                                 
                log.CreateLogFile("Generate_KCV   :  INFO : KCV " + kcv);
                return kcv;
            }
            catch (Exception ex)
            {
                log.CreateLogFile("Generate_KCV   :  ERR  : [" + ex.Message + "]");
                return "Error";
            }
        }

        /// <summary>
        /// Sends "first|second" as type "3", taken from keyValue split at '|'. The '|' is put back
        /// in through msg2. Parts after the second are dropped. Input without '|' throws
        /// IndexOutOfRangeException. A failure or fewer than 16 data characters gives -106.
        /// Otherwise the data is returned without its length prefix.
        /// </summary>
        public string generatePinBlock(string keyValue)
        {
            string[] split_response = null;
            string response = null;
            string key_value = null;
            split_response = keyValue.Split('|');
            key_value = split_response[0];
            response = "|" + split_response[1];
            string res_msg = null;
            res_msg = form_Req_Msg("3", key_value, response);
            if (res_msg == "0" || res_msg.StartsWith("Error"))
            {
                return "Error:-106";
            }
            if (Convert.ToInt32(res_msg.Substring(0, 3)) < 16)
            {
                return "Error:-106";
            }
            res_msg = res_msg.Substring(3);
            if (res_msg.Substring(0, 1) != "0")
            {
                return res_msg;
            }
            else
            {
                return "Error:-106";
            }
        }

        /// <summary>
        /// Packs pairs of characters into bytes, with the first character as the high nibble.
        /// Digits give 0-9, 'A'-'F' give 10-15, and '=' in the first position gives 6. Example:
        /// "4D" gives 4 × 16 + 13 = 77 (0x4D), and "=5" gives 6 × 16 + 5 = 0x65. intRes receives
        /// the number of bytes written. Lower-case or other characters make Convert.ToInt16 throw,
        /// and the catch then sets intRes to 0 and the first byte to 0.
        /// </summary>
        public byte[] BCDConvertion(string asciiArr, ref int intRes)
        {
            int i;
            int j;
            byte[] bytRes = new byte[asciiArr.Length / 2];
            int intRetValue;
            int intRetValue1;
            try
            {

                // i stops before the last index, so an odd final character is skipped. "123" gives
                // one byte, 0x12, and intRes 1.
                for (i = 0, j = 0; i < asciiArr.Length - 1; i += 2)
                {
                    {
                        string strRetVal = asciiArr.Substring(i, 1);
                        if (strRetVal == "D")
                        {
                            strRetVal = Convert.ToString(13);
                        }
                        else if (strRetVal == "=")
                        {
                            strRetVal = Convert.ToString(6);
                        }
                        else if ((Convert.ToInt32(strRetVal[0]) > 47) & (Convert.ToInt32(strRetVal[0]) < 58))
                        {
                            strRetVal = Convert.ToString(Convert.ToInt32(strRetVal[0]) - 48);
                        }
                        else if ((Convert.ToInt32(strRetVal[0]) >= 65) & (Convert.ToInt32(strRetVal[0]) <= 70))
                        {
                            strRetVal = Convert.ToString(Convert.ToInt32(strRetVal[0]) - 55);
                        }
                        intRetValue = Convert.ToInt16(strRetVal);
                        string strRetVal1 = asciiArr.Substring(i + 1, 1);
                        if ((Convert.ToInt32(strRetVal1[0]) > 47) & (Convert.ToInt32(strRetVal1[0]) < 58))
                        {
                            strRetVal1 = Convert.ToString(Convert.ToInt32(strRetVal1[0]) - 48);
                        }
                        else if ((Convert.ToInt32(strRetVal1[0]) >= 65) & (Convert.ToInt32(strRetVal1[0]) <= 70))
                        {
                            strRetVal1 = Convert.ToString(Convert.ToInt32(strRetVal1[0]) - 55);
                        }
                        intRetValue1 = Convert.ToInt16(strRetVal1);
                        intRetValue = intRetValue * 16;
                        intRetValue = intRetValue + intRetValue1;
                        bytRes[j] = Convert.ToByte(intRetValue);
                        j = j + 1;
                    }
                }
                intRes = j;
                return bytRes;
            }
            catch (Exception ex)
            {
                log.CreateLogFile("BCDConvertion        : ERR : [" + ex.Message + "]");
                intRes = 0;
                bytRes[0] = 0;
                return bytRes;
            }
        }

        /// <summary>
        /// Finds the card device by listing Win32_PnPEntity names through WMI, then sets devname
        /// and Make for the match. It returns a "COM…" name for PAX and serial devices, "1" when
        /// the native DLL initialises on an HID entry, null when nothing matches, and "0" when both
        /// searches throw. The first matching entity in WMI's order wins. A found COM port is also
        /// written to pinpad.inf.
        /// </summary>
        public string readPortName(ref string devname)
        {
            log.CreateLogFile("ReadPortName   :  INFO : Entered ##########---");
            ManagementObjectSearcher searcher = null;
            string deviceName = null;
            string comPort = null;
            int index = 0;
            int sunFlag = 0;
            //--------Write to File
            string file = "";
            file = @"C:\OBDAVIOKioskPinpad\pinpad.inf";
            bool portFound = false;
            string comPrefix = "COM";
            log.CreateLogFile("ReadPortName : Entered ");
            try
            {
                searcher = new ManagementObjectSearcher("SELECT Name,Caption From Win32_PnPEntity");
                foreach (ManagementObject port in searcher.Get())
                {
                    deviceName = ((string)port.GetPropertyValue("Name"));
                    if (deviceName == null)
                    {
                        deviceName = string.Empty;
                    }
                    // Each entity is tested in a fixed order: PAX, two serial makes, two HID
                    // names, then a last serial make. Only that last one also requires "COM" in
                    // the name.
                    if (deviceName.IndexOf("PAX") != -1)
                    {
                        log.CreateLogFile("Name1 : " + deviceName);
                        // The port is everything from "COM" to the end, minus closing ')', e.g. "…
                        // (COM5)" gives "COM5". A matched name without "COM" makes IndexOf return
                        // -1 and Substring throw, which sends control to the fallback search in
                        // the catch.
                        index = deviceName.IndexOf(comPrefix);
                        string comPort_temp = deviceName.Substring(index, deviceName.Length - index);
                        comPort = comPort_temp.TrimEnd(')');
                        devname = "PAX";
                        Make = "PAX D180";
                        log.CreateLogFile("readPortName   :  INFO : PAX " + comPort);
                        portFound = true;
                        break;
                    }
                    else if (deviceName.IndexOf("Castles") != -1)
                    {
                        index = deviceName.IndexOf(comPrefix);
                        string comPort_temp = deviceName.Substring(index, deviceName.Length - index);
                        comPort = comPort_temp.TrimEnd(')');
                        devname = "CASTLES";
                        Make = "CASTLES V3000";
                        log.CreateLogFile("readPortName   :  INFO : CASTLES " + comPort);
                        portFound = true;
                        break;
                    }
                    else if (deviceName.IndexOf("VX 805") != -1)
                    {
                        log.CreateLogFile("VX 805");
                        index = deviceName.IndexOf(comPrefix);
                        string comPort_temp = deviceName.Substring(index, deviceName.Length - index);
                        comPort = comPort_temp.TrimEnd(')');
                        devname = "VX 805";
                        Make = "Verifone VX 805";
                        log.CreateLogFile("readPortName   :  INFO : VX 805 " + comPort);
                        portFound = true;
                        break;
                    }
                    else if (deviceName.IndexOf("VX 520") != -1)
                    {
                        index = deviceName.IndexOf(comPrefix);
                        string comPort_temp = deviceName.Substring(index, deviceName.Length - index);
                        comPort = comPort_temp.TrimEnd(')');
                        devname = "VX 520";
                        Make = "Verifone VX 520";
                        log.CreateLogFile("readPortName   :  INFO : VX 520 " + comPort);
                        portFound = true;
                        break;
                    }
                    else if (((deviceName.IndexOf("HID-compliant device") != -1) && (sunFlag == 0)))
                    {                        
                        // For an HID entry the native DLL is initialised. Success returns "1" at
                        // once, before the pinpad.inf step. After one failure or exception,
                        // sunFlag stops later HID entries from retrying during this scan.
                        try
                        {
                            int iRet_init = Sunyard_initialize();
                            if (iRet_init == 1)
                            {
                                devname = "SUNYARD";
                                Make = "SUNYARD vi218";
                                log.CreateLogFile("readPortName   :  INFO : SUNYARD");
                                return "1";
                            }
                            log.CreateLogFile("initialize     :  ERR  : Device Closed");
                            sunFlag = 1;
                        }
                        catch (Exception ex)
                        {
                            log.CreateLogFile("initialize     :  Exception  : " + ex.Message);
                            sunFlag = 1;
                        }
                    }
                    else if (((deviceName.IndexOf("HID-compliant vendor-defined device") != -1) && (sunFlag == 0)))
                    {                       
                        try
                        {
                            int iRet_init = Sunyard_initialize();
                            if (iRet_init == 1)
                            {
                                devname = "SUNYARD";
                                Make = "SUNYARD vi218";
                                log.CreateLogFile("readPortName   :  INFO : SUNYARD");
                                return "1";
                            }
                            log.CreateLogFile("initialize     :  ERR  : Device Closed");
                            sunFlag = 1;
                        }
                        catch (Exception ex)
                        {
                            log.CreateLogFile("initialize     :  Exception  : " + ex.Message);
                            sunFlag = 1;
                        }
                    }
                    else if (((deviceName.IndexOf("SAGEM") != -1) && (deviceName.IndexOf(comPrefix) != -1)))
                    {
                        index = deviceName.IndexOf(comPrefix);
                        string comPort_temp = deviceName.Substring(index, deviceName.Length - index);
                        comPort = comPort_temp.TrimEnd(')');
                        devname = "SAGEM";
                        log.CreateLogFile("readPortName   :  INFO : SAGEM " + comPort);
                        portFound = true;
                        break;
                    }
                }
                searcher.Dispose();
                if (portFound == true)
                {
                    // Only COM-port matches reach this write. The file receives the port name as
                    // one line.
                    FileStream fs = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                    StreamWriter writer = new System.IO.StreamWriter(fs);
                    writer.WriteLine(comPort);
                    writer.Close();
                    fs.Close();
                    return comPort;
                }
                else
                {
                    // No match: comPort is still null, which callers test with IsNullOrEmpty.
                    return comPort;
                }
            }
            catch (Exception ex)
            {
                // Any exception in the first pass, such as the Substring failure above, removes
                // pinpad.inf and runs a second search.
                if (System.IO.File.Exists(@"C:\OBDAVIOKioskPinpad\pinpad.inf"))
                {
                    System.IO.File.Delete(@"C:\OBDAVIOKioskPinpad\pinpad.inf");
                }
                log.CreateLogFile("ReadPortName     :  ERR  : " + ex.Message);
                log.CreateLogFile("ReadPortName     :  INFO  : PAX SEARCHER");
                try
                {
                    log.CreateLogFile("Search 1 Dispose : Start of search 2");
                    ManagementObjectSearcher fallbackSearcher = null;
                    // The second query reads all properties but matches only names containing
                    // "PAX". Other devices cannot be found on this path.
                    fallbackSearcher = new ManagementObjectSearcher("SELECT * From Win32_PnPEntity");
                    foreach (ManagementObject port in fallbackSearcher.Get())
                    {
                        deviceName = ((string)port.GetPropertyValue("Name"));
                        if (deviceName == null)
                        {
                            deviceName = string.Empty;
                        }
                        log.CreateLogFile("NAME :" + deviceName);
                        if (deviceName.IndexOf("PAX") != -1)
                        {
                            log.CreateLogFile("PAX");
                            index = deviceName.IndexOf(comPrefix);
                            string comPort_temp = deviceName.Substring(index, deviceName.Length - index);
                            comPort = comPort_temp.TrimEnd(')');
                            devname = "PAX";
                            Make = "PAX D180";
                            log.CreateLogFile("readPortName   :  INFO : PAX " + comPort);
                            portFound = true;
                            break;
                        }
                    }
                    fallbackSearcher.Dispose();
                    if (portFound == true)
                    {
                        FileStream fs = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                        StreamWriter writer = new System.IO.StreamWriter(fs);
                        writer.WriteLine(comPort);
                        writer.Close();
                        fs.Close();
                        return comPort;
                    }
                    else
                    {
                        return comPort;
                    }
                }
                catch (Exception eb)
                {
                    if (System.IO.File.Exists(@"C:\OBDAVIOKioskPinpad\pinpad.inf"))
                    {
                        System.IO.File.Delete(@"C:\OBDAVIOKioskPinpad\pinpad.inf");
                    }
                    log.CreateLogFile("readPortName  : ERR: [" + eb.Message + "]");
                }
            }
            // Reached only when the fallback search also throws. Callers treat "0" like no port
            // found.
            log.CreateLogFile("ReadPortName   :  INFO : EXITED ##########---");
            return "0";
        }

        /***------ Sunyard Functionalities ------****/

        public string Func_getcardinfo(string hsmmode, string PPK, string DPK)
        {
            // Reads a card through the native DLL. It loads DPK (type 2), then PPK (type 3) when
            // given, and refreshes det_str with the 8-character serial. It then calls
            // Sunyard_getCardInfo with a 30 timeout argument and a secure type chosen by hsmmode.
            // Modes "3" and "1" parse a '|' record whose parts 2 to 6 are card number, expiry,
            // encrypted track, name and PIN block. They return
            // "1|GET|masked|expiry|track|name|pinblock|serial". Modes "0" and "2" give -109, and
            // other modes -103.
            log.CreateLogFile("Func_getcardinfo:  INFO : Entered");
            string cardno = string.Empty;
            string holdername = string.Empty;
            string expdate = string.Empty;
            string encdata = string.Empty;
            string pinblock = string.Empty;
            string maskpan = string.Empty;
            int iRetVal;
            System.IntPtr keyvalue = System.IntPtr.Zero;
            System.IntPtr plainData = System.IntPtr.Zero;
            // 200-byte buffer for the card record. finally frees it on every path, including the
            // early key-load returns.
            plainData = Marshal.AllocHGlobal(200);
            try
            {
                // A key that fails to load returns "0", which getCardInfo maps to -108.
                if (DPK != "#")
                {
                    keyvalue = Marshal.StringToHGlobalAnsi(DPK);
                    iRetVal = Sunyard_loadKey(2, keyvalue);
                    Marshal.FreeHGlobal(keyvalue);
                    if (iRetVal != 1)
                    {
                        return "0";
                    }
                }
                if (PPK != "#")
                {
                    keyvalue = Marshal.StringToHGlobalAnsi(PPK);
                    iRetVal = Sunyard_loadKey(3, keyvalue);
                    Marshal.FreeHGlobal(keyvalue);
                    if (iRetVal != 1)
                    {
                        return "0";
                    }
                }
                System.IntPtr pdev = System.IntPtr.Zero;
                pdev = Marshal.AllocHGlobal(30);
                // If Sunyard_getDetails fails, det_str keeps whatever an earlier call left, and
                // that value ends the record.
                if (Sunyard_getDetails(pdev) == 1)
                {
                    det_str = Marshal.PtrToStringAnsi(pdev);
                    string[] strdet = det_str.Split('|');
                    if (strdet[1].Length < 8)
                    {
                        det_str = strdet[1].PadLeft(8, '0');
                    }
                    else
                    {
                        det_str = strdet[1].Substring(strdet[1].Length - 8, 8);
                    }
                }
                // PtrToStringAnsi has already copied the text into a managed string, so the buffer
                // can be freed here.
                Marshal.FreeHGlobal(pdev);

                if (hsmmode == "3")
                {
                    // Mode "3" passes secure type 1 and requires at least 64 encrypted-track
                    // characters. Mode "1" passes 2 and requires at least 32.
                    iRetVal = Sunyard_getCardInfo(30, 1, plainData);
                    if (iRetVal == 1)
                    {
                        // A record with fewer than seven '|' parts throws
                        // IndexOutOfRangeException, which the catch turns into -106.
                        string[] cardinfo = Marshal.PtrToStringAnsi(plainData).Split('|');
                        cardno = cardinfo[2];
                        if (cardno.Length < 16)
                        {
                            log.CreateLogFile("Func_getcardinfo:  ERR  : Invalid Card Number");
                            return "Error:-103";
                        }
                        // The DLL's '*' characters become 'X' before the local mask is applied, so
                        // "123456******3456" is returned as "123456XXXXXX3456".
                        cardno = cardno.Replace('*', 'X');
                        maskpan = cardno.Substring(0, 6) + "X".PadLeft(cardno.Length - 10, 'X') + cardno.Substring(cardno.Length - 4);
                        expdate = cardinfo[3];
                        if (expdate.Length < 4)
                        {
                            log.CreateLogFile("Func_getcardinfo:  ERR  : Invalid Card Expiry Date");
                            return "Error:-103";
                        }
                        encdata = cardinfo[4];
                        // Spaces are removed and the hex is upper-cased before the length check,
                        // so "ab cd" counts as 4 characters, "ABCD".
                        encdata = encdata.Replace(" ", "").ToUpper();
                        if (encdata == null || encdata.Length < 64)
                        {
                            log.CreateLogFile("sunyard_getcardinfo:  ERR  : Invalid encTrack ");
                            return "Error:-103";
                        }
                        holdername = cardinfo[5];
                        // The name must be at least 25 characters and the PIN block at least 16.
                        // Shorter values end with -103.
                        if (holdername.Length < 25)
                        {
                            log.CreateLogFile("sunyard_getcardinfo:  ERR  : Incorrect Customer Name");
                            return "Error:-103";
                        }
                        pinblock = cardinfo[6];
                        if (pinblock.Length < 16)
                        {
                            log.CreateLogFile("sunyard_getcardinfo:  ERR  : Invalid Pinblock");
                            return "Error:-103";
                        }
                        return "1" + "|" + "GET" + "|" + maskpan + "|" + expdate + "|" + encdata + "|" + holdername + "|" + pinblock + "|" + det_str;
                    }
                    else
                    {
                        log.CreateLogFile("Func_getcardinfo:  ERR  : Sunyard_GetcardInfo " + iRetVal);
                        return "Error:-103";
                    }
                }
                else if (hsmmode == "1")
                {
                    iRetVal = Sunyard_getCardInfo(30, 2, plainData);
                    if (iRetVal == 1)
                    {
                        string[] cardinfo = Marshal.PtrToStringAnsi(plainData).Split('|');
                        cardno = cardinfo[2];
                        if (cardno.Length < 16)
                        {
                            log.CreateLogFile("Func_getcardinfo:  ERR  : Invalid Card Number");
                            return "Error:-103";
                        }
                        cardno = cardno.Replace('*', 'X');
                        maskpan = cardno.Substring(0, 6) + "X".PadLeft(cardno.Length - 10, 'X') + cardno.Substring(cardno.Length - 4);
                        expdate = cardinfo[3];
                        if (expdate.Length < 4)
                        {
                            log.CreateLogFile("Func_getcardinfo:  ERR  : Invalid Card Expiry Date");
                            return "Error:-103";
                        }
                        encdata = cardinfo[4];
                        encdata = encdata.Replace(" ", "").ToUpper();
                        if (encdata == null || encdata.Length < 32)
                        {
                            log.CreateLogFile("Func_getcardinfo:  ERR  : Invalid encTrack ");
                            return "Error:-103";
                        }
                        holdername = cardinfo[5];
                        if (holdername.Length < 25)
                        {
                            log.CreateLogFile("Func_getcardinfo:  ERR  : Incorrect Customer Name");
                            return "Error:-103";
                        }
                        pinblock = cardinfo[6];
                        if (pinblock.Length < 16)
                        {
                            log.CreateLogFile("Func_getcardinfo:  ERR  : Invalid Pinblock");
                            return "Error:-103";
                        }
                        return "1" + "|" + "GET" + "|" + maskpan + "|" + expdate + "|" + encdata + "|" + holdername + "|" + pinblock + "|" + det_str;
                    }
                    else
                    {
                        log.CreateLogFile("Func_getcardinfo:  ERR  : Sunyard_GetcardInfo " + iRetVal);
                        return "Error:-103";
                    }
                }
                else if (hsmmode == "0" || hsmmode == "2")
                {
                    // The clear modes "0" and "2" are not read through the DLL. They return -109
                    // after the keys and details are loaded.
                    return "Error:-109";
                }
                else
                {
                    log.CreateLogFile("Func_getcardinfo:  ERR  : Sunyard_GetcardInfo");
                    return "Error:-103";
                }
            }
            catch (Exception ex)
            {
                log.CreateLogFile("Func_getcardinfo:  ERR  : [" + ex.Message + "]");
                return "Error:-106";
            }
            finally
            {
                Marshal.FreeHGlobal(plainData);
            }
        }

        /// <summary>
        /// Loads a 32-character key through the native DLL. keyType "0" to "3" become DLL key types
        /// 0 to 3, and a DLL return of 1 gives "1". The key goes to the DLL as ANSI hex text, not
        /// as bytes, and finally frees the unmanaged copy on every path after it is made.
        /// </summary>
        public string Func_loadkey(string keyType, string keyValue)
        {
            log.CreateLogFile("Func_loadkey   :  INFO : Entered");
            System.IntPtr keyvalue = System.IntPtr.Zero;
            // Only the length is checked here. loadKey matches the hex pattern before calling.
            if (keyValue.Length != 32)
            {
                return "0";
            }
            keyvalue = Marshal.StringToHGlobalAnsi(keyValue);
            try
            {
                if (keyType == "0")
                {
                    if (Sunyard_loadKey(0, keyvalue) == 1)
                    {
                        return "1";
                    }
                    else
                    {
                        return "0";
                    }
                }
                else if (keyType == "1")
                {
                    if (Sunyard_loadKey(1, keyvalue) == 1)
                    {
                        return "1";
                    }
                    else
                    {
                        return "0";
                    }
                }
                else if (keyType == "2")
                {
                    if (Sunyard_loadKey(2, keyvalue) == 1)
                    {
                        return "1";
                    }
                    else
                    {
                        return "0";
                    }
                }
                else if (keyType == "3")
                {
                    if (Sunyard_loadKey(3, keyvalue) == 1)
                    {
                        return "1";
                    }
                    else
                    {
                        return "0";
                    }
                }
            }
            catch (Exception ex)
            {
                log.CreateLogFile("Func_loadkey   : ERR  : [" + ex.Message + "]");
                return "0";
            }
            finally
            {
                Marshal.FreeHGlobal(keyvalue);
            }
            // Reached only for a keyType outside "0" to "3". Nothing is loaded, yet "1" is
            // returned.
            return "1";
        }

        /// <summary>
        /// Card read with PIN capture, where flag picks the steps. For PAX, hsmMode below 5 and
        /// flag below 4 go to pax_ChangePin. For serial devices, flag 0 sends type "2", flag 1
        /// returns getCardInfo's result, flag 2 sends type "10" and flag 3 type "9", each with
        /// "mode|PPK|DPK" and mode 2 sent as 0. Key format errors give -110, no port -100, and
        /// hsmMode 5 or higher -118.
        /// </summary>
        public string ChangePin(string hsmMode, string PPK, string DPK,string flag)
        {
            string res_msg = null;
            string msg;
            int hsmmode = Convert.ToInt32(hsmMode);
            int iflag = Convert.ToInt32(flag);
            log.CreateLogFile("ChangePin    :  INFO : Entered ##########");
            if (PPK != "#")
            {
                if (validate.IsMatch(PPK))
                {
                    if (PPK.Length != 32)
                    {
                        return "Error:-110";
                    }
                }
                else { return "Error:-110"; }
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
                else { return "Error:-110"; }
            }
            // The port lookup comes after the key checks, so a badly formed key returns -110
            // without any device scan.
            string devname = null;
            string com_port = readPortName(ref devname);
            if (string.IsNullOrEmpty(com_port) || com_port == "0")
            {
                return "Error:-100";
            }

            // PAX results other than "0" or empty, including pax_ChangePin's -106, -107 and -108
            // codes, are returned as they are.
            if (devname == "PAX")
            {
                if (hsmmode < 5)
                {
                    if (iflag < 4)
                    {

                        res_msg = pax_ChangePin(hsmMode, PPK, DPK, flag);
                        if (string.IsNullOrEmpty(res_msg) || res_msg == "0")
                        {
                            return "Error:-104";
                        }
                        return res_msg;
                    }
                    return "Error:-104";
                }
                return "Error:-104";
            }

            // On the serial path a flag of 1 skips the reply checks below and returns
            // getCardInfo's result directly.
            if (hsmmode < 5)
            {
                if (iflag == 0)
                {
                    if (hsmmode == 2)
                    {
                        msg = "0|" + PPK + "|" + DPK;
                    }
                    else
                    {
                        msg = hsmmode + "|" + PPK + "|" + DPK;
                    }
                    res_msg = form_Req_Msg("2", msg, "");
                }
                else
                {
                    if (iflag == 1)
                    {
                        res_msg = getCardInfo(hsmMode, PPK, DPK);
                        return res_msg;
                    }
                    else if (iflag == 2)
                    {
                        if (hsmmode == 2)
                        {
                            msg = "0|" + PPK + "|" + DPK;
                        }
                        else
                        {
                            msg = hsmmode + "|" + PPK + "|" + DPK;
                        }
                        res_msg = form_Req_Msg("10", msg, "");
                    }
                    else if (iflag == 3)
                    {
                        if (hsmmode == 2)
                        {
                            msg = "0|" + PPK + "|" + DPK;
                        }
                        else
                        {
                            msg = hsmmode + "|" + PPK + "|" + DPK;
                        }
                        res_msg = form_Req_Msg("9", msg, "");
                    }
                }
                // The checks run in a different order from getCardInfo. The "Error" prefix is
                // tested before index 3, so form_Req_Msg's "Error:-" text is returned as it is.
                if (res_msg == "0" || res_msg.Length <4)
                {
                    return "Error:-110";
                }
                else if (res_msg.Substring(0, 5) == "Error")
                {
                    return res_msg;
                }
                else if (res_msg.Substring(3, 1) == "0")
                {
                    return "Error:-" + res_msg.Substring(4, 3);
                }
                else if (Convert.ToInt32(res_msg.Substring(0, 3)) < 48)
                {
                    return "Error:-110";
                }
                else
                {
                    res_msg = res_msg.Substring(3);
                    // Mode "2" applies the same fifth-field Base64 step as getCardInfo, but keeps
                    // the trailing '|'. Every mode returns the data without its length prefix.
                    if (hsmMode == "2")
                    {

                        string[] cardinfo = res_msg.Split('|');
                        string trackdata_new = "";
                        int count = 0;
                        foreach (string elem in cardinfo)
                        {
                            count++;
                            if (count == 5)
                            {
                                trackdata_new = trackdata_new + Convert.ToBase64String(Encoding.UTF8.GetBytes(elem)) + "|";
                            }
                            else
                            {
                                trackdata_new = trackdata_new + elem + "|";
                            }
                        }
                        res_msg = trackdata_new;                        
                    }
                    return res_msg;
                }
            }
            else
            {
                return "Error:-118";
            }
        }

        /// <summary>
        /// Runs the same steps as pax_getcardinfo up to the track read. Pin_flag "0" takes no PIN,
        /// "2" asks for a new PIN and its confirmation, and "3" asks for the old PIN first. A new
        /// block equal to the old one gives -107, and a confirmation that differs from the new one
        /// gives -108. The record ends with the PIN blocks the flag asked for, then the serial
        /// number.
        /// </summary>
        public string pax_ChangePin(string hsmmode, string PPK, string DPK, string Pin_flag)
        {
            log.CreateLogFile("pax_ChangePin:  INFO : Entered");
            string res_msg;
            string sn;
            string track1 = "";
            string track2 = "";
            bool swiped = false;
            bool detected = false;
            uint msStart, mnStart, stStart;
            uint msCurrent, mnCurrent, stCurrent = 0;
            string pinNew = "";
            string pinCon = "";
            string pinold = "";
            try
            {
                // Pin_flag "1" is handled in the else branch by a full getCardInfo call. That call
                // rescans the devices and runs pax_getcardinfo with its own single PIN prompt.
                if (Pin_flag != "1")
                {
                    config_Pax();
                    baseSystem.beep();
                    sn = baseSystem.readSN();
                    ui.scrCls();
                    byte[] termInfo = baseSystem.getTermInfo();

                    if (PPK != "#")
                    {
                        res_msg = pax_load_key("3", PPK);
                        if (res_msg == "0")
                        {
                            return res_msg;
                        }
                    }
                    if (DPK != "#")
                    {
                        res_msg = pax_load_key("2", DPK);
                        if (res_msg == "0")
                        {
                            return res_msg;
                        }
                    }

                    if (termInfo[0] == '#')
                    {
                        ui.scrShowText("%P1400%F1Swipe  Card %P1410Insert Card");
                    }

                    mag.magOpen();
                    mag.magReset();
                    msStart = Convert.ToUInt32(DateTime.Now.Millisecond);
                    stStart = Convert.ToUInt32(DateTime.Now.Second);
                    uint hrStart = Convert.ToUInt32(DateTime.Now.Hour);
                    mnStart = Convert.ToUInt32(DateTime.Now.Minute);
                    // Same 60-second, midnight-aware deadline as in pax_getcardinfo.
                    uint endTime = (hrStart * 3600 * 1000) + (mnStart * 60 * 1000) + (stStart * 1000) + msStart + 60000;
                    uint hrCurrent;
                    do
                    {
                        if (mag.magSwiped() == true)
                        {
                            swiped = true;
                            detected = true;
                            break;
                        }
                        else if (icc.iccDetect(0x00))
                        {
                            // An inserted chip card ends the wait but leaves swiped false, so the
                            // method reaches the final "0", which ChangePin reports as -104.
                            swiped = false;
                            detected = true;
                            break;
                        }
                        System.Threading.Thread.Sleep(1000);
                        msCurrent = Convert.ToUInt32(DateTime.Now.Millisecond);
                        stCurrent = Convert.ToUInt32(DateTime.Now.Second);
                        hrCurrent = Convert.ToUInt32(DateTime.Now.Hour);
                        // Past midnight the hour counts on from 24.
                        if (hrCurrent < hrStart) hrCurrent += 24;
                        mnCurrent = Convert.ToUInt32(DateTime.Now.Minute);
                    }
                    while ((((hrCurrent * 3600 * 1000) + (mnCurrent * 60 * 1000) + (stCurrent * 1000) + msCurrent) < endTime));
                    if (!detected)
                    {
                        ui.scrShowText("%P1400%F1Timed Out%P1410");
                    }
                    ui.scrCls();
                    if (swiped == true)
                    {
                        // As in pax_getcardinfo, the instance card fields are cleared so a
                        // previous card's values cannot appear in this record.
                        name = expdt = cardno = track2data = msk_pan = null;
                        if (hsmmode == "0" || hsmmode == "2") //CLEAR
                        {
                            track_clr = mag.magRead(EncryptionMode.MAGMODE_CLEAR, 3);
                            log.CreateLogFile("pax_ChangePin:  INFO : Track 1 len" + track_clr.track1?.Length);
                            if (track_clr.track1 == null)
                            {
                                log.CreateLogFile("pax_ChangePin:  ERR  : Track 1 is Empty");
                                mag.magClose();
                                return "0";
                            }
                            track1 = Encoding.ASCII.GetString(track_clr.track1);
                            track1 = track1.Substring(1);
                            log.CreateLogFile("pax_ChangePin:  INFO : Track 2 len" + track_clr.track2?.Length);
                            if (track_clr.track2 == null)
                            {
                                log.CreateLogFile("pax_ChangePin:  ERR  : Track 2 is Empty");
                                mag.magClose();
                                return "0";
                            }
                            // Replace("-", "") gives the same hex text as the split-and-join loop
                            // in pax_getcardinfo.
                            track2 = BitConverter.ToString(track_clr.track2).Replace("-", "");
                            int startIndex = track2.Length;
                            byte[] hexRawData = new byte[startIndex / 2];
                            for (int i = 0; i < startIndex; i += 2)
                            {
                                hexRawData[i / 2] = Convert.ToByte(track2.Substring(i, 2), 16);
                            }
                            track2 = Encoding.ASCII.GetString(hexRawData);
                            
                            if (track1.Length >= 45 && track2.Length >= 21)
                            {
                                string[] wrTrack1 = track1.Split('^');
                                string[] wrTrack2 = track2.Split('=');

                                if (wrTrack1[0].Length >= 16 && wrTrack1[1].Length >= 25 && wrTrack1[2].Length >= 4 && wrTrack2[0].Length >= 16 && wrTrack2[1].Length >= 4)
                                {
                                    name = wrTrack1[1].Substring(0, 25);
                                    expdt = wrTrack1[2].Substring(0, 4);
                                    cardno = wrTrack2[0];
                                    if (hsmmode == "0")
                                    {
                                        track2data = track2;
                                    }
                                    else if (hsmmode == "2")
                                    {
                                        track2data = Convert.ToBase64String(Encoding.UTF8.GetBytes(track2));
                                    }
                                }
                            }
                        }
                        if (hsmmode == "1") // MSK
                        {
                            track_bcd = mag.magRead(EncryptionMode.MAGMODE_BCD, 3);
                            log.CreateLogFile("pax_ChangePin:  INFO : Track 1 len" + track_bcd.track1?.Length);
                            if (track_bcd.track1 == null)
                            {
                                log.CreateLogFile("pax_ChangePin:  ERR  : Track 1 is Empty");
                                mag.magClose();
                                return "0";
                            }
                            track1 = Encoding.ASCII.GetString(track_bcd.track1);
                            track1 = track1.Substring(1);
                            log.CreateLogFile("pax_ChangePin:  INFO : Track 2 len" + track_bcd.track2?.Length);
                            if (track_bcd.track2 == null)
                            {
                                log.CreateLogFile("pax_ChangePin:  ERR  : Track 2 is Empty");
                                mag.magClose();
                                return "0";
                            }
                            track2 = BitConverter.ToString(track_bcd.track2).Replace("-", "");
                            if (track1.Length >= 45 && track2.Length >= 21)
                            {
                                string[] wrTrack1 = track1.Split('^');

                                if (wrTrack1[0].Length >= 16 && wrTrack1[1].Length >= 25 && wrTrack1[2].Length >= 4)
                                {
                                    name = wrTrack1[1].Substring(0, 25);
                                    expdt = wrTrack1[2].Substring(0, 4);
                                    cardno = wrTrack1[0];
                                    track2data = track2;
                                }
                            }
                            msk_pan = cardno.Substring(0, 6) + "X".PadLeft(cardno.Length - 10, 'X') + cardno.Substring(cardno.Length - 4);
                        }
                        if (hsmmode == "3") //DUKPT
                        {
                            track = mag.magRead(EncryptionMode.MAGMODE_DUKPT, 3);
                            log.CreateLogFile("pax_ChangePin:  INFO : Track 1 len" + track.track1?.Length);
                            if (track.track1 == null)
                            {
                                log.CreateLogFile("pax_ChangePin:  ERR  : Track 1 is Empty");
                                mag.magClose();
                                return "0";
                            }
                            track1 = Encoding.ASCII.GetString(track.track1);
                            track1 = track1.Substring(1);
                            log.CreateLogFile("pax_ChangePin:  INFO : Track 2 len" + track.track2?.Length);
                            if (track.track2 == null)
                            {
                                log.CreateLogFile("pax_ChangePin:  ERR  : Track 2 is Empty");
                                mag.magClose();
                                return "0";
                            }
                            track2 = BitConverter.ToString(track.track2).Replace("-", "");
                            if (track1.Length >= 45 && track2.Length >= 21)
                            {
                                string[] wrTrack1 = track1.Split('^');
                                if (wrTrack1[0].Length >= 16 && wrTrack1[1].Length >= 25 && wrTrack1[2].Length >= 4)
                                {
                                    name = wrTrack1[1].Substring(0, 25);
                                    expdt = wrTrack1[2].Substring(0, 4);
                                    cardno = wrTrack1[0];
                                    track2data = track2;
                                }
                            }
                            msk_pan = cardno.Substring(0, 6) + "X".PadLeft(cardno.Length - 10, 'X') + cardno.Substring(cardno.Length - 4);
                        }
                        //--------------------------PIN ENTER ---------------------------
                        if (Pin_flag == "2" || Pin_flag == "3")
                        {
                            if (Pin_flag == "3")
                            {
                                ui.scrCls();
                                ui.scrShowText("%P1400%F1ENTER OLD PIN%P0020");

                                string pinblock1 = BitConverter.ToString(ped.pedGetPinBlock(0x01, "4,6", Encoding.ASCII.GetBytes(cardno), 0x00, 30000));
                                ui.scrCls();
                                pinold = pinblock1.Replace("-", "");
                            }
                            ui.scrCls();
                            ui.scrShowText("%P1200%F1ENTER %P1410NEW PIN%P0020");
                            string pinblock2 = BitConverter.ToString(ped.pedGetPinBlock(0x01, "4,6", Encoding.ASCII.GetBytes(cardno), 0x00, 30000));
                            ui.scrCls();
                            pinNew = pinblock2.Replace("-", "");

                            // Only flag "3" has an old block to compare. An equal new block stops
                            // the exchange before the confirm prompt.
                            if (Pin_flag == "3" && (pinNew == pinold))
                            {
                                return "Error:-107";
                            }

                            ui.scrCls();
                            ui.scrShowText("%P1400%F1ENTER %P1410CONFIRM PIN%P0020");
                            string pinblock3 = BitConverter.ToString(ped.pedGetPinBlock(0x01, "4,6", Encoding.ASCII.GetBytes(cardno), 0x00, 30000));
                            ui.scrCls();
                            pinCon = pinblock3.Replace("-", "");

                            // The confirm block must equal the new block exactly, or the result is
                            // -108 with no record.
                            if (pinNew != pinCon)
                            {
                                return "Error:-108";
                            }
                        }
                    }
                    mag.magClose();
                }
                else
                {
                   // getCardInfo's own error codes, apart from -104, are passed through. "0",
                   // empty and -104 all become -104.
                   res_msg = getCardInfo(hsmmode,PPK,DPK);
                    if (string.IsNullOrEmpty(res_msg) || res_msg == "0")
                    {
                        return "Error:-104";
                    }
                    else if (res_msg != "Error:-104")
                    {
                        return res_msg;
                    }
                    else
                    {
                        return "Error:-104";
                    }

                }

                // Only a swipe reaches these returns. A chip card, a time-out or a Pin_flag
                // outside "0", "2" and "3" ends at the final "0".
                if (swiped == true)
                {
                    if (Pin_flag == "0")
                    {
                        if (hsmmode == "0" || hsmmode == "2")
                        {
                            // Flag "0" record has no PIN field:
                            // "1|GET|card|expiry|track2|name|serial".
                            return "1" + "|" + "GET" + "|" + cardno + "|" + expdt + "|" + track2data + "|" + name + "|" + sn;
                        }
                        else if (hsmmode == "1" || hsmmode == "3")
                        {
                            return "1" + "|" + "GET" + "|" + msk_pan + "|" + expdt + "|" + track2data + "|" + name + "|" + sn;
                        }
                        else
                        {
                            return "0";
                        }

                    }
                    else if (Pin_flag == "2")
                    {
                        if (hsmmode == "0" || hsmmode == "2")
                        {
                            // Flag "2" record carries the confirmed PIN block:
                            // "1|GET|card|expiry|track2|name|pin|serial".
                            return "1" + "|" + "GET" + "|" + cardno + "|" + expdt + "|" + track2data + "|" + name + "|" + pinCon + "|" + sn;
                        }
                        else if (hsmmode == "1" || hsmmode == "3")
                        {
                            return "1" + "|" + "GET" + "|" + msk_pan + "|" + expdt + "|" + track2data + "|" + name + "|" + pinCon + "|" + sn;
                        }
                        else
                        {
                            return "0";
                        }
                    }
                    else if (Pin_flag == "3")
                    {
                        if (hsmmode == "0" || hsmmode == "2")
                        {
                            // Flag "3" record carries the old block, then the confirmed new one:
                            // "1|GET|card|expiry|track2|name|old|new|serial".
                            return "1" + "|" + "GET" + "|" + cardno + "|" + expdt + "|" + track2data + "|" + name + "|" + pinold + "|" + pinCon + "|" + sn;
                        }
                        else if (hsmmode == "1" || hsmmode == "3")
                        {
                            return "1" + "|" + "GET" + "|" + msk_pan + "|" + expdt + "|" + track2data + "|" + name + "|" + pinold + "|" + pinCon + "|" + sn;
                        }
                        else
                        {
                            return "0";
                        }
                    }
                }
            }
            catch (PedException pe)
            {
                // Same mapping as pax_getcardinfo: PED errors give -106 and reader errors -103,
                // both after closing the reader.
                ui.scrCls();
                log.CreateLogFile("pax_getcardinfo:  ERR  : [" + pe.Message + "]");
                mag.magClose();
                return "Error:-106";
            }
            catch (MagException me)
            {
                log.CreateLogFile("pax_getcardinfo:  Ecode: [" + me.exceptionCode + "]");
                log.CreateLogFile("pax_getcardinfo:  StTrc: [" + me.StackTrace + "]");
                log.CreateLogFile("pax_getcardinfo:  Src  : [" + me.Source + "]");
                log.CreateLogFile("pax_getcardinfo:  ERR  : [" + me.Message + "]");
                mag.magClose();
                return "Error:-103";
            }
            // Reached when no card was swiped, or when the swipe branch matched no Pin_flag
            // return.
            return "0";
        }

        /// <summary>
        /// Sums the ASCII codes of the text, keeps the low 8 bits and returns them as two
        /// upper-case hex digits. Example: "AB" gives 65 + 66 = 131, so "83". "ABC" gives 198, so
        /// "C6". Characters outside ASCII are encoded as '?' (63) before summing.
        /// </summary>
        private string ucGetLRC(string dataToCalculate)
        {
            byte[] DataBytes = Encoding.ASCII.GetBytes(dataToCalculate);
            int intSum = 0;
            foreach (byte DataByte in DataBytes)
            {
                intSum += DataByte;
            }
            intSum = intSum & 255;
            return intSum.ToString("X2");
        }

        /// <summary>
        /// Returns "1" when the last two characters equal ucGetLRC over the checked span, and "0"
        /// otherwise. Example: the 7-character response "??AB?83" checks "AB", whose LRC is "83",
        /// and returns "1". Responses shorter than 5 characters throw ArgumentOutOfRangeException.
        /// </summary>
        public string checkLRC(string response)
        {
            string ucCalculateLRC = null;
            string ucGivenLRC = response.Substring(response.Length - 2, 2);
            // The LRC covers the response from index 2 up to but excluding the last 3 characters,
            // and is compared with the last two characters.
            ucCalculateLRC = ucGetLRC(response.Substring(2, response.Length - 5));
            if (ucGivenLRC != ucCalculateLRC)
            {
                return "0";
            }
            return "1";
        }
    }
}
