/*
 * Runs UpdateClient.Check against an UpdateService rooted in a temporary folder and inspects the
 * target folder afterwards. The cases cover new and changed files taking the server's timestamp,
 * old files kept in a dated folder, a skipped name, the client built with a boolean, cancelling
 * from an OnUpdate handler, and a double registration of the progress extension.
 */
using System;
using System.IO;
using Xunit;

namespace BrariVia.Tests
{
    public class CheckTests : ServiceTest
    {
        [Fact]
        public void Check_BringsFolderUpToDate()
        {
            // The service lists the files of <root>/<AppId>/<debug>, so these three files are what
            // Check(12, "beta", ...) is offered.
            ServerFile("12/beta/new.txt", "new");
            ServerFile("12/beta/changed.txt", "server");
            ServerFile("12/beta/equal.txt", "equal");
            File.WriteAllText(Path.Combine(Target, "changed.txt"), "local");
            File.WriteAllText(Path.Combine(Target, "equal.txt"), "equal");
            // equal.txt gets the same content and the same Stamp as its server copy, and the test
            // expects it not to be counted: updatedFiles must be 2, for new.txt and changed.txt.
            File.SetLastWriteTime(Path.Combine(Target, "equal.txt"), Stamp);
            BrariVia.Update.UpdateClient client = new BrariVia.Update.UpdateClient(Url);
            Int32 updatedFiles = -1;
            double progress = 0;
            client.OnFinishFiles += delegate(object sender, int UpdatedFiles) { updatedFiles = UpdatedFiles; };
            client.OnDownloadFile += delegate(object sender, double persent, double totalSize) { progress = Math.Max(progress, persent); };
            client.IgnoredPatches = new String[] { "Tools" };

            Assert.True(client.Check(12, "beta", Target, false));

            Assert.Equal("new", File.ReadAllText(Path.Combine(Target, "new.txt")));
            Assert.Equal("server", File.ReadAllText(Path.Combine(Target, "changed.txt")));
            Assert.Equal(Stamp, File.GetLastWriteTime(Path.Combine(Target, "changed.txt")));
            Assert.Equal(2, updatedFiles);
            Assert.Equal(100, progress);
        }

        [Fact]
        public void Check_KeepsOldFileInNextDatedFolderAndSkipsListedNames()
        {
            ServerFile("12/changed.txt", "server");
            ServerFile("12/skipped.txt", "server");
            File.WriteAllText(Path.Combine(Target, "changed.txt"), "old");
            // With the <yyMMdd> folder already present, the test expects the folder that gets
            // created to be that name followed by 01.
            String today = DateTime.Now.ToString("yyMMdd");
            Directory.CreateDirectory(Path.Combine(Target, today));
            BrariVia.Update.UpdateClient client = new BrariVia.Update.UpdateClient(Url);
            client._MakeCopyOfUpdatesFiles = true;
            // The name is given as Skipped.txt while the server file is skipped.txt, so the test
            // expects the match to ignore case.
            client.AddNotToDownload("Skipped.txt");
            String created = null;
            client.OnUpdateDirCreated += delegate(object sender, String Message) { created = Message; };

            // An empty debug value makes the service list <root>/12 itself, because Path.Combine
            // with an empty part leaves the path unchanged.
            Assert.True(client.Check(12, "", Target, false));

            Assert.Equal(today + "01", Path.GetFileName(created));
            Assert.Equal("old", File.ReadAllText(Path.Combine(created, "changed.txt")));
            Assert.Equal("server", File.ReadAllText(Path.Combine(Target, "changed.txt")));
            Assert.False(File.Exists(Path.Combine(Target, "skipped.txt")));
        }

        [Fact]
        public void Check_WithoutGuiStopsAtFileItCannotReplace()
        {
            ServerFile("12/changed.txt", "server");
            File.WriteAllText(Path.Combine(Target, "changed.txt"), "local");
            // a file in the way of the dated folder: the old file can't be kept
            File.WriteAllText(Path.Combine(Target, DateTime.Now.ToString("yyMMdd")), "");
            // Built with true and given its URL afterwards; the test expects Check to return true,
            // to raise no debug message, and to leave changed.txt as it was.
            BrariVia.Update.UpdateClient client = new BrariVia.Update.UpdateClient(true);
            client.UpdateUrl = Url;
            client._MakeCopyOfUpdatesFiles = true;
            String debugInfo = "";
            client.OnDebugInfo += delegate(object sender, String DebugMessage) { debugInfo += DebugMessage; };

            Assert.True(client.Check(12, "", Target, false));

            Assert.Equal("", debugInfo);
            Assert.Equal("local", File.ReadAllText(Path.Combine(Target, "changed.txt")));
        }

        [Fact]
        public void CancelAction_StopsCheckBeforeFiles()
        {
            ServerFile("12/new.txt", "new");
            BrariVia.Update.UpdateClient client = new BrariVia.Update.UpdateClient(Url);
            // Cancelling while "get plugins" is reported must make Check return false and set
            // CanceledAction before new.txt is fetched.
            client.OnUpdate += delegate(object sender, String Message) { if (Message == "get plugins") client.CancelAction(); };

            Assert.False(client.Check(12, "", Target, false));

            Assert.True(client.CanceledAction);
            Assert.False(File.Exists(Path.Combine(Target, "new.txt")));
        }

        [Fact]
        public void RegisterSoapExtension_RegistersOnce()
        {
            // Two registrations of one type must leave a single entry, because
            // RegisterSoapExtension returns early once the type is listed.
            for (int i = 0; i < 2; i++)
            {
                BrariVia.BusinessLogic.SoapExtension.RegisterSOAP.RegisterSoapExtension(typeof(BrariVia.BusinessLogic.SoapExtension.SoapExtensionLib.ProgressExtension),
                    1, System.Web.Services.Configuration.PriorityGroup.Low);
            }
            int count = 0;
            foreach (System.Web.Services.Configuration.SoapExtensionTypeElement element in
                System.Web.Services.Configuration.WebServicesSection.Current.SoapExtensionTypes)
            {
                if (element.Type == typeof(BrariVia.BusinessLogic.SoapExtension.SoapExtensionLib.ProgressExtension)) count++;
            }
            Assert.Equal(1, count);
        }
    }
}
