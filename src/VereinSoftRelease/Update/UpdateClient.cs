/*
 * Keeps a local application folder in step with the files and plugins a SOAP update service lists,
 * and can also zip and upload files to that service. Check drives an update run: it gets the
 * update description, drops ignored entries, installs plugins whose install checks fail, downloads
 * every listed file whose MD5 hash or write time differs, then starts the configured programs.
 * Downloaded data is gzip-compressed and is written by DecodeZipAndSave, which first deletes the
 * old file or moves it into a backup folder that is created once per run. Progress, status and
 * debug text go out only through the public events.
 */
using System;
using System.Collections.Generic;

namespace BrariVia.Update
{
	/// <summary>
	/// Runs one update or upload at a time per instance, since the SOAP proxy, backup folder path,
	/// updated-file count and cancel flag are all per-instance state.
	/// </summary>
	public class UpdateClient
	{
        /// <summary>
        /// Win32 calls used to restore and bring forward the main window of another process.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private static extern bool ShowWindowAsync(System.IntPtr hWnd, int cmdShow);
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(System.IntPtr hWnd);

        private const int SW_SHOWNORMAL = 1;

        #region events
        /// <summary>
        /// Raised by TransferFile with the share of the packed archive sent so far, as a percentage
        /// from 0 to 100.
        /// </summary>
        public delegate void EventUploadFile(object sender, double dPercent);
        public event EventUploadFile OnUploadFile;
        public delegate void EventUpdate(object sender, String Message);
        public event EventUpdate OnUpdate;
        /// <summary>
        /// Raised both with (file count, file index) while checking files and with (byte total,
        /// bytes read) during a plain HTTP plugin download; (0, 0) ends a file pass.
        /// </summary>
        public delegate void EventDownload(object sender, Int32 Max, Int32 Pos);
        public event EventDownload OnDownload;
        /// <summary>
        /// Raised from the SOAP progress hook with a percentage and the total size of the message
        /// being received.
        /// </summary>
        public delegate void EventDownloadFile(object sender, double persent, double totalSize);
        public event EventDownloadFile OnDownloadFile;
        public delegate void EventFinsih(object sender);
        public event EventFinsih OnFinish;
        /// <summary>
        /// Carries the number of files written by DecodeZipAndSave during this instance's lifetime.
        /// </summary>
        public delegate void EventFinishFiles(object sender, int UpdatedFiles);
        public event EventFinishFiles OnFinishFiles;
        public delegate void DebugInfo(object sender, String DebugMessage);
        public event DebugInfo OnDebugInfo;
        /// <summary>
        /// Raised with the path of the backup folder when DecodeZipAndSave creates it.
        /// </summary>
        public event EventUpdate OnUpdateDirCreated;
        #endregion

        private object _tag;
        public object Tag
        {
            get
            {
                return _tag;
            }
            set
            {
                _tag = value;
            }
        }

	    /// <summary>
	    /// Base address of the update service; TransferFile appends "/Main.asmx" to it, while Check
	    /// uses it as it stands.
	    /// </summary>
	    String _UpdateUrl;
        /// <summary>
        /// Proxy created by Check and reused by DownloadFile, so DownloadFile must not run before
        /// Check has set it up.
        /// </summary>
        BrariVia.de.dalmemex.soap.UpService _soapServ;
		/// <summary>
		/// When true, a file that cannot be replaced aborts at once instead of asking the user to
		/// retry.
		/// </summary>
		private Boolean _bNoGui;
        /// <summary>
        /// Counts files successfully written; it is never reset inside Check, so it grows across
        /// repeated runs.
        /// </summary>
        private int _UpdateFiles;
        /// <summary>
        /// Backup folder for replaced files; Check clears it so each run picks a fresh folder on
        /// its first replacement.
        /// </summary>
        private string _strUpdatePath;

        #region Control Variables
        /// <summary>
        /// Lower-cased file names that CheckFile skips; filled through AddNotToDownload.
        /// </summary>
        public System.Collections.Hashtable _htNotToDownload;
        public Boolean _DontShowDebugLogging;
        /// <summary>
        /// When true, files being replaced are moved into a backup folder instead of being deleted.
        /// </summary>
        public Boolean _MakeCopyOfUpdatesFiles;
        /// <summary>
        /// Set by the URL constructor; Check applies the shorter timeout only until it sets the
        /// fixed timeout for GetUpdate.
        /// </summary>
        public Boolean _UseSmallTimeOut;
        /// <summary>
        /// Set by CancelAction and polled between steps of Check; once set it is never cleared, so
        /// later Check calls on this instance also stop early.
        /// </summary>
        private bool cancelAction = false;

        /// <summary>
        /// Names matched exactly and case-sensitively against plugin and run entries in
        /// RemoveIgnorePatches.
        /// </summary>
        private string[] ignoredPatches = null;
        /// <summary>
        /// URL prefixes that let DownloadPluginFile fetch a plugin through the SOAP service instead
        /// of by plain HTTP.
        /// </summary>
        private List<String> downloadLocations = null;
        #endregion


		/// <summary>
		/// Every constructor path ends up here, so each new instance adds one more certificate
		/// validation handler to the process-wide callback.
		/// </summary>
		public UpdateClient()
		{
            _UpdateUrl = "https://soap.updates.example/updateservice";
			_bNoGui = false;
            _UseSmallTimeOut = false;
            AddSSLSecurity();
		}

		/// <summary>
		/// NoGui also silences the status messages that Check wraps in _DontShowDebugLogging.
		/// </summary>
		public UpdateClient(Boolean NoGui) : this()
		{
			_bNoGui = NoGui;
			_DontShowDebugLogging = NoGui;
            InitClass();
		}

		/// <summary>
		/// A custom service address also turns on the short timeout.
		/// </summary>
		public UpdateClient(String strUpdateUrl) : this()
		{
			_UpdateUrl = strUpdateUrl;
            _UseSmallTimeOut = true;
			InitClass();
		}

        void InitClass()
        {
            _UpdateFiles = 0;
        }

		public string UpdateUrl
		{
			get { return _UpdateUrl; }
			set { _UpdateUrl = value; }
		}

        /// <summary>
        /// Cancellation is cooperative: it only takes effect at the next check of the flag, so a
        /// SOAP call or download already running finishes first.
        /// </summary>
        public void CancelAction()
        {
            this.cancelAction = true;
        }

        public bool CanceledAction
        {
            get { return this.cancelAction; }
        }

        public string[] IgnoredPatches
        {
            get { return ignoredPatches; }
            set { ignoredPatches = value; }
        }

        public List<String> DownloadLocations 
        {
            get { return this.downloadLocations; }
            set { this.downloadLocations = value; }

        }

        /// <summary>
        /// Returns true when another process with the same name is running, after restoring and
        /// focusing that process's main window.
        /// </summary>
        public bool CheckInstance()
        {
            System.Diagnostics.Process instance = UpdateClient.RunningInstance();
            if (instance == null) return false;
            else
            {
                UpdateClient.HandleRunningInstance(instance);
                return true;
            }
        }

        ///<summary>
        ///Searches for a running instance of thisprogram.
        ///</summary>
        ///<returns>Returns the process if another instance was found. 
        ///If no instance was found than null is returned.</returns>
        public static System.Diagnostics.Process RunningInstance()
        {
            // Matching is by process name only, so any process that shares this executable's name
            // counts as another instance.
            System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess();
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(current.ProcessName);

            //Loop through the running processes in with the same name 
            foreach (System.Diagnostics.Process process in processes)
            {
                //Ignore the current process 
                if (process.Id != current.Id)
                {
                    return process;
                }
            }

            //No other instance was found, return null. 
            return null;
        }

        ///<summary>
        ///Handles the case where there is a running instance of the program already.
        ///</summary>
        ///<param name="instance">The instance to notify</param>
        public static void HandleRunningInstance(System.Diagnostics.Process instance)
        {
            // Both calls use the other process's main window handle, which is zero if that process
            // has no main window.
            UpdateClient.ShowWindowAsync(instance.MainWindowHandle, UpdateClient.SW_SHOWNORMAL);
            UpdateClient.SetForegroundWindow(instance.MainWindowHandle);
        }

        /// <summary>
        /// Returns false when the security call throws for any reason, true otherwise.
        /// </summary>
        public bool SecSetter(string Name, string Description, string Permission, string Url)
        {
            try
            {
                nxSecSetter.soapSec _soap = new nxSecSetter.soapSec();
                _soap.SetSecurety(Name, Description, Permission, Url);
                _soap = null;
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false when another instance is already running or when cancelled, and true once
        /// files have been checked and programs started; _OptParameter is appended to the arguments
        /// of each started program.
        /// </summary>
        public Boolean Check(Int32 AppId, String debug, String SourceDir, Boolean StartApp, String[] _OptParameter)
        {
            // Emptying the backup path makes DecodeZipAndSave create a new backup folder for this
            // run.
            _strUpdatePath = string.Empty;
            try
            {
                // Failures while looking for another instance are swallowed, so the update then
                // goes ahead.
                if (StartApp && CheckInstance())
                {
                    if (!_DontShowDebugLogging) _OnUpdate("Finish: Find running Instance");
                    _OnFinish();
                    return false;
                }
            }
            catch {}

            if (!_DontShowDebugLogging) _OnUpdate("check the destination directory ");
            if (!System.IO.Directory.Exists(SourceDir))
                System.IO.Directory.CreateDirectory(SourceDir);

            if (!_DontShowDebugLogging) _OnUpdate("check proxy");
            // The default proxy is saved here and put back after the file pass, before any program
            // is started.
            System.Net.IWebProxy defProxy = System.Net.WebRequest.DefaultWebProxy;

            // Registers the progress extension so SOAP responses report progress through
            // ProgressUpdate.
            BrariVia.BusinessLogic.SoapExtension.RegisterSOAP.RegisterSoapExtension(typeof(BrariVia.BusinessLogic.SoapExtension.SoapExtensionLib.ProgressExtension),
                1, System.Web.Services.Configuration.PriorityGroup.Low);
            _soapServ = new BrariVia.de.dalmemex.soap.UpService();
            _soapServ.progressDelegate += new BrariVia.BusinessLogic.SoapExtension.ProgressDelegate(ProgressUpdate);

            _soapServ.Url = _UpdateUrl;
            // A new cookie container lets the service keep session state between GetUpdate and the
            // later GetFile calls.
            _soapServ.CookieContainer = new System.Net.CookieContainer();

            if (_UseSmallTimeOut) _soapServ.Timeout = 15000;
            if (cancelAction) return false;

            // GetUpdate runs with a 60-second limit; the longer 200-second limit set afterwards
            // covers the file downloads.
            _soapServ.Timeout = 60000;
            BrariVia.de.dalmemex.soap.cUpdate cUp = _soapServ.GetUpdate(AppId, debug);
            RemoveIgnorePatches(cUp);
            _soapServ.Timeout = 200000;
            if (cancelAction) return false;

            if (!_DontShowDebugLogging) _OnUpdate("get plugins");
            // Plugins are handled before files, so a plugin installer has already run when
            // application files are replaced.
            CheckPlugins(cUp, AppId, debug, SourceDir);
            if (cancelAction) return false;

            if (!_DontShowDebugLogging) _OnUpdate("get files");
            CheckFile(cUp, AppId, debug, SourceDir);

            System.Net.WebRequest.DefaultWebProxy = defProxy;

            // Run entries are started without waiting, in list order, and only when StartApp is
            // set.
            if (StartApp && cUp.Run != null)
            {
                for (int i = 0; i < cUp.Run.Length; i++)
                {
                    if (cancelAction) return false;
                    ShowDebugInfo("Starte Applikation: " + cUp.Run[i].Name);
                    RunProgramm(false, SourceDir, cUp.Run[i], _OptParameter);
                }
            }
            if (!_DontShowDebugLogging) _OnUpdate("Finish:");
            _OnFinish();
            return true;
        }

        /// <summary>
        /// Removes every plugin and every run entry whose name equals an ignored name, so none of
        /// them is installed or started.
        /// </summary>
        private void RemoveIgnorePatches(BrariVia.de.dalmemex.soap.cUpdate cUp)
        {
            if (ignoredPatches != null)
            {
                foreach (String s in ignoredPatches)
                {

                    for (int i = 0; cUp.Plugin != null && i < cUp.Plugin.Length; i++)
                    {
                        BrariVia.de.dalmemex.soap.cPlugin plugin = cUp.Plugin[i];
                        // After a removal the array is rebuilt and i is stepped back so the entry
                        // that moved into slot i is tested too; for Plugin [A, B, A] and ignored
                        // "A" the result is [B].
                        if (plugin.Name == s)
                        {
                            List<BrariVia.de.dalmemex.soap.cPlugin> list = new List<BrariVia.de.dalmemex.soap.cPlugin>(cUp.Plugin);
                            list.RemoveAt(i);
                            cUp.Plugin = list.ToArray();
                            i--;
                        }
                    }

                    for (int i = 0; cUp.Run != null && i < cUp.Run.Length; i++)
                    {
                        BrariVia.de.dalmemex.soap.cRun run = cUp.Run[i];
                        if (run.Name == s)
                        {
                            List<BrariVia.de.dalmemex.soap.cRun> list = new List<BrariVia.de.dalmemex.soap.cRun>(cUp.Run);
                            list.RemoveAt(i);
                            cUp.Run = list.ToArray();
                            i--;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Skips the sending phase so only the response side is shown; 512 of 2048 bytes processed
        /// gives 25.0 percent.
        /// </summary>
        private void ProgressUpdate(object sender, BrariVia.BusinessLogic.SoapExtension.ProgressEventArgs e)
        {
            if(e.State.ToString()!="sending"){
                double progress = ((double)e.ProcessedSize / e.TotalSize) * 100.0;
                ShowDownloadFile(progress, e.TotalSize);
            }
        }

        private void ShowDownloadFile(double progress, double totalSize)
        {
            if(OnDownloadFile!=null)
                OnDownloadFile(this, progress, totalSize);
        }

        private void ShowDebugInfo(String p)
        {
            if(OnDebugInfo!=null)
                OnDebugInfo(this, p);
        }

        /// <summary>
        /// Same as the full Check with no extra program arguments.
        /// </summary>
        public Boolean Check(Int32 AppId, String debug, String SourceDir, Boolean StartApp)
        {
            return Check(AppId, debug, SourceDir, StartApp, new string[0]);
        }

        /// <summary>
        /// Same as the full Check, starting the listed programs and passing no extra arguments.
        /// </summary>
        public Boolean Check(Int32 AppId, String debug, String SourceDir)
        {
            return Check(AppId, debug, SourceDir, true, new string[0]);
        }

		/// <summary>
		/// A plugin is installed when any of its install checks fails; check types other than
		/// "file" and "reg" are passed over and count as present.
		/// </summary>
		private void CheckPlugins(BrariVia.de.dalmemex.soap.cUpdate cUp, Int32 AppId, String debug, String SourceDir)
		{
			if(cUp.Plugin != null)
			{
                for (int i = 0; i <= cUp.Plugin.GetUpperBound(0); i++)
                {
                    ShowDebugInfo("CheckPlugins: Name:" + cUp.Plugin[i].Name);

                    bool bInstall = false;
                    for (int j = 0; j <= cUp.Plugin[i].IsInstalled.GetUpperBound(0); j++)
                    {
                        // Cancelling stops all remaining plugins, not just the current one.
                        if (cancelAction) return;
                        BrariVia.de.dalmemex.soap.cIsInstalled _is = cUp.Plugin[i].IsInstalled[j];

                        ShowDebugInfo("CheckPlugins: Pfad:" + _is.Pfad);

                        if (_is.Type.ToLower() == "file")
                        {
                            if (!CheckFilePlugin(_is))
                            {
                                bInstall = true;
                                break;
                            }
                        }
                        else if (_is.Type.ToLower() == "reg")
                        {
                            if (!CheckRegPlugin(_is))
                            {
                                bInstall = true;
                                break;
                            }
                        }
                    }

                    if (bInstall)
                    {
                        ShowDebugInfo("CheckPlugins_Install:" + cUp.Plugin[i].Name);
                        // The installer is saved under its URL's file name in SourceDir; with no
                        // file name, nothing is downloaded but the run steps below still happen.
                        string strFileName = System.IO.Path.GetFileName(cUp.Plugin[i].DownloadPfad);
                        if (!String.IsNullOrEmpty(strFileName))
                        {
                            _OnUpdate("Download: " + cUp.Plugin[i].Name);
                            DownloadPluginFile(cUp.Plugin[i].DownloadPfad, SourceDir + "\\" + strFileName,
                                AppId, SourceDir);
                        }

                        // Each of the plugin's own run entries is started and awaited before the
                        // downloaded file itself is launched.
                        for (int j = 0; cUp.Plugin[i].Run != null && j < cUp.Plugin[i].Run.Length; j++)
                        {
                            RunProgramm(true, SourceDir, cUp.Plugin[i].Run[j], new string[0]);
                        }

                        // The downloaded file is then run from SourceDir with the plugin's
                        // parameters, waiting for it to exit.
                        BrariVia.de.dalmemex.soap.cRun _run = new 
                            BrariVia.de.dalmemex.soap.cRun();
                        _run.Name = strFileName;
                        _run.Parameter = cUp.Plugin[i].Parameter;
                        _run.Typ = "File";
                        RunProgramm(true, SourceDir, _run, new string[0]);
                    }
                }
			}
		}


        /// <summary>
        /// Tries the SOAP service first when the URL lies under a known download location, and
        /// otherwise streams the URL over HTTP into dest.
        /// </summary>
        private void DownloadPluginFile(String Url, String dest, Int32 AppId, String SourceDir)
        {
            bool done = false;

            // Forward slashes become backslashes and one doubled backslash pair collapses, so
            // "C:/x//y" turns into "C:\x\y".
            dest = dest.Replace("/", "\\");
            dest = dest.Replace("\\\\", "\\");

            if (Url.StartsWith("http"))
            {
                if (DownloadLocations != null)
                {
                    foreach (string s in downloadLocations)
                    {
                        // Prefixes are compared case-insensitively; every matching location is
                        // tried, even after one has succeeded.
                        if (Url.ToLower().StartsWith(s.ToLower()))
                        {
                            String newUrl = Url.Substring(s.Length);
                            String fileName = System.IO.Path.GetFileName(newUrl);
                            int idx = newUrl.IndexOf(AppId.ToString());
                            // An AppId at index 0 or absent leaves this location unused.
                            if (idx> 0)
                            {
                                String path = newUrl.Substring(idx+AppId.ToString().Length);
                                path = path.Replace(fileName, "");
                                path = path.Replace("/", "\\");
                                // The current time is given as the write time, so the plugin file
                                // gets a fresh timestamp.
                                if (DownloadFile(AppId, path, fileName, dest, DateTime.Now))
                                {
                                    done = true;
                                }

                            }
                        }
                    }
                }
            }

            if (!done)
            {
                 if (String.IsNullOrEmpty(Url)) return;
                // The first request only reads the content length and is closed; a second request
                // through WebClient carries the data.
                System.Net.WebRequest wr = System.Net.WebRequest.Create(Url);
                System.Net.WebResponse webresponse = wr.GetResponse();
                System.IO.Stream stream = webresponse.GetResponseStream();
                // Without a usable content length the progress maximum falls back to 100000000
                // bytes.
                long max = 100000000;
                if (webresponse.ContentLength > 0)
                {
                    max = webresponse.ContentLength;
                }
                webresponse.Close();

                System.Net.WebClient wc = new System.Net.WebClient();
                System.IO.Stream file = wc.OpenRead(Url);

                System.IO.FileStream DestStream = System.IO.File.Create(dest);

                int pos = 0;
                int x;
                byte[] bytes = new byte[2040];
                // Copies in 2040-byte chunks, reporting the running byte count after each read;
                // the final empty read reports the total again.
                do
                {
                    x = file.Read(bytes, 0, bytes.Length);
                    DestStream.Write(bytes, 0, x);
                    pos += x;
                    _OnDownload((int)max, pos);
                } while (x != 0);

                file.Close();
                DestStream.Close();
            }
        }

        /// <summary>
        /// Treats a plugin as present when the file at its expanded path exists.
        /// </summary>
        private bool CheckFilePlugin(BrariVia.de.dalmemex.soap.cIsInstalled _is)
        {
            string Pfad = MakePfad(_is.Pfad);
            if (System.IO.File.Exists(Pfad))
            {
                ShowDebugInfo("CheckFilePlugin: Pfad: " + _is.Pfad + " : TRUE");
                return true;
            }
            ShowDebugInfo("CheckFilePlugin: Pfad: " + _is.Pfad + " : FALSE");
            return false;
        }

        /// <summary>
        /// Reads a path such as "HKEY_LOCAL_MACHINE\Software\X#{Version&gt;3}": the part before the
        /// first backslash picks the hive, the rest is the subkey, and an optional #{name op
        /// number} suffix tests a value in it.
        /// </summary>
        private bool CheckRegPlugin(BrariVia.de.dalmemex.soap.cIsInstalled _is )
        {
            Microsoft.Win32.RegistryKey rk = null;
            try
            {
                // Without a backslash IndexOf gives -1 and Substring throws, which the catch turns
                // into false.
                int iKey = _is.Pfad.IndexOf("\\");
                string Key = _is.Pfad.Substring(0, iKey);
                string SubKey = _is.Pfad.Substring(iKey + 1);
                string Value = string.Empty;

                if (SubKey.Contains("#{"))
                {
                    Value = SubKey.Substring(SubKey.IndexOf("#{"));
                    SubKey = SubKey.Substring(0, SubKey.IndexOf("#{"));
                }

                // Hive names are matched case-insensitively; any other name leaves rk null and the
                // result false.
                if (Key.ToUpper() == "HKEY_CURRENT_USER")
                {
                    rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SubKey);
                }
                else if (Key.ToUpper() == "HKEY_LOCAL_MACHINE")
                {
                    rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SubKey);
                }
                else if (Key.ToUpper() == "HKEY_USERS")
                {
                    rk = Microsoft.Win32.Registry.Users.OpenSubKey(SubKey);
                }
                else if (Key.ToUpper() == "HKEY_CURRENT_CONFIG")
                {
                    rk = Microsoft.Win32.Registry.CurrentConfig.OpenSubKey(SubKey);
                }
                else if (Key.ToUpper() == "HKEY_CLASSES_ROOT")
                {
                    rk = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(SubKey);
                }

                if (rk != null)
                {
                    // With no condition, the key existing is enough to count the plugin as
                    // installed.
                    if (!String.IsNullOrEmpty(Value))
                    {
                        // The three patterns cannot match the same text, because each needs digits
                        // straight after its operator; for Version 5 with "#{Version>3}" the
                        // result is 5 > 3, true.
                        if (System.Text.RegularExpressions.Regex.IsMatch(Value, @"\#\{(\w+)>(\d+)}"))
                        {
                            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(Value, @"\#\{(\w+)>(\d+)}");
                            if (m.Success)
                            {
                                // A missing value reads as 0, so "#{Version<3}" holds when the
                                // value does not exist.
                                long value = Convert.ToInt64(rk.GetValue(m.Groups[1].Value, 0));
                                return value > Int64.Parse(m.Groups[2].Value);
                            }

                        }
                        else if (System.Text.RegularExpressions.Regex.IsMatch(Value, @"\#\{(\w+)<(\d+)}"))
                        {
                            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(Value, @"\#\{(\w+)<(\d+)}");
                            if (m.Success)
                            {
                                long value = Convert.ToInt64(rk.GetValue(m.Groups[1].Value, 0));
                                return value < Int64.Parse(m.Groups[2].Value);
                            }
                        }
                        else if (System.Text.RegularExpressions.Regex.IsMatch(Value, @"\#\{(\w+)<>(\d+)}"))
                        {
                            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(Value, @"\#\{(\w+)<>(\d+)}");
                            if (m.Success)
                            {
                                long value = Convert.ToInt64(rk.GetValue(m.Groups[1].Value, 0));
                                return value != Int64.Parse(m.Groups[2].Value);
                            }
                        }

                    }
                    // Reached also when the condition text matches none of the three patterns, so
                    // such a suffix counts as installed.
                    return true;

                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (rk != null) rk.Close();
            }
            // Any failure, including a value that will not convert to a number, counts as not
            // installed.
            return false;
        }

		/// <summary>
		/// Expands the %...% part of a path: "system32" (in any case) becomes the system folder,
		/// and other names go through environment variable expansion, so "%windir%\x.exe" gets the
		/// Windows folder.
		/// </summary>
		private string MakePfad(String Pfad)
		{
            string ret = "MakePfad: From: " + Pfad + " To: ";
            // The pattern is greedy and only its first match is used, so it spans from the first
            // to the last percent sign.
            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("%(.*)%",
                System.Text.RegularExpressions.RegexOptions.Singleline);
            System.Text.RegularExpressions.Match m = r.Match(Pfad);
            if (m.Success)
            {
                string tmp = m.Groups[1].Value;
                string txt = string.Empty;
                if (tmp.ToLower() == "system32")
                {
                    txt = Environment.GetFolderPath(Environment.SpecialFolder.System);
                    Pfad = Pfad.Replace("%" + tmp + "%", txt);
                }
                else
                {
                    txt = System.Environment.ExpandEnvironmentVariables("%" + tmp + "%");
                    Pfad = Pfad.Replace("%" + tmp + "%", txt);
                }
            }

            ShowDebugInfo(ret + Pfad);

            return Pfad;
		}

        /// <summary>
        /// Names are stored lower-cased, and adding the same name twice makes Hashtable.Add throw.
        /// </summary>
        public void AddNotToDownload(string strFile)
        {
            if(_htNotToDownload == null)	_htNotToDownload = new System.Collections.Hashtable();
            _htNotToDownload.Add(strFile.ToLower(), null);
        }


		/// <summary>
		/// Downloads each listed file that is missing locally, whose MD5 differs from the server's,
		/// or whose write time differs from the server's.
		/// </summary>
		private void CheckFile(BrariVia.de.dalmemex.soap.cUpdate cUp, Int32 AppId, String debug, String SourceDir)
		{
			if(cUp.Files != null)
			{
                for (int i = 0; i <= cUp.Files.GetUpperBound(0); i++)
                {
                    if (cancelAction) return;

                    if (_htNotToDownload != null && _htNotToDownload.ContainsKey(cUp.Files[i].Name.ToLower()))
                    {
                    }
                    else
                    {
                        // Reports the index of the file being checked against the total number of
                        // listed files.
                        _OnDownload(cUp.Files.Length, i);
                        if (System.IO.File.Exists(SourceDir + "\\" + cUp.Files[i].Name))
                        {
                            String strHash = GetFileHash(SourceDir + "\\" + cUp.Files[i].Name);
                            // GetFileHash returns upper-case hex, and this comparison is
                            // case-sensitive.
                            if (strHash != cUp.Files[i].MD5HASH)
                            {
                                _OnUpdate("Update file:" + cUp.Files[i].Name);
                                if (!DownloadFile(AppId, debug, cUp.Files[i].Name,
                                    SourceDir + "\\" + cUp.Files[i].Name, cUp.Files[i].LastWriteTime))
                                {
                                    // A failed download stops the whole file pass, leaving the
                                    // remaining files unchecked.
                                    break;
                                }
                                if (cancelAction) return;
                            }
                            else
                            {
                                // With a matching hash only a differing write time triggers a
                                // download; DecodeZipAndSave sets the server's time, so the next
                                // run finds both equal.
                                if (System.IO.File.GetLastWriteTime(SourceDir + "\\" + cUp.Files[i].Name) != cUp.Files[i].LastWriteTime)
                                {
                                    _OnUpdate("Update file:" + cUp.Files[i].Name);
                                    if (!DownloadFile(AppId, debug, cUp.Files[i].Name,
                                        SourceDir + "\\" + cUp.Files[i].Name, cUp.Files[i].LastWriteTime))
                                    {
                                        break;
                                    }
                                    if (cancelAction) return;
                                }
                            }
                        }
                        else
                        {
                            _OnUpdate(cUp.Files[i].Name);
                            if (!DownloadFile(AppId, debug, cUp.Files[i].Name, SourceDir + "\\" +
                                cUp.Files[i].Name, cUp.Files[i].LastWriteTime))
                            {
                                break;
                            }
                        }
                    }
                }
			}
		    // Resets the progress display; cancelling returns before this line, so no reset event
		    // is raised then.
		    _OnDownload(0, 0);
		}

        /// <summary>
        /// Gets a file through SOAP and writes it, trying at most twice: result 1 ends with
        /// success, 0 tries once more, and 99 (user gave up replacing) stops at once.
        /// </summary>
        private bool DownloadFile(Int32 AppId, string DebugPfad, String FileName, 
            String DestFile, DateTime LastWriteTime)
        {
            bool success = false;
            int counter = 0;
            while (!success && counter < 2)
            {
                if (cancelAction) return false;
                byte[] Daten = _soapServ.GetFile(AppId, DebugPfad, FileName);
                if (cancelAction) return false;
                int iRet = DecodeZipAndSave(Daten, DestFile, LastWriteTime);
                switch (iRet)
                {
                    case 1:
                        success = true;
                        counter = 0;
                        break;
                    case 0:
                        success = false;
                        break;
                    case 99:
                        return false;
                }
                counter++;
            }
            return success;
        }

        /// <summary>
        /// Returns 1 when the file was replaced, 99 when an existing file could not be removed and
        /// the user cancelled or no GUI is allowed, and 0 for any other failure.
        /// </summary>
        int DecodeZipAndSave(byte[] bData, String FileName, DateTime LastWriteTime)
        {
            bool bCopyORDelete = true; 
            try
            {
                if (System.IO.File.Exists(FileName))
                {
                    // Loops until the old file is moved or deleted; with a GUI the user may retry
                    // as often as needed while the file is locked.
                    while (bCopyORDelete)
                    {
                        try
                        {
                            if (_MakeCopyOfUpdatesFiles)
                            {
                                if (_strUpdatePath == null || _strUpdatePath.Length == 0)
                                {
                                    // The backup folder sits next to the target and is named by
                                    // the current date; if that name exists, the first free
                                    // two-digit suffix is added, so with "date" and "date01"
                                    // taken, "date02" is used.
                                    _strUpdatePath = System.IO.Path.GetDirectoryName(FileName) + "\\" + DateTime.Now.ToString("yyMMdd");
                                    if (System.IO.Directory.Exists(_strUpdatePath))
                                    {
                                        int z = 1;

                                        while (System.IO.Directory.Exists(_strUpdatePath + z.ToString("00")))
                                        {
                                            z++;
                                        }
                                        _strUpdatePath = _strUpdatePath + z.ToString("00");
                                    }
                                    System.IO.Directory.CreateDirectory(_strUpdatePath);

                                    OnCreateSubDir(_strUpdatePath);
                                }
                                // An older backup with the same name inside the folder is
                                // replaced.
                                string strTmpDest = _strUpdatePath + "\\" + System.IO.Path.GetFileName(FileName);
                                if (System.IO.File.Exists(strTmpDest)) System.IO.File.Delete(strTmpDest);
                                System.IO.File.Move(FileName, strTmpDest);
                            }
                            else
                            {
                                System.IO.File.Delete(FileName);
                            }
                            break; 
                        }
                        catch
                        {
                            if (!_bNoGui && System.Windows.Forms.MessageBox.Show("Die Datei " + FileName + " kann nicht aktualisiert werden.\r\n" +
                                "Bitte beenden Sie die Anwendung.", "", 
                                System.Windows.Forms.MessageBoxButtons.RetryCancel,
                                System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Retry)
                            {
                              // Retry Last Step
                            
                            }
                            else
                            {
                                return 99;
                            }
                        }
                    }
                }
				
                // The payload is gzip data, unpacked in 8192-byte blocks into the freshly emptied
                // path.
                System.IO.MemoryStream ms = new System.IO.MemoryStream(bData);
                ICSharpCode.SharpZipLib.GZip.GZipInputStream ungzip = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(ms);
                // Tells SharpZipLib to accept an older gzip header layout.
                ungzip.FixOldFormat = true;

                int ret = 0;

                byte[] bytes = new byte[8192];
                System.IO.Stream Dest = System.IO.File.OpenWrite(FileName);
                while ((ret = ungzip.Read(bytes, 0, bytes.Length)) != 0)
                {
                    Dest.Write(bytes, 0, ret);
                }
                Dest.Close();
                ungzip.Close();
                // The server's timestamp is applied so CheckFile's write-time comparison matches
                // on the next run.
                System.IO.File.SetLastWriteTime(FileName, LastWriteTime);
                _UpdateFiles++;
                return 1;
            }
            catch(Exception ex) 
            {
                ShowDebugInfo(ex.Message + "\r\n" + ex.StackTrace);
            }
            return 0;
        }  

		/// <summary>
		/// Returns the MD5 of the file as 32 upper-case hex digits with the dashes BitConverter
		/// adds removed.
		/// </summary>
		private String GetFileHash(String FileName)
		{
			System.IO.FileStream Check   = System.IO.File.OpenRead(FileName);
			System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
			byte[] bHash = md5.ComputeHash(Check);
			Check.Close();
			return BitConverter.ToString(bHash).Replace("-", "");
		}

		public void _OnUpdate(String Message)
		{
			if (OnUpdate != null)
			{
				OnUpdate(this, Message);
			}
		}
		
		public void _OnDownload(Int32 Max , Int32 Pos)
		{
			if (OnDownload != null)
			{
				OnDownload(this, Max, Pos);
			}
		}
		
		/// <summary>
		/// Raises OnFinish first, then OnFinishFiles with the count of updated files.
		/// </summary>
		public void _OnFinish()
		{
			if (OnFinish != null)
			{
				OnFinish(this);
			}
            _OnFinishFiles();
		}

        public void _OnFinishFiles()
        {
            if (OnFinishFiles != null) OnFinishFiles(this, _UpdateFiles);
        }

        /// <summary>
        /// Starts one run entry from its own Pfad, or from SourceDir when Pfad is empty; "file"
        /// entries are launched through the shell and "assembly" entries have their entry point
        /// called in this process, while other types do nothing.
        /// </summary>
        private void RunProgramm(bool Wait, string SourceDir, BrariVia.de.dalmemex.soap.cRun _run, string[] strParam)
        {
            try
            {
                ShowDebugInfo("RunProgramm: Wait:" + Wait + " SourceDir: " + SourceDir + " _run:" + _run.Name);
                // A blank name does nothing; errors such as a null name or type are caught below
                // and only reported as debug text.
                if (_run.Name.Trim() == "")
                {
                    return;
                }
                string txt = "";
                if ((_run.Pfad == null) || (_run.Pfad == ""))
                {
                    txt = SourceDir + "\\";
                }
                else
                {
                    txt = _run.Pfad + "\\";
                }
                txt = txt + _run.Name;
                if (_run.Typ.ToLower() == "file")
                {
                    // A file entry whose target does not exist is silently skipped.
                    if (System.IO.File.Exists(txt))
                    {
                        System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(txt, _run.Parameter);
                        if (strParam != null)
                        {
                            if (strParam.Length > 0)
                            {
                                // Extra parameters are joined with spaces after the entry's own
                                // parameters and the result trimmed, so "-a" plus {"x", "y"} gives
                                // "-a x y".
                                psi.Arguments = psi.Arguments + " " + String.Join(" ", strParam);
                                psi.Arguments = psi.Arguments.Trim();
                            }
                        }
                        System.Diagnostics.Debug.WriteLine("Start mit: '" + psi.Arguments + "'");

                        psi.UseShellExecute = true;
                        psi.ErrorDialog = false;
                        psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
                        // The working directory is always SourceDir, even when the program lives
                        // in another folder.
                        psi.WorkingDirectory = SourceDir;

                        System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi);
                        SetForegroundWindow(p.MainWindowHandle);

                        // Only file entries honour Wait; assembly entries run synchronously on the
                        // calling thread anyway.
                        if (Wait) p.WaitForExit();
                    }
                }
                else if (_run.Typ.ToLower() == "assembly")
                {
                    System.Reflection.Assembly a = System.Reflection.Assembly.LoadFrom(txt);
                    Object[] ax = new Object[1];
                    if (_run.Parameter != "")
                    {
                        // The entry point gets the parameters split on single spaces, or null when
                        // there are none.
                        ax[0] = _run.Parameter.Split(' ');
                    }
                    else
                    {
                        ax[0] = null;
                    }
                    a.EntryPoint.Invoke(a.EntryPoint.GetType(), ax);
                }
            }
            catch (Exception ex)
            {
                ShowDebugInfo(ex.Message + "\r\n" + ex.StackTrace);
            }
        }
        
        private void OnCreateSubDir(string strText)
        {
            if(OnUpdateDirCreated!=null)
                OnUpdateDirCreated(this, strText);
        }

        /// <summary>
        /// Wraps a single file in an array and uploads it the same way as several files.
        /// </summary>
        public bool UploadFile(string strAppId, string CustId, String strFilename, bool ShadowCopy)
        {
            String[] files = new String[] {strFilename};
            return UploadFile(strAppId, CustId, files, ShadowCopy);
        }

        /// <summary>
        /// The temporary archive is deleted after the transfer returns; if TransferFile throws, the
        /// exception passes up before the delete.
        /// </summary>
        public bool UploadFile(string strAppId, string CustId, String[] strFiels, bool ShadowCopy)
        {
            string strDBPacked = PackFile(strFiels, ShadowCopy);
            bool bUpload = TransferFile(strAppId, CustId, strDBPacked);
            System.IO.File.Delete(strDBPacked);
            return bUpload;
        }

        /// <summary>
        /// Zips all files at the highest compression level into a new temporary file and returns
        /// its path; entries are named by file name only, so two files with the same name from
        /// different folders give duplicate entry names.
        /// </summary>
        private string PackFile(String[] strFiles, bool bShadowCopy)
        {
            string strTmpSource =string.Empty;
            String strDest = System.IO.Path.GetTempFileName();
            ICSharpCode.SharpZipLib.Zip.ZipOutputStream ostream;
            ostream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(System.IO.File.Create(strDest));
            ostream.SetLevel(9); // Best Compression

            // With shadow copying, each file is first copied to one temporary file and read from
            // there; that copy is deleted after each entry and recreated by the next copy.
            if (bShadowCopy)
            {
                strTmpSource = System.IO.Path.GetTempFileName();
            }


            for (int i = 0; i < strFiles.Length; i++)
            {
                if (bShadowCopy)
                {
                    System.IO.File.Copy(strFiles[i], strTmpSource, true);
                }
                else
                {
                    strTmpSource = strFiles[i];
                }
                ICSharpCode.SharpZipLib.Zip.ZipEntry entry = new
                    ICSharpCode.SharpZipLib.Zip.ZipEntry(System.IO.Path.GetFileName(strFiles[i]));
                System.IO.BinaryReader BFile = new System.IO.BinaryReader(System.IO.File.Open(strTmpSource, System.IO.FileMode.Open));
                ostream.PutNextEntry(entry);

                byte[] bits;
                do
                {
                    // Reads in 100 KB chunks until an empty read marks the end of the file.
                    bits = BFile.ReadBytes(102400);
                    if (bits.Length > 0) ostream.Write(bits, 0, bits.Length);
                } while (bits.Length > 0);

                BFile.Close();
                // Delete if a shadow file has been created
                if (bShadowCopy)
                {
                    System.IO.File.Delete(strTmpSource);
                }
            }
            ostream.Close();
            return strDest;


        }

        /// <summary>
        /// Sends the archive in numbered 100 KB chunks between UploadStart and UploadEnd, retrying
        /// each chunk up to ten times before throwing.
        /// </summary>
        private bool TransferFile(String strApp, String strCust, String strDBPacked)
        {
            BrariVia.de.dalmemex.soap.UpService _upSoap = new BrariVia.de.dalmemex.soap.UpService();
            _upSoap.Url = _UpdateUrl + "/Main.asmx";
            _upSoap.CookieContainer = new System.Net.CookieContainer();
            _upSoap.UploadStart(strCust, strApp);
            System.IO.BinaryReader BFile = new System.IO.BinaryReader(System.IO.File.Open(strDBPacked, System.IO.FileMode.Open));

            try
            {
                Int32 i = 0;
                byte[] bits;
                
                do
                {
                    bits = BFile.ReadBytes(102400);
                    // c counts remaining attempts: success sets it to -1 to leave the loop, and
                    // ten failures bring it to 0, which raises the exception below.
                    int c = 10;
                    if (bits.Length > 0)
                    {
                        do
                        {
                            try
                            {
                                _upSoap.UploadData(i++, bits);
                                if (OnUploadFile != null)
                                {
                                    // Progress uses the reader's position after the chunk was
                                    // read, so after 102400 of 409600 bytes it reports 25 percent.
                                    double dPercent = BFile.BaseStream.Position * 100;
                                    dPercent /= BFile.BaseStream.Length;
                                    OnUploadFile(this, dPercent);
                                }
                                c = -1;
                            }
                            catch (Exception exc)
                            {
                                ShowDebugInfo("UploadError: " + exc.Message + "\r\nVerbleibende Versuche " + c);
                                c--;
                            }
                        }
                        while (c > 0);
                        if (c == 0)
                            throw new Exception("Upload Error: Datei konnte nicht gesendet werden!");
                    }
                }
                while (bits.Length > 0);
                _upSoap.UploadEnd();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (BFile != null) BFile.Close();
            }
        }

        /// <summary>
        /// Accepts a server certificate only when no SSL policy errors were found; the handler is
        /// global to the process, not bound to this instance.
        /// </summary>
        private void AddSSLSecurity()
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback +=
                delegate (object sender,
                    System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                    System.Security.Cryptography.X509Certificates.X509Chain chain,
                    System.Net.Security.SslPolicyErrors sslPolicyErrors)
            {
                return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            };
        }
    }
}
