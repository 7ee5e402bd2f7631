// Stand-in for the update service and the security service, SOAP servers that can't be had here.
// "mono UpdateService.exe <root> <prefix>" answers the proxies' calls on any path below <prefix>
// from the files under <root>, and a plain GET with the bytes of <root>/<path>.
using System;
using System.Collections.Generic;

namespace BrariVia.Stubs
{
    public class UpdateService
    {
        private const String SoapNamespace = "http://soap.dalmemex.de/";
        private const String EnvelopeNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        private String _root;
        private System.Net.HttpListener _listener;
        private String _uploadAppId;
        private String _uploadCustId;
        private SortedList<Int32, byte[]> _uploadParts;

        public static void Main(String[] args)
        {
            new UpdateService(args[0], args[1]);
            Console.WriteLine("UpdateService: " + args[1] + " answers from " + args[0]);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public UpdateService(String root, String prefix)
        {
            _root = root;
            _listener = new System.Net.HttpListener();
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            System.Threading.Thread thread = new System.Threading.Thread(Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                System.Net.HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("UpdateService: " + ex.Message);
                }
                context.Response.Close();
            }
        }

        private void Answer(System.Net.HttpListenerContext context)
        {
            if (context.Request.HttpMethod == "GET")
            {
                String file = Pfad(Uri.UnescapeDataString(context.Request.Url.AbsolutePath));
                if (!System.IO.File.Exists(file))
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                byte[] bytes = System.IO.File.ReadAllBytes(file);
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
            }

            System.Xml.XmlDocument request = new System.Xml.XmlDocument();
            request.Load(context.Request.InputStream);
            String method = context.Request.Headers["SOAPAction"].Trim('"').Substring(SoapNamespace.Length);
            System.Xml.XmlElement call = (System.Xml.XmlElement)request.GetElementsByTagName(method, SoapNamespace)[0];
            object result = null;
            try
            {
                switch (method)
                {
                    case "GetUpdate":
                        result = GetUpdate(Arg(call, "AppId"), Arg(call, "debug"));
                        break;
                    case "GetFile":
                        result = GetFile(Pfad(Arg(call, "AppId"), Arg(call, "DebugPfad"), Arg(call, "FileName")));
                        break;
                    case "UploadStart":
                        _uploadCustId = Arg(call, "CustId");
                        _uploadAppId = Arg(call, "AppId");
                        _uploadParts = new SortedList<Int32, byte[]>();
                        break;
                    case "UploadData":
                        _uploadParts[Int32.Parse(Arg(call, "Part"))] = Convert.FromBase64String(Arg(call, "Data"));
                        break;
                    case "UploadEnd":
                        UploadEnd();
                        break;
                    case "SetSecurety":
                        System.IO.File.AppendAllText(Pfad("security.txt"), Arg(call, "Name") + "\t" + Arg(call, "Description") + "\t" +
                            Arg(call, "Permission") + "\t" + Arg(call, "Url") + "\n");
                        break;
                    default:
                        throw new NotSupportedException("Unknown method " + method);
                }
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                WriteEnvelope(context.Response, method, null, ex.Message);
                return;
            }
            WriteEnvelope(context.Response, method, result, null);
        }

        private static String Arg(System.Xml.XmlElement call, String name)
        {
            System.Xml.XmlElement arg = call[name, SoapNamespace];
            return arg == null ? String.Empty : arg.InnerText;
        }

        // <root>/<part>/...; a backslash in a part is a separator
        private String Pfad(params String[] parts)
        {
            String pfad = _root;
            foreach (String part in parts)
            {
                pfad = System.IO.Path.Combine(pfad, part.Replace('\\', '/').Trim('/'));
            }
            return pfad;
        }

        private BrariVia.de.dalmemex.soap.cUpdate GetUpdate(String AppId, String debug)
        {
            BrariVia.de.dalmemex.soap.cUpdate update = new BrariVia.de.dalmemex.soap.cUpdate();
            String xml = Pfad(AppId + ".xml");
            if (System.IO.File.Exists(xml))
            {
                using (System.IO.Stream stream = System.IO.File.OpenRead(xml))
                {
                    update = (BrariVia.de.dalmemex.soap.cUpdate)new System.Xml.Serialization.XmlSerializer(
                        typeof(BrariVia.de.dalmemex.soap.cUpdate)).Deserialize(stream);
                }
            }

            List<BrariVia.de.dalmemex.soap.cFile> files = new List<BrariVia.de.dalmemex.soap.cFile>();
            foreach (String name in System.IO.Directory.GetFiles(Pfad(AppId, debug)))
            {
                BrariVia.de.dalmemex.soap.cFile file = new BrariVia.de.dalmemex.soap.cFile();
                file.Name = System.IO.Path.GetFileName(name);
                using (System.IO.Stream stream = System.IO.File.OpenRead(name))
                {
                    file.MD5HASH = BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(stream)).Replace("-", "");
                }
                // whole seconds: Mono sets a file's time only to the microsecond
                DateTime time = System.IO.File.GetLastWriteTime(name);
                file.LastWriteTime = time.AddTicks(-(time.Ticks % TimeSpan.TicksPerSecond));
                files.Add(file);
            }
            update.Files = files.ToArray();
            return update;
        }

        private static byte[] GetFile(String file)
        {
            byte[] bytes = System.IO.File.ReadAllBytes(file);
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress))
            {
                gzip.Write(bytes, 0, bytes.Length);
            }
            return ms.ToArray();
        }

        // writes the parts of the open upload, joined in part order, to <root>/uploads/<AppId>/<CustId>.zip
        private void UploadEnd()
        {
            String dir = Pfad("uploads", _uploadAppId);
            System.IO.Directory.CreateDirectory(dir);
            using (System.IO.Stream stream = System.IO.File.Create(System.IO.Path.Combine(dir, _uploadCustId + ".zip")))
            {
                foreach (byte[] part in _uploadParts.Values)
                {
                    stream.Write(part, 0, part.Length);
                }
            }
        }

        private static void WriteEnvelope(System.Net.HttpListenerResponse response, String method, object result, String fault)
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(ms);
            writer.WriteStartElement("soap", "Envelope", EnvelopeNamespace);
            writer.WriteStartElement("soap", "Body", EnvelopeNamespace);
            if (fault != null)
            {
                writer.WriteStartElement("soap", "Fault", EnvelopeNamespace);
                writer.WriteElementString("faultcode", "soap:Server");
                writer.WriteElementString("faultstring", fault);
            }
            else
            {
                writer.WriteStartElement(method + "Response", SoapNamespace);
                if (result != null)
                {
                    System.Xml.Serialization.XmlRootAttribute root = new System.Xml.Serialization.XmlRootAttribute(method + "Result");
                    root.Namespace = SoapNamespace;
                    new System.Xml.Serialization.XmlSerializer(result.GetType(), root).Serialize(writer, result);
                }
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.Close();
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = ms.Length;
            ms.WriteTo(response.OutputStream);
        }
    }
}
