using System.IO;

namespace SerzTools.SerzStream
{
    public class SerzData
    {
        FileStream baseStream;

        // Keeps the stream it reads; FileManager closes it through Close or its own lists.
        public SerzData(FileStream baseStream)
        {
            this.baseStream = baseStream;
        }
        public void Close()
        {
            baseStream.Close();
        }
    }
}
