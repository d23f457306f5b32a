using System.IO;

namespace SerzTools.SerzStream
{
    public class SerzData
    {
        FileStream baseStream;

        // Keeps the stream it reads; FileManager owns the stream and closes it.
        public SerzData(FileStream baseStream)
        {
            this.baseStream = baseStream;
        }
    }
}
