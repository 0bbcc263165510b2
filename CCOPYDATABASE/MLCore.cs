namespace MLCore
{
    // What a caller hands in to learn why a copy failed: an error code and a message.
    public unsafe struct FAILINFO
    {
        public const int MESSAGE_SIZE = 512;
        public short nCode;
        public fixed char szMessage[MESSAGE_SIZE];
    }

    public struct CSYNCMEMORYPROCESS
    {
    }
}
