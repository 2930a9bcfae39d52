namespace OmniaWCMService
{
    /// <summary>
    /// Header plus raw packet; TaskWCM sends PacketBytes as they are and ignores the header fields.
    /// </summary>
    public class OmniaMsg : OmniaMsgHeader
    {             
        /// <summary>
        /// Values of bType for messages of class IPCSERVER.
        /// </summary>
        public enum BCLASSIPCSERVER : byte
        {
            OMNIX_REQUEST = 0x01        // web client request
        }

        private byte[] _packet;       
        
        public int iDataLen;

        public byte[] PacketBytes
        {
            get
            {
                return this._packet;
            }
            set
            {
                this._packet = value;
            }
        }
    }
}
