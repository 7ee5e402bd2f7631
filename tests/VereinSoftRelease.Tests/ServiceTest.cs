/*
 * Base class for the service tests. xUnit creates a new instance for each test, so every test gets
 * a fresh temporary folder holding a root that the UpdateService answers from, a target folder for
 * the client, and the service URL; Dispose stops the service and deletes the folder. Helpers write
 * server files stamped with a fixed time, serialize a cUpdate into <root>/<AppId>.xml for
 * GetUpdate to read, build plugin and run entries, and start the example as its own process with
 * redirected output. Parallel test runs are turned off for the whole assembly.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrariVia.Tests
{
    ///<summary>
    ///Starts the stand-in service on a free loopback port with a temporary root for each test.
    ///</summary>
    public class ServiceTest : IDisposable
    {
        /// <summary>
        /// A whole-second time, so timestamps still compare equal after the service rounds
        /// LastWriteTime down to whole seconds.
        /// </summary>
        protected static readonly DateTime Stamp = new DateTime(2020, 1, 2, 3, 4, 5);
        protected String Root;
        protected String Target;
        protected String Url;
        private String _dir;
        private BrariVia.Stubs.UpdateService _service;

        public ServiceTest()
        {
            _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Root = Path.Combine(_dir, "root");
            Target = Path.Combine(_dir, "target");
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(Target);
            System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _service = new BrariVia.Stubs.UpdateService(Root, Url + "/");
        }

        public virtual void Dispose()
        {
            _service.Stop();
            Directory.Delete(_dir, true);
        }

        // a file of the service's root, last written at Stamp
        protected void ServerFile(String name, String content)
        {
            String file = Path.Combine(Root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            File.SetLastWriteTime(file, Stamp);
        }

        protected void ServerUpdate(Int32 AppId, BrariVia.de.dalmemex.soap.cPlugin[] Plugin, BrariVia.de.dalmemex.soap.cRun[] Run)
        {
            BrariVia.de.dalmemex.soap.cUpdate update = new BrariVia.de.dalmemex.soap.cUpdate();
            update.Plugin = Plugin;
            update.Run = Run;
            // <root>/<AppId> is created too, because GetUpdate lists that folder and
            // Directory.GetFiles throws when it is missing.
            Directory.CreateDirectory(Path.Combine(Root, AppId.ToString()));
            using (Stream stream = File.Create(Path.Combine(Root, AppId + ".xml")))
            {
                new System.Xml.Serialization.XmlSerializer(typeof(BrariVia.de.dalmemex.soap.cUpdate)).Serialize(stream, update);
            }
        }

        // the example in a process of its own, through the runtime copy named UpdateExample (stubs/Windows.targets)
        protected static System.Diagnostics.Process StartExample(String Arguments)
        {
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateExample"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateExample.exe") + " " + Arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            return System.Diagnostics.Process.Start(psi);
        }

        protected static BrariVia.de.dalmemex.soap.cPlugin Plugin(String Name, String DownloadPfad, String Type, String Pfad,
            params BrariVia.de.dalmemex.soap.cRun[] Run)
        {
            BrariVia.de.dalmemex.soap.cPlugin plugin = new BrariVia.de.dalmemex.soap.cPlugin();
            plugin.Name = Name;
            plugin.DownloadPfad = DownloadPfad;
            // Each plugin gets exactly one IsInstalled entry holding the given type and path, and
            // Parameter is an empty string rather than null.
            plugin.IsInstalled = new BrariVia.de.dalmemex.soap.cIsInstalled[] { new BrariVia.de.dalmemex.soap.cIsInstalled() };
            plugin.IsInstalled[0].Type = Type;
            plugin.IsInstalled[0].Pfad = Pfad;
            plugin.Run = Run;
            plugin.Parameter = "";
            return plugin;
        }

        protected static BrariVia.de.dalmemex.soap.cRun Run(String Name, String Pfad, String Parameter, String Typ)
        {
            BrariVia.de.dalmemex.soap.cRun run = new BrariVia.de.dalmemex.soap.cRun();
            run.Name = Name;
            run.Pfad = Pfad;
            run.Parameter = Parameter;
            run.Typ = Typ;
            return run;
        }
    }
}
