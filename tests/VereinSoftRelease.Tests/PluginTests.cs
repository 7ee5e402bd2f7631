using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace BrariVia.Tests
{
    public class PluginTests : ServiceTest
    {
        [Fact]
        public void Check_InstallsPluginsWhoseChecksFailAndWaitsForThem()
        {
            // A fresh key per run keeps leftovers apart; the finally block removes it even when
            // Check fails.
            String key = "Software\\BrariViaTests" + Guid.NewGuid().ToString("N");
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key);
            rk.SetValue("Version", 3);
            rk.Close();
            // %BRARIVIA_PLUGINS% expands to Root: 12.xml, written by ServerUpdate, exists, so
            // Present is not fetched; missing.txt does not exist.
            Environment.SetEnvironmentVariable("BRARIVIA_PLUGINS", Root);
            String[] names = new String[] { "missing", "present", "greater", "less", "notequal", "nokey" };
            foreach (String name in names) ServerFile("plugins/" + name + ".sh", name);
            // Must be overwritten by the fetched installer, as the last assert shows.
            File.WriteAllText(Path.Combine(Target, "missing.sh"), "an older, longer installer");
            // Version is 3. {Version>2} holds, so Greater is skipped. {Version<2} and {Version<>3}
            // fail and the Missing subkey is absent, so Less, NotEqual and NoKey are fetched.
            ServerUpdate(12, new BrariVia.de.dalmemex.soap.cPlugin[] {
                Plugin("Missing", Url + "/plugins/missing.sh", "file", "%BRARIVIA_PLUGINS%/missing.txt",
                    Run("sh", "/bin", "-c \"sleep 1; echo ran > ran.txt\"", "File")),
                Plugin("Present", Url + "/plugins/present.sh", "file", "%BRARIVIA_PLUGINS%/12.xml"),
                Plugin("Greater", Url + "/plugins/greater.sh", "reg", "HKEY_CURRENT_USER\\" + key + "#{Version>2}"),
                Plugin("Less", Url + "/plugins/less.sh", "reg", "HKEY_CURRENT_USER\\" + key + "#{Version<2}"),
                Plugin("NotEqual", Url + "/plugins/notequal.sh", "reg", "HKEY_CURRENT_USER\\" + key + "#{Version<>3}"),
                Plugin("NoKey", Url + "/plugins/nokey.sh", "reg", "HKEY_CURRENT_USER\\" + key + "\\Missing", null) }, null);
            try
            {
                BrariVia.Update.UpdateClient client = new BrariVia.Update.UpdateClient(Url);
                Assert.True(client.Check(12, "", Target, false));
            }
            finally
            {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key);
            }

            List<String> fetched = new List<String>();
            foreach (String name in names)
            {
                if (File.Exists(Path.Combine(Target, name + ".sh"))) fetched.Add(name);
            }
            Assert.Equal(new String[] { "missing", "less", "notequal", "nokey" }, fetched.ToArray());
            // "ran" is there right after Check, so Check waited for the plugin's one-second run.
            Assert.Equal("ran\n", File.ReadAllText(Path.Combine(Target, "ran.txt")));
            Assert.Equal("missing", File.ReadAllText(Path.Combine(Target, "missing.sh")));
        }

        [Fact]
        public void Check_FetchesPluginOfDownloadLocationThroughGetFile()
        {
            // No file lies under <root>/locations, so a plain GET of the plugin URL would give
            // 404. The content can only come through GetFile from 12/tools.
            ServerFile("12/tools/setup.sh", "through GetFile");
            ServerUpdate(12, new BrariVia.de.dalmemex.soap.cPlugin[] {
                Plugin("Tools", Url + "/locations/12/tools/setup.sh", "file", Path.Combine(Target, "setup.sh")) }, null);
            BrariVia.Update.UpdateClient client = new BrariVia.Update.UpdateClient(Url);
            client.DownloadLocations = new List<String>(new String[] { Url + "/locations" });

            Assert.True(client.Check(12, "", Target, false));

            Assert.Equal("through GetFile", File.ReadAllText(Path.Combine(Target, "setup.sh")));
        }

        [Fact]
        public void Check_StartsApplicationButNotIgnoredPatches()
        {
            // The "assembly" run re-enters UpdateExample to upload this file as app 12, customer
            // 4711, so it ends up in uploads/12/4711.zip.
            ServerFile("upload.txt", "upload");
            ServerUpdate(12, new BrariVia.de.dalmemex.soap.cPlugin[] {
                Plugin("IgnoredPlugin", Url + "/plugins/ignored.sh", "file", Path.Combine(Target, "ignored.sh")) },
                new BrariVia.de.dalmemex.soap.cRun[] {
                Run("mkdir", "/bin", "ignored", "File"),
                Run("touch", "/usr/bin", "started", "File"),
                Run("UpdateExample.exe", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'),
                    "upload " + Url + " 12 4711 " + Path.Combine(Root, "upload.txt"), "assembly") });
            BrariVia.Update.UpdateClient client = new BrariVia.Update.UpdateClient(Url);
            // Names one plugin and one run. Neither the "ignored" folder nor ignored.sh may
            // appear.
            client.IgnoredPatches = new String[] { "IgnoredPlugin", "mkdir" };

            Assert.True(client.Check(12, "", Target, true, new String[] { "opt" }));

            Assert.True(File.Exists(Path.Combine(Root, "uploads/12/4711.zip")));
            // "opt" can only come from the appArgs passed to Check; the started program may finish
            // later, so wait up to 5 s.
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(Target, "opt")); i++) System.Threading.Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(Target, "started")));
            Assert.True(File.Exists(Path.Combine(Target, "opt")));
            Assert.False(Directory.Exists(Path.Combine(Target, "ignored")));
            Assert.False(File.Exists(Path.Combine(Target, "ignored.sh")));
        }
    }
}
