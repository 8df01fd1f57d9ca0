// Stand-in for the PAX terminal SDK: the key, EMV and data structures the library fills in.
namespace com.pax.mposapi.model
{
    public class ST_KEY_INFO
    {
        public byte ucSrcKeyType;
        public byte ucSrcKeyIdx;
        public byte ucDstKeyType;
        public byte ucDstKeyIdx;
        public int iDstKeyLen;
        public byte[] aucDstKeyValue = new byte[24];
    }

    public class ST_KCV_INFO
    {
        public int iCheckMode;
        public bool isForGetKcv;
        public byte[] aucCheckBuf = new byte[128];
    }

    public class EMV_APPLIST
    {
        public byte[] AppName = new byte[33];
        public byte[] AID = new byte[17];
        public byte AidLen;
        public int FloorLimit;
        public int Threshold;
    }

    public class EMV_CANDLIST { }

    public class EMV_PARAM
    {
        public byte[] MerchId = new byte[15];
        public byte[] TermId = new byte[8];
        public byte[] CountryCode = new byte[2];
        public byte[] TransCurrCode = new byte[2];
        public byte[] ReferCurrCode = new byte[2];
        public byte[] Capability = new byte[3];
    }
}

namespace com.pax.mposapi.DataModel
{
    public enum EncryptionMode
    {
        CLEAR,
        SENCORD_ZONE,
        PEDECRYPT,
    }

    public class DataWithEncryptionMode
    {
        public byte[] data;
    }
}
