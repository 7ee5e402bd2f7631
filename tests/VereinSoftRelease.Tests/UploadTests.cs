/*
 * Runs the example's upload and secset modes in their own processes against the UpdateService and
 * checks what the service stored: the zip under uploads/<AppId>/<CustId>.zip, and the line
 * appended to security.txt.
 */
using System;
using System.IO;
using Xunit;

namespace BrariVia.Tests
{
    public class UploadTests : ServiceTest
    {
        [Fact]
        public void UploadFile_SendsZipOfFilesInParts()
        {
            // Seeded random bytes barely compress, so the zip stays near 250000 bytes; the service
            // joins the parts it receives in part-number order, and the entry is then compared
            // byte for byte.
            byte[] big = new byte[250000];
            new Random(7).NextBytes(big);
            File.WriteAllBytes(Path.Combine(Target, "big.bin"), big);
            File.WriteAllText(Path.Combine(Target, "small.txt"), "small");
            String output = StartExample("upload " + Url + " 12 4711 " + Path.Combine(Target, "big.bin") + " " +
                Path.Combine(Target, "small.txt")).StandardOutput.ReadToEnd();

            Assert.Contains("OnUploadFile: 100%", output);
            Assert.Contains("upload: True", output);
            ICSharpCode.SharpZipLib.Zip.ZipFile zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(Path.Combine(Root, "uploads/12/4711.zip"));
            Assert.Equal(2, zip.Count);
            MemoryStream entry = new MemoryStream();
            zip.GetInputStream(zip.GetEntry("big.bin")).CopyTo(entry);
            Assert.Equal(big, entry.ToArray());
            Assert.Equal("small", new StreamReader(zip.GetInputStream(zip.GetEntry("small.txt"))).ReadToEnd());
            zip.Close();
        }

        [Fact]
        public void SecSetter_RecordsEntryOrAnswersFalse()
        {
            // the example's config points the soapSec proxy at the stand-in's address
            System.Xml.XmlDocument config = new System.Xml.XmlDocument();
            config.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateExample.exe.config"));
            Uri url = new Uri(config.SelectSingleNode("//add[@key='BrariVia.nxSecSetter.soapSec']/@value").Value);
            String arguments = "secset Name Description Permission http://app.example/";

            // With nothing listening at the configured address, the call must fail and print
            // False; a service is then started on that address's scheme, host and port alone.
            Assert.Contains("secset: False", StartExample(arguments).StandardOutput.ReadToEnd());

            BrariVia.Stubs.UpdateService service = new BrariVia.Stubs.UpdateService(Root, url.GetLeftPart(UriPartial.Authority) + "/");
            try
            {
                Assert.Contains("secset: True", StartExample(arguments).StandardOutput.ReadToEnd());
            }
            finally
            {
                service.Stop();
            }
            // Fields are joined by tabs and end with a newline, as the service's SetSecurety case
            // writes them.
            Assert.Equal("Name\tDescription\tPermission\thttp://app.example/\n", File.ReadAllText(Path.Combine(Root, "security.txt")));
        }
    }
}
