/*
 * Progress report that the SOAP progress extension builds for each copied chunk: the bytes handled
 * so far, the expected total and the stage name, all fixed in the constructor.
 */
using System;

namespace BrariVia.BusinessLogic.SoapExtension
{
    public delegate void ProgressDelegate(object sender, ProgressEventArgs e);

    public class ProgressEventArgs : EventArgs
    {
        private long _processedSize;
        private long _totalSize;
        private String _state;

        public ProgressEventArgs(long ProcessedSize, long TotalSize, String State)
        {
            _processedSize = ProcessedSize;
            _totalSize = TotalSize;
            _state = State;
        }

        public long ProcessedSize
        {
            get { return _processedSize; }
        }

        /// <summary>
        /// Zero when the extension could not learn the response length, so a percentage computed
        /// from it must check for zero first.
        /// </summary>
        public long TotalSize
        {
            get { return _totalSize; }
        }

        // "sending" while the request is written, "receiving" while the response is read
        public String State
        {
            get { return _state; }
        }
    }
}
