// Stand-in for the PAX terminal SDK: the EMV kernel of the simulated terminal, reading the chip of
// the card in card.txt (its aid line).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using com.pax.mposapi.DataModel;
using com.pax.mposapi.model;

namespace com.pax.mposapi
{
    public interface EmvCallbackHandler
    {
        int onWaitAppSel(int tryCnt, int appNum, EMV_APPLIST[] apps);
        int onCandAppSel(int tryCnt, int appNum, EMV_CANDLIST[] apps);
        int onInputAmount(string[] amts);
        int onGetHolderPwd(int pinFlag, int tryFlag, int remainCnt, int pinStatus);
        int onReferProc();
        int onOnlineProc(byte[] respCode, byte[] authCode, byte[] authData, byte[] script);
        void onAdviceProc();
        void onVerifyPinOk();
        int onUnknownTLVData(Int16 tag, int len, byte[] value);
        int onCertVerify();
        int onSetParam();
    }

    public class EmvManager
    {
        private const int NoApplication = -1;
        internal EmvCallbackHandler handler;
        private readonly List<EMV_APPLIST> apps = new List<EMV_APPLIST>();
        private EMV_PARAM param = new EMV_PARAM();
        private Card selected;

        public void setCallbackHandler(EmvCallbackHandler callbackHandler) => handler = callbackHandler;

        public void addApp(EMV_APPLIST app) => apps.Add(app);

        public EMV_PARAM getParameter() => param;

        public void setParameter(EMV_PARAM emvParam) => param = emvParam;

        /// <summary>Selects the card's application: 0 when its AID starts with an added one's.</summary>
        public int appSelect(byte slot, int transNo, byte readLogFlag)
        {
            selected = null;
            Card card = Card.Insert();
            if (card?.Aid == null)
                return NoApplication;
            byte[] aid = Convert.FromHexString(card.Aid);
            if (!apps.Any(a => a.AidLen <= aid.Length && aid.Take(a.AidLen).SequenceEqual(a.AID.Take(a.AidLen))))
                return NoApplication;
            selected = card;
            return 0;
        }

        public void readAppData()
        {
            if (selected == null || selected != Card.Current)
                throw new EmvException("No application selected");
        }

        /// <summary>
        /// 0x57 track 2 (ASCII), 0x5A the PAN (BCD), 0x5F20 the name from track 1 (ASCII),
        /// 0x5F24 the expiry as YYMMDD, the last day of the month (BCD); null for any other tag.
        /// </summary>
        public DataWithEncryptionMode getTLVData(int tag, EncryptionMode mode, int keyIdx)
        {
            if (selected == null)
                throw new EmvException("No application data read");
            byte[] data = null;
            switch (tag)
            {
                case 0x57:
                    data = selected.Track2 == null ? null : Encoding.ASCII.GetBytes(selected.Track2);
                    break;
                case 0x5A:
                    string pan = selected.Pan;
                    data = Convert.FromHexString(pan.Length % 2 == 0 ? pan : pan + "F");
                    break;
                case 0x5F20:
                    data = selected.Name == null ? null : Encoding.ASCII.GetBytes(selected.Name);
                    break;
                case 0x5F24:
                    string yymm = selected.Expiry;
                    DateTime month = DateTime.ParseExact(yymm, "yyMM", CultureInfo.InvariantCulture);
                    data = Convert.FromHexString(yymm + DateTime.DaysInMonth(month.Year, month.Month).ToString("00"));
                    break;
            }
            return data == null ? null : new DataWithEncryptionMode { data = data };
        }
    }
}
