// Stand-in for the media server engine's COM foundation library (NMCoFoundationLib).
namespace NMCoFoundationLib
{
    public struct _FILETIME
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }

    public struct _LARGE_INTEGER
    {
        public long QuadPart;
    }
}
