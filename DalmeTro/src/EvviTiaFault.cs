/*
 * Carries a message and an integer reason as a WCF data contract. Only the Message and Reason
 * properties are serialized; the backing fields carry no DataMember attribute, so the serializer
 * reads and writes values through the properties.
 */
using System.Runtime.Serialization;
namespace DalmeTro
{
    [DataContract]
    public class EvviTiaFault
    {
        public string _message;
        int _reason;

     


        public EvviTiaFault(string message, int reason)
        {
            this._message = message;
            this._reason = reason;
        }

        [DataMember]
        public string Message
        {
            get
            {
                return this._message;
            }
            set
            {
                this._message = value;
            }
        }
        [DataMember]
        public int Reason
        {
            get
            {
                return this._reason;
            }
            set
            {
                this._reason = value;
            }
        }
    }
}
