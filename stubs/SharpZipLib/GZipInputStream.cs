// Stand-in: no version of the SharpZipLib package has GZipInputStream.FixOldFormat, which
// UpdateClient sets. This class only adds that flag; the package's GZipInputStream, reached
// through the extern alias SharpZipLib, does the decompression.
extern alias SharpZipLib;

namespace ICSharpCode.SharpZipLib.GZip
{
    internal class GZipInputStream : SharpZipLib::ICSharpCode.SharpZipLib.GZip.GZipInputStream
    {
        private bool _fixOldFormat;

        public GZipInputStream(System.IO.Stream baseInputStream) : base(baseInputStream)
        {
        }

        public bool FixOldFormat
        {
            get { return _fixOldFormat; }
            set { _fixOldFormat = value; }
        }
    }
}
