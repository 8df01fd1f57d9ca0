/*
 * Answers the EmvCallbackHandler callbacks from the mposapi library with fixed replies. Each
 * callback ignores its arguments, most write a line to the console, and each int callback returns
 * a constant. No callback depends on call order or shared state.
 */
using System;
using com.pax.mposapi;
using com.pax.mposapi.model;

namespace ZenroTra
{
    class EmvCB : EmvCallbackHandler
    {
        /// <summary>
        /// Set once by the constructor and not read by any callback here.
        /// </summary>
        private Verifone verifone;
        // Constructors

        public EmvCB(Verifone verifone)
        {
            this.verifone = verifone;
        }

        //
        // Application selection
        //
        public int onWaitAppSel(int tryCnt, int appNum, EMV_APPLIST[] apps)
        {
            System.Console.WriteLine("wait app sel callback");
            return -7;
         }

        public int onCandAppSel(int tryCnt, int appNum, EMV_CANDLIST[] apps)
        {
            // Prints the same text and returns the same -7 as onWaitAppSel, so the console output
            // does not show which selection callback ran.
            System.Console.WriteLine("wait app sel callback");
            return -7;
        }

        //
        //  amount confirm
        //
        public int onInputAmount(string[] amts)
        {
            // Returns 0 without writing to amts, so the array keeps whatever the caller put in it.
            return 0;
        }

        //
        //  card holder verify
        //
        public int onGetHolderPwd(int pinFlag, int tryFlag, int remainCnt, int pinStatus)
        {
            // Returns -7 without printing or using pinFlag, tryFlag, remainCnt or pinStatus.
            return -7;
        }

        //
        //  refer process
        //
        public int onReferProc()
        {
            System.Console.WriteLine("refer proc callback");
            return 1;
        }

        //
        //  online process 
        //
        public int onOnlineProc(byte[] respCode, byte[] authCode, byte[] authData, byte[] script)
        {
            System.Console.WriteLine("online proc callback");
            // Returns 3 without writing to respCode, authCode, authData or script, so the caller's
            // buffers stay unchanged.
            return 3;
        }

        //
        //  advice process
        //
        public void onAdviceProc()
        {
            System.Console.WriteLine("advice proc callback");
            return;
        }

        //
        //  pin verify ok
        //
        public void onVerifyPinOk()
        {
            System.Console.WriteLine("verify pin ok callback");
            return;
        }

        //
        //  unknown tlv data
        //
        public int onUnknownTLVData(Int16 tag, int len, byte[] value)
        {
            System.Console.WriteLine("unknown tlv data callback");
            // Returns -1 for every tag, whatever len and value hold.
            return -1;
        }

        //
        //  cert verify
        //
        public int onCertVerify()
        {
            System.Console.WriteLine("cert verify callback");
            return 0;
        }

        //
        //  set param
        //
        public int onSetParam()
        {
            System.Console.WriteLine("set param callback");
            return 0;
        }
    }
}
