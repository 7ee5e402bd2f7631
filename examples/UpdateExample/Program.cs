/*
 * Command-line driver for the update client. The first argument picks the check, upload or secset
 * mode, and each mode builds an UpdateClient and calls it. The boolean it returns is printed as
 * "<mode>: <result>" and becomes the exit code, 0 for true and 1 for false; an unknown mode leaves
 * the result false. In check mode every client event is echoed as a console line that starts with
 * its name, and the tests read these lines back from standard output.
 */
using System;

namespace BrariVia.Examples
{
    ///<summary>
    ///UpdateExample check &lt;updateUrl&gt; &lt;appId&gt; &lt;debug&gt; &lt;targetDir&gt; [appArgs...]
    ///UpdateExample upload &lt;updateUrl&gt; &lt;appId&gt; &lt;custId&gt; &lt;file&gt;...
    ///UpdateExample secset &lt;name&gt; &lt;description&gt; &lt;permission&gt; &lt;url&gt;
    ///</summary>
    class Program
    {
        static int Main(String[] args)
        {
            Boolean result = false;
            if (args[0] == "check")
            {
                BrariVia.Update.UpdateClient client = new BrariVia.Update.UpdateClient(args[1]);
                client.OnUpdate += delegate(object sender, String Message) { Console.WriteLine("OnUpdate: " + Message); };
                client.OnDownload += delegate(object sender, Int32 Max, Int32 Pos) { Console.WriteLine("OnDownload: " + Pos + "/" + Max); };
                client.OnDownloadFile += delegate(object sender, double persent, double totalSize) { Console.WriteLine("OnDownloadFile: " + persent + "% of " + totalSize); };
                client.OnDebugInfo += delegate(object sender, String DebugMessage) { Console.WriteLine("OnDebugInfo: " + DebugMessage); };
                client.OnUpdateDirCreated += delegate(object sender, String Message) { Console.WriteLine("OnUpdateDirCreated: " + Message); };
                client.OnFinish += delegate(object sender) { Console.WriteLine("OnFinish"); };
                client.OnFinishFiles += delegate(object sender, int UpdatedFiles) { Console.WriteLine("OnFinishFiles: " + UpdatedFiles); };
                // Arguments from the sixth on are passed to Check, so with exactly five arguments
                // the array is empty; for example, "check url 12 beta dir x y" gives appArgs {x,
                // y}.
                String[] appArgs = new String[args.Length - 5];
                Array.Copy(args, 5, appArgs, 0, appArgs.Length);
                // args[2] must parse as an Int32, or Int32.Parse throws before any check starts.
                result = client.Check(Int32.Parse(args[2]), args[3], args[4], true, appArgs);
            }
            else if (args[0] == "upload")
            {
                BrariVia.Update.UpdateClient client = new BrariVia.Update.UpdateClient(args[1]);
                client.OnUploadFile += delegate(object sender, double dPercent) { Console.WriteLine("OnUploadFile: " + dPercent + "%"); };
                // Every argument from the fifth on is a path of a file to upload, so "upload url
                // 12 4711 a b" sends a and b.
                String[] files = new String[args.Length - 4];
                Array.Copy(args, 4, files, 0, files.Length);
                result = client.UploadFile(args[2], args[3], files, true);
            }
            else if (args[0] == "secset")
            {
                result = new BrariVia.Update.UpdateClient().SecSetter(args[1], args[2], args[3], args[4]);
            }
            Console.WriteLine(args[0] + ": " + result);
            return result ? 0 : 1;
        }
    }
}
