/*
 * A SOAP extension that routes each message through a memory buffer so it can copy the bytes
 * itself, 8192 at a time, and call the proxy's progressDelegate after every chunk. ChainStream
 * runs before the message stages, saving the wire stream and giving the framework the buffer.
 * After serialization the buffer is rewound and copied onto the wire. Before deserialization the
 * wire is copied into the buffer, which is then rewound for the reader.
 */
using System;

namespace BrariVia.BusinessLogic.SoapExtension.SoapExtensionLib
{
    ///<summary>
    ///Counts the bytes of each request and response of a proxy and hands them to its progressDelegate.
    ///</summary>
    public class ProgressExtension : System.Web.Services.Protocols.SoapExtension
    {
        private System.IO.Stream _oldStream;
        private System.IO.Stream _newStream;

        public override System.IO.Stream ChainStream(System.IO.Stream stream)
        {
            _oldStream = stream;
            _newStream = new System.IO.MemoryStream();
            return _newStream;
        }

        public override object GetInitializer(System.Web.Services.Protocols.LogicalMethodInfo methodInfo,
            System.Web.Services.Protocols.SoapExtensionAttribute attribute)
        {
            return null;
        }

        public override object GetInitializer(Type WebServiceType)
        {
            return null;
        }

        public override void Initialize(object initializer)
        {
        }

        public override void ProcessMessage(System.Web.Services.Protocols.SoapMessage message)
        {
            // The direct cast allows client-side messages only; the as gives null for any proxy
            // other than UpService, and Copy then still copies but reports nothing.
            BrariVia.de.dalmemex.soap.UpService client = ((System.Web.Services.Protocols.SoapClientMessage)message).Client
                as BrariVia.de.dalmemex.soap.UpService;
            if (message.Stage == System.Web.Services.Protocols.SoapMessageStage.AfterSerialize)
            {
                _newStream.Position = 0;
                // The total is the full buffered request, so the last report equals it; a
                // 20000-byte request reports 8192, 16384 and then 20000.
                Copy(client, _newStream, _oldStream, _newStream.Length, "sending");
            }
            else if (message.Stage == System.Web.Services.Protocols.SoapMessageStage.BeforeDeserialize)
            {
                long totalSize = 0;
                // a network stream can't tell its length; the proxy took it from the HTTP response
                if (_oldStream.CanSeek) totalSize = _oldStream.Length;
                else if (client != null) totalSize = client.responseLength;
                Copy(client, _oldStream, _newStream, totalSize, "receiving");
                _newStream.Position = 0;
            }
        }

        private void Copy(BrariVia.de.dalmemex.soap.UpService client, System.IO.Stream from, System.IO.Stream to,
            long TotalSize, String State)
        {
            byte[] buffer = new byte[8192];
            long processed = 0;
            int read;
            while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                to.Write(buffer, 0, read);
                processed += read;
                if (client != null && client.progressDelegate != null)
                    client.progressDelegate(client, new ProgressEventArgs(processed, TotalSize, State));
            }
        }
    }
}
