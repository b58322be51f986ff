/*
 * Installs or updates a 5.4.8 game client by downloading files from a content server into a game
 * folder. It first looks for an existing client next to the working directory or the program. If
 * none is found, it picks a target folder and extracts a bootstrap zip into it. It then posts the
 * client locale to a patch server, which names a manifest file and a content host. Each manifest
 * record is downloaded or resumed in turn, and a shared cancel flag set by Ctrl+C is checked
 * between steps so the run can stop cleanly.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.Media;
using System.Globalization;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace GalsaNia
{
    /// <summary>
    /// Holds the whole program in Main, with local lambdas as helpers; they share Main's local
    /// state, such as baseDir, cancel and the debug writer.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Makes the console's main window the owner of the folder dialog and message box, so they
        /// show in front of the console.
        /// </summary>
        private class ConsoleWindow : IWin32Window
        {
            public static readonly ConsoleWindow Instance = new ConsoleWindow();

            public IntPtr Handle
            {
                // The handle is read again on every access, so it follows the current process's
                // main window at the time a dialog opens.
                get { return Process.GetCurrentProcess().MainWindowHandle; }
            }
        }

        /// <summary>
        /// Used once at exit to flash the console window so the user sees that the run has
        /// finished.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool FlashWindow(IntPtr hwnd, bool bInvert);

        /// <summary>
        /// FolderBrowserDialog is a COM-based shell dialog and needs a single-threaded apartment,
        /// so this attribute is needed for the folder selection step.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            var oldBg = Console.BackgroundColor;
            var oldFg = Console.ForegroundColor;
            bool cancel = false;
            // Ctrl+C does not kill the process; it only raises the cancel flag, and the main flow
            // returns at its next check, which leaves partly written files in place so a later run
            // can resume them.
            ConsoleCancelEventHandler cancelHandler =
                (sender, e) =>
                    {
                        // Setting e.Cancel keeps the runtime from ending the process, and the same
                        // assignment sets the local flag that every 'if (cancel) return' checks.
                        cancel = e.Cancel = true;
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine();
                        Console.WriteLine("Cancel key pressed! Launch the downloader again to continue downloading.");
                        Console.BackgroundColor = oldBg;
                        Console.ForegroundColor = oldFg;
                        // The pause keeps the message readable; the final key prompt is skipped
                        // when cancel is set, so this is the last output the user sees.
                        Thread.Sleep(2000);
                    };
            // With --debug, messages print in dark gray and the previous color is restored even if
            // writing throws; without the switch, every DebugWrite call does nothing.
            var DebugWrite = args.Contains("--debug")
                ? (Action<string>)
                  (msg =>
                      {
                          var oldColor = Console.ForegroundColor;
                          try
                          {
                              Console.ForegroundColor = ConsoleColor.DarkGray;
                              Console.WriteLine(msg);
                          }
                          finally
                          {
                              Console.ForegroundColor = oldColor;
                          }
                      })
                : e => { };
            // The handler is removed again only in the final block when no cancel happened; after
            // a cancel it stays attached until the process ends.
            Console.CancelKeyPress += cancelHandler;
            try
            {
                // The invariant culture fixes the format of the {0:P} progress output (for example
                // "50.00 %") and the parsing of manifest sizes, whatever the user's regional
                // settings.
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
                var thisVersion = Assembly.GetExecutingAssembly().GetName().Version;
                Console.BackgroundColor = ConsoleColor.Black;
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("T");
                Console.ForegroundColor = ConsoleColor.White;
                Console.Write("win");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("S");
                Console.ForegroundColor = ConsoleColor.White;
                Console.Write("tar Downloader ");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("v{0}.{1}", thisVersion.Major, thisVersion.Minor);
                Console.ForegroundColor = ConsoleColor.White;
                Console.Write(" for ");
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Mists of Pandaria");
                Console.ForegroundColor = ConsoleColor.White;
                string baseDir = null;
                // The working directory is checked before the program's own directory; in each
                // one, a versioned subfolder is tried before the directory itself.
                foreach (var dir in new[] { Environment.CurrentDirectory, AppDomain.CurrentDomain.BaseDirectory })
                {
                    // FirstOrDefault(File.Exists) picks the first of the four candidates that
                    // exists, so the 32-bit executable wins when both are present.
                    var exe = new[] { Path.Combine(dir, Path.Combine(@"World of Warcraft 5.4.8", @"Wow.exe")),
                                      Path.Combine(dir, Path.Combine(@"World of Warcraft 5.4.8", @"Wow-64.exe")),
                                      Path.Combine(dir, @"Wow.exe"),
                                      Path.Combine(dir, @"Wow-64.exe")}
                        .FirstOrDefault(File.Exists);
                    if (exe == null)
                        continue;
                    var fileVersion = FileVersionInfo.GetVersionInfo(exe);
                    // A version of 0.0.0 means the file has no readable version resource; such a
                    // file is accepted without the version check.
                    if (fileVersion != null
                        && (fileVersion.FileMajorPart != 0 || fileVersion.FileMinorPart != 0 || fileVersion.FileBuildPart != 0))
                    {
                        var exeVersion = string.Format("{0}.{1}.{2}",
                                                       fileVersion.FileMajorPart,
                                                       fileVersion.FileMinorPart,
                                                       fileVersion.FileBuildPart);
                        // For example, a file version of 6.0.3 gives "6.0.3" and ends the program
                        // here, before any file is written.
                        if (exeVersion != @"5.4.8")
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine("World of Warcraft version {0} detected, but this downloader is for 5.4.8!", exeVersion);
                            return;
                        }
                    }
                    // The folder that holds the found executable becomes the game folder; if no
                    // candidate exists in either directory, baseDir stays null and the bootstrap
                    // path below runs.
                    baseDir = Path.GetDirectoryName(exe);
                    break;
                }

                #region utilities
                // Every request made by the program goes through this factory, so the user agent
                // and the 30 second timeout apply to all of them; redirects are on or off per
                // call.
                Func<string, bool, HttpWebRequest> NewRequest = (url, allowRedirect) =>
                {
                    DebugWrite("Creating request to " + url);
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.UserAgent = "Elvivo Web Client";
                    request.AllowAutoRedirect = allowRedirect;
                    request.Timeout = 30000;
                    return request;
                };

                Func<HttpWebRequest, HttpWebResponse> GetHttpResponse = request =>
                {
                    var response = (HttpWebResponse)request.GetResponse();
                    DebugWrite("Response code: " + (int)response.StatusCode);
                    return response;
                };

                Func<string, string, string> combineUri = (baseUri, relUri) =>
                {
                    if(string.IsNullOrWhiteSpace(baseUri))
                        return relUri;
                    if(relUri == "https://")
                        return new UriBuilder(baseUri) { Scheme = "https", Port = -1 }.Uri.AbsoluteUri;
                    var uri = new Uri(relUri, UriKind.RelativeOrAbsolute);
                    if (uri.IsAbsoluteUri)
                        return relUri;
                    return new Uri(new Uri(baseUri, UriKind.Absolute), relUri).AbsoluteUri;
                };

                // Follows redirects and lets the caller change the request before it is sent; the
                // POST below writes its body in this setup step, because the body must be written
                // before GetResponse.
                Func<string, Action<HttpWebRequest>, HttpWebResponse> getHttpResponse = (url, setup) =>
                {
                    var request = NewRequest(url, true);
                    setup?.Invoke(request);
                    return GetHttpResponse(request);
                };

                // Shows the chosen folder and waits for one key. Only Enter continues, and it
                // returns false whenever cancel was raised in the meantime, so Ctrl+C during the
                // prompt never starts a download.
                Func<bool> reqConfirm = () =>
                {
                    Console.Write(@"Game location: ");
                    Console.ForegroundColor = ConsoleColor.Gray;
                    Console.WriteLine(baseDir);
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine(@"Press Enter to begin downloading the game.");
                    Console.ForegroundColor = ConsoleColor.White;
                    // Ctrl+C during ReadKey is handled by the cancel handler, which has already
                    // printed its own message, so "Download aborted." is printed only for other
                    // keys.
                    if (Console.ReadKey(true).Key != ConsoleKey.Enter)
                    {
                        if (cancel)
                            return false;
                        Console.WriteLine("Download aborted.");
                        return false;
                    }

                    else
                    {
                        if (cancel)
                            return false;
                        return true;
                    }
                };

                // Finds a running game process whose main module is one of the two executables in
                // baseDir; processes with the same name started from other folders do not match,
                // because the full path is compared without regard to case.
                Func<Process> findWowProcess = () =>
                {
                    var wowPaths = new[]
                    {
                        Path.Combine(baseDir, "Wow.exe"),
                        Path.Combine(baseDir, "Wow-64.exe"),
                    };
                    // Each executable name without its extension ("Wow", "Wow-64") is looked up by
                    // process name, and the first process whose module path equals a candidate
                    // path is returned.
                    return wowPaths
                        .Select(Path.GetFileNameWithoutExtension)
                        .SelectMany(Process.GetProcessesByName)
                        .FirstOrDefault(p => wowPaths.Any(path => path.Equals(p.MainModule.FileName, StringComparison.OrdinalIgnoreCase)));
                };
                #endregion

                // These defaults are used when the patch server cannot be reached or returns no
                // usable record; the default manifest name is also the name of the resource
                // embedded in the program.
                var cdn = @"http://cdn.game-realm.example/18414.direct/";
                var defaultManifest = @"wow-18414-A2AAAC6E7BB66AF6FB26EB05A6792871.mfil";
                var manifest = defaultManifest;

                // Runs when no client was found: a target folder is chosen, the user confirms, and
                // the bootstrap zip is extracted. Any exception on this path prints a fallback
                // message and ends the program.
                if (baseDir == null)
                {
                    baseDir = Environment.CurrentDirectory;
                    try
                    {
                        var thisFile = Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);
                        // The working directory is used as is only if it has no "Temp" or
                        // "Downloads" in its path and holds nothing but this program; otherwise
                        // the user is asked for a folder.
                        if (baseDir.IndexOf("Temp", StringComparison.OrdinalIgnoreCase) != -1
                            || baseDir.IndexOf("Downloads", StringComparison.OrdinalIgnoreCase) != -1
                            || Directory.EnumerateDirectories(baseDir).Any()
                            || Directory.EnumerateFiles(baseDir)
                                        .Any(f => !Path.GetFullPath(f)
                                                       .Equals(thisFile, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Checked before the dialog opens, so a Ctrl+C pressed during the
                            // earlier checks does not show the folder dialog.
                            if (cancel)
                                return;
                            #region GUI: Folder Selection
                            try
                            {
                                // Lists every special folder (desktop, documents, program files
                                // and so on), so that choosing one of them gets a game subfolder
                                // instead of filling the special folder itself. Folders that
                                // cannot be resolved are skipped.
                                var unsafePaths = new List<string>();
                                foreach (Environment.SpecialFolder path in Enum.GetValues(typeof(Environment.SpecialFolder)))
                                    try
                                    {
                                        unsafePaths.Add(Environment.GetFolderPath(path, Environment.SpecialFolderOption.DoNotVerify));
                                    }
                                    catch
                                    {
                                    }
                                // Shows the dialog until a target is settled; only Cancel in the
                                // "not empty" message box loops back and opens the dialog again.
                                while (true)
                                {
                                    using (var dialog = new FolderBrowserDialog())
                                    {
                                        dialog.Description = "Please select the folder to download the game to.";
                                        dialog.SelectedPath = baseDir;
                                        dialog.ShowNewFolderButton = true;
                                        var dialogResult = dialog.ShowDialog(ConsoleWindow.Instance);

                                        // Closing or cancelling the dialog installs into a
                                        // versioned subfolder of the current folder. A drive root
                                        // (no parent) or a special folder also gets the subfolder.
                                        // A non-empty folder (other than this program) triggers
                                        // the Yes/No/Cancel question; an empty folder is used
                                        // directly.
                                        if (dialogResult != DialogResult.OK)
                                            baseDir = Path.Combine(baseDir, "World of Warcraft 5.4.8");
                                        else if (new DirectoryInfo(dialog.SelectedPath).Parent == null
                                                 || unsafePaths.Any(f => f.Equals(dialog.SelectedPath, StringComparison.OrdinalIgnoreCase)))
                                            baseDir = Path.Combine(dialog.SelectedPath, "World of Warcraft 5.4.8");
                                        else if (Directory.EnumerateDirectories(dialog.SelectedPath).Any()
                                                 || Directory.EnumerateFiles(dialog.SelectedPath)
                                                             .Any(
                                                                 f => !Path.GetFullPath(f)
                                                                           .Equals(thisFile, StringComparison.OrdinalIgnoreCase)))
                                            switch (MessageBox.Show(ConsoleWindow.Instance,
                                                                    "The folder you selected is not empty. Do you want to create the game folder in the specified location and install the game inside?",
                                                                    "Game download location", MessageBoxButtons.YesNoCancel))
                                            {
                                                // Yes puts the game in a new versioned subfolder of
                                                // the selected folder.
                                                case DialogResult.Yes:
                                                    baseDir = Path.Combine(dialog.SelectedPath, "World of Warcraft 5.4.8");
                                                    break;
                                                // No installs straight into the selected non-empty
                                                // folder, next to whatever it already holds.
                                                case DialogResult.No:
                                                    baseDir = dialog.SelectedPath;
                                                    break;
                                                // In a switch, continue refers to the enclosing
                                                // while loop, so Cancel disposes the dialog and
                                                // shows a new one.
                                                default:
                                                    continue;
                                            }
                                        else
                                            baseDir = dialog.SelectedPath;
                                    }
                                    // Reached after every choice except the message box's Cancel,
                                    // which ends the selection loop.
                                    break;
                                }
                            }
                            catch
                            {
                                // If the dialog or message box throws, for example in an
                                // environment with no desktop, the program falls back to a
                                // versioned subfolder instead of stopping.
                                baseDir = Path.Combine(baseDir, "World of Warcraft 5.4.8");
                            }
                            #endregion
                        }

                        // Confirmation comes after the folder choice so the prompt shows the final
                        // path; nothing is created on disk until Enter is pressed.
                        if(!reqConfirm())
                            return;

                        Directory.CreateDirectory(baseDir);

                        #region Downloading the client
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine("Downloading the client...");
                        Console.ForegroundColor = ConsoleColor.White;
                        // The zip is read straight from the response stream, without a temporary
                        // file.
                        using (var gameDownload = getHttpResponse("https://www.client-files.example/files/WoW548_mini.zip", r => { }))
                        using (var rs = gameDownload.GetResponseStream())
                        using (var archive = new ZipArchive(rs))
                        {
                            foreach (var entry in archive.Entries)
                            {
                                if (cancel)
                                    return;
                                var rawFileName = entry.FullName;
                                // Entries that end in '/' are folder entries; the folders are
                                // created on demand before each file is extracted.
                                if (rawFileName.EndsWith("/")) continue;
                                var entryFile = Path.Combine(baseDir, rawFileName);
                                var entryFileAbs = Path.GetFullPath(entryFile);
                                var baseDirAbs = Path.GetFullPath(baseDir);
                                // Entries whose full path does not lie under the game folder are
                                // skipped. So are files that already exist with the entry's
                                // uncompressed length, which lets a rerun after a cancel skip
                                // files that are already done.
                                if (!entryFileAbs.StartsWith(baseDirAbs + Path.DirectorySeparatorChar) ||
                                    (File.Exists(entryFile) && new FileInfo(entryFile).Length == entry.Length)) continue;
                                Console.Write("Extracting file ");
                                Console.ForegroundColor = ConsoleColor.Cyan;
                                Console.WriteLine(rawFileName + "...");
                                Console.ForegroundColor = ConsoleColor.White;
                                Directory.CreateDirectory(Path.GetDirectoryName(entryFile));
                                // Overwrite is needed because a file that exists with the wrong
                                // length is replaced.
                                entry.ExtractToFile(entryFile, true);
                            }
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        // The fallback message shows only the host name of the bootstrap address,
                        // not the full path, and the error text follows on the next line.
                        Console.WriteLine("It was not possible to fully download the Mists of Pandaria client. Please download it from our website at {0} and run the downloader in the directory where Wow.exe or Wow-64.exe is located.", new Uri("https://www.client-files.example/files/WoW548_mini.zip").Host);
                        Console.WriteLine("Error reason: {0}", ex.Message);
                        return;
                    }
                }
                else if (!reqConfirm())
                    return;

                // Both paths meet here with baseDir set; a running client from that folder stops
                // the program before any file from the content server is touched.
                var wow = findWowProcess();
                if (wow != null)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("You have to close {0} (PID {1}) before running the downloader!", wow.ProcessName, wow.Id);
                    return;
                }

                if (cancel)
                    return;
                // All later relative paths (Config.wtf, manifest names, lock files) resolve
                // against the game folder because of this change, so it must come before them.
                Environment.CurrentDirectory = baseDir;

                #region Downloading the CDN record
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("Downloading CDN records..");
                Console.ForegroundColor = ConsoleColor.White;
                // enUS is used when there is no Config.wtf or when the file has no locale line.
                var locale = "enUS";
                if (File.Exists("WTF/Config.wtf"))
                {
                    // Takes the last matching 'SET locale "xxXX"' line, so a later setting
                    // overrides an earlier one, as it does when the client reads the file.
                    var localeMatch = (from line in File.ReadLines("WTF/Config.wtf")
                                       select Regex.Match(line, "^SET locale \"([^\"]+)\"$", RegexOptions.IgnoreCase)
                                       into m
                                       where m.Success
                                       select m).LastOrDefault();
                    if (localeMatch != null)
                        locale = localeMatch.Groups[1].Value;
                    // Appends a realmlist line only when no existing line points to one of the two
                    // allowed login hosts (login, login1, login2 and so on); any write error, such
                    // as a locked file, is ignored.
                    if (!File.ReadLines("WTF/Config.wtf")
                             .Any(l => Regex.IsMatch(l,
                                                     "^SET realmlist \"login\\d*\\.(?:legacy-realm|game-realm)\\.example\"$",
                                                     RegexOptions.IgnoreCase)))
                    {
                        try
                        {
                            // FileShare.None keeps other writers out during the append; the
                            // leading WriteLine makes sure the new setting starts on a line of its
                            // own.
                            using (var fs = File.Open("WTF/Config.wtf", FileMode.Append, FileAccess.Write, FileShare.None))
                            using (var writer = new StreamWriter(fs))
                            {
                                writer.WriteLine();
                                writer.WriteLine("SET realmlist \"login.game-realm.example\"");
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                if (cancel)
                    return;
                DebugWrite("Downloading patch content for locale " + locale);
                // The locale is wrapped in XText, whose string form escapes XML special
                // characters, so a locale taken from the config file cannot break the request
                // body.
                var patchRecord = String.Format(@"<version program=""WoW""><record program=""Bnet"" component=""Win"" version =""1"" /><record program=""WoW"" component=""{0}"" version=""4"" /></version>", new XText(locale));
                byte[] patchBytes = Encoding.UTF8.GetBytes(patchRecord);
                // The HTTP endpoint is tried first and the HTTPS one only if the first throws; the
                // loop breaks after the first attempt that does not throw, even when it returns no
                // usable record.
                foreach (var patchUrl in new[] { "http://game-realm.example/mop/patch", "https://game-realm.example/mop/patch" })
                {
                    try
                    {
                        // Sends the record body as a POST; ContentLength must be set before
                        // GetRequestStream, and the stream is closed before the response is read.
                        using (var recRs = getHttpResponse(patchUrl,
                                                           patchRequest => { patchRequest.Method = "POST";
                                                                             patchRequest.ContentType = "text/html";
                                                                             patchRequest.ContentLength = patchBytes.Length;
                                                                             using (var s = patchRequest.GetRequestStream())
                                                                             {
                                                                                 s.Write(patchBytes, 0, patchBytes.Length);
                                                                             }
                                                           }).GetResponseStream())
                            if (XDocument.Load(recRs).Descendants("record")
                                         .FirstOrDefault(
                                             rec => "WoW".Equals(rec.Attribute("program")?.Value, StringComparison.OrdinalIgnoreCase)
                                                    && locale.Equals(rec.Attribute("component")?.Value, StringComparison.OrdinalIgnoreCase)) is var record
                                && record != null
                                && record.Value.Trim().Split(';') is var recordParts
                                && recordParts.Length >= 4
                                && $"wow-{recordParts[3]}-{recordParts[2]}.mfil" is var recordManifest)
                            {
                                // The record value is split on ';'. Part 0 is the address of a
                                // server list, and parts 3 and 2 form the manifest name; for
                                // example "u;x;HASH;18414" gives wow-18414-HASH.mfil.
                                manifest = recordManifest;
                                var cdnUrl = recordParts[0];
                                // When the record came over HTTPS, the server-list address is also
                                // switched to HTTPS on the default port through combineUri.
                                if(patchUrl.StartsWith("https:"))
                                    cdnUrl = combineUri(cdnUrl, @"https://");
                                // Only the server entry with id "twinwind" replaces the default
                                // content host; if there is no such entry, the default host stays
                                // while the new manifest name is still used.
                                using (var cdnRs = getHttpResponse(cdnUrl, r => { }).GetResponseStream())
                                    if (XDocument.Load(cdnRs).Descendants("server").FirstOrDefault(e => "twinwind".Equals(e.Attribute("id")?.Value, StringComparison.OrdinalIgnoreCase)) is var cdnDescr
                                        && cdnDescr != null)
                                        cdn = cdnDescr.Attribute("url").Value;
                            }
                        // If the response lacks a matching record or has fewer than four parts,
                        // the defaults are kept and the loop still ends here.
                        break;
                    }
                    catch (Exception ex) when (!Debugger.IsAttached)
                    {
                        // Shown for each endpoint that fails; when both fail, the built-in content
                        // host and manifest are used.
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("Cannot contact the patch server: {0}", ex.Message);
                        Console.ForegroundColor = ConsoleColor.White;
                    }
                }
                #endregion

                if (cancel)
                    return;
                #region Downloading the manifest
                DebugWrite("Downloading manifest for " + manifest);
                // Both are kept outside the inner try so the final block can dispose them
                // whichever way the manifest was obtained.
                HttpWebResponse manifestDownload = null;
                Stream manifestReader = null;
                try
                {
                    try
                    {
                        // The manifest name is added to the host URL as plain text, so the host
                        // URL must end with a slash.
                        manifestDownload = getHttpResponse(cdn + manifest, r => { });
                        manifestReader = manifestDownload.GetResponseStream();
                    }
                    catch (Exception ex) when (!Debugger.IsAttached)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("Cannot download the manifest from the CDN: {0}", ex.Message);
                        Console.ForegroundColor = ConsoleColor.White;
                        // The embedded copy is always the default manifest, even when the patch
                        // server named another one. A missing resource gives null here, and the
                        // StreamReader below throws, which ends the run with an error.
                        manifestReader = Assembly.GetExecutingAssembly().GetManifestResourceStream("GalsaNia." + defaultManifest);
                    }

                    var manifestStream = new StreamReader(manifestReader);

                    #endregion
                    #region Actually downloading the client
                    // Manifest state for the record read so far. relativeName comes from the
                    // 'file=' line and is the content-server path, lastName is the local path, and
                    // lastSize and lastTags are the size and tags. A record is downloaded only
                    // when the next 'file=' line or the end of the manifest is reached.
                    string relativeName = null;
                    string lastName = null;
                    long? lastSize = null;
                    var lastTags = new List<string>();
                    if (cancel)
                        return;
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("Downloading files from the CDN...");
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Do not launch the game during downloading!");
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("The downloader can be safely closed by pressing Ctrl+C.");
                    Console.ForegroundColor = ConsoleColor.White;
                    // Each pass reads one manifest line. A 'file=' line or the end of the stream
                    // first processes the pending record and then starts a new one; the other
                    // lines fill in the pending record's fields.
                    while (true)
                    {
                        if (cancel)
                            return;

                        var line = manifestStream.ReadLine();
                        Match m = null;
                        // m is assigned only when there is a line, so at the end of the stream m
                        // stays null and the final block sets relativeName to null.
                        var preparedToDownload = line == null || (m = Regex.Match(line, @"^file=(.+)$")).Success;
                        #region Download the file
                        if (preparedToDownload)
                            try
                            {
                                // No record is pending before the first 'file=' line, and none
                                // after the end, so neither case downloads anything.
                                if (relativeName != null)
                                {
                                    var launchedWow = findWowProcess();
                                    if (launchedWow != null)
                                        throw new Exception($"{launchedWow.ProcessName} (PID {launchedWow.Id}) was launched!");

                                    // Only files ending in .mpq with a positive size are
                                    // downloaded. A null size fails the lifted "> 0" comparison,
                                    // so such records are skipped; the final block still resets
                                    // the state.
                                    if (lastName == null
                                        || !Path.GetExtension(lastName).Equals(".mpq", StringComparison.OrdinalIgnoreCase)
                                        || !(lastSize > 0))
                                        continue;
                                    // Any relative name with a subfolder directly under Data is
                                    // skipped unless that subfolder equals the chosen locale; for
                                    // example "Data/deDE/x.mpq" is skipped for enUS.
                                    var mLocale = Regex.Match(relativeName, @"^Data/([^/]+)/", RegexOptions.IgnoreCase);
                                    if (mLocale != null && mLocale.Success
                                        && !locale.Equals(mLocale.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                                        continue;
                                    var downloadNotified = false;
                                    // Prints the file header once per record and returns true only
                                    // on that first call, so the "Continuing download" line
                                    // appears only when no header was printed before it.
                                    Func<bool> notifyDownload = () =>
                                                                {
                                                                    if (!downloadNotified)
                                                                    {
                                                                        Console.Write("Downloading file ");
                                                                        Console.ForegroundColor = ConsoleColor.Cyan;
                                                                        Console.Write(lastName + "...");
                                                                        if (lastSize != null)
                                                                        {
                                                                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                                                                            Console.Write(@" ({0} MiB)", (lastSize / 1024) / 1024);
                                                                        }

                                                                        if (lastTags.Count > 0)
                                                                        {
                                                                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                                                                            Console.WriteLine(" (" + string.Join(", ", lastTags) + ")");
                                                                        }
                                                                        else
                                                                            Console.WriteLine();
                                                                        Console.ForegroundColor = ConsoleColor.White;
                                                                        downloadNotified = true;
                                                                        return true;
                                                                    }
                                                                    return false;
                                                                };
                                    // lastName is resolved against the working directory set to
                                    // baseDir earlier, and names that fall outside the game folder
                                    // are skipped.
                                    var lastNameAbs = Path.GetFullPath(lastName);
                                    var gameDirAbs = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                                    if (!lastNameAbs.StartsWith(gameDirAbs + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                        continue;
                                    // A lock file next to the target counts as the game using it;
                                    // the run stops with an error instead of writing the file.
                                    var lockFile = lastName + ".lock";

                                    if (File.Exists(lockFile))
                                    {
                                        notifyDownload();
                                        throw new Exception("The file is being used by the game! Please stop the game or delete " + Path.GetFileName(lockFile) + " before running the downloader.");
                                    }

                                    Directory.CreateDirectory(Path.GetDirectoryName(lastName));

                                    // lastSize cannot be null here because of the earlier size
                                    // check; the zero default only unwraps it.
                                    var lastSizeValue = lastSize ?? 0;
                                    long downloadOffset;

                                    var fileInfo = new FileInfo(lastName);

                                    if (fileInfo.Exists)
                                    {
                                        // Read-only files are left as they are and are not counted
                                        // as errors.
                                        if ((fileInfo.Attributes & FileAttributes.ReadOnly) != 0)
                                        {
                                            notifyDownload();
                                            Console.ForegroundColor = ConsoleColor.Yellow;
                                            Console.WriteLine("The file is set as read-only! Skipping...");
                                            Console.ForegroundColor = ConsoleColor.White;
                                            continue;
                                        }
                                        // Because && binds tighter than ||, this holds for a
                                        // sparse file of any wrong size, or for any file longer
                                        // than the record's size. Both mean the file carries extra
                                        // data after the content that tells how much was written.
                                        if ((fileInfo.Attributes & FileAttributes.SparseFile) != 0
                                            && fileInfo.Length != lastSizeValue
                                            || fileInfo.Length > lastSizeValue)
                                        {
                                            // The file was likely not pre-allocated and contains bad data
                                            // let's count how much of it is really downloaded
                                            var sectorCount = (lastSizeValue + 128 * 1024 - 1) / (128 * 1024);
                                            // The expected layout is the content, then one byte
                                            // per 128 KiB sector, then 24 more bytes. For example,
                                            // 300 KiB of content gives sectorCount
                                            // (307200+131071)/131072 = 3, so the expected length
                                            // is 307200+3+24 = 307227. Any other length means a
                                            // full redownload.
                                            if (fileInfo.Length != lastSizeValue + sectorCount + 24)
                                            {
                                                notifyDownload();
                                                Console.ForegroundColor = ConsoleColor.Yellow;
                                                Console.WriteLine("The file is present, but has unexpected size or format; redownloading...");
                                                downloadOffset = 0;
                                            }
                                            else
                                            {
                                                using (var fs = fileInfo.Open(FileMode.Open, FileAccess.ReadWrite))
                                                {
                                                    // Reading starts at the first sector byte, just
                                                    // after the content. downloadOffset starts at the
                                                    // full size, so if every sector byte is 255 (sector
                                                    // complete) the loop ends with the file counted as
                                                    // complete.
                                                    fs.Position = lastSizeValue;
                                                    downloadOffset = lastSizeValue;
                                                    // The loop stops at the first sector that is not
                                                    // marked complete.
                                                    for (long i = 0; i < sectorCount; i++)
                                                    {
                                                        var b = fs.ReadByte();
                                                        if (b == 255)
                                                            continue;
                                                        // For an incomplete sector, the offset is the start
                                                        // of that sector plus 16 KiB for each consecutive
                                                        // set low bit. For example, a byte of 0x07 at i=1
                                                        // gives 131072 + 3*16384 = 180224. A byte of -1 (end
                                                        // of stream) or 0 adds nothing.
                                                        downloadOffset = i * 128 * 1024;
                                                        if (b != -1 && b != 0)
                                                            for (; (b & 1) != 0; b >>= 1)
                                                                downloadOffset += 16 * 1024;
                                                        // An offset of 0 means nothing usable was written,
                                                        // and the file is deleted below; an offset at or
                                                        // past the size needs no cut.
                                                        if (downloadOffset == 0 || downloadOffset >= lastSizeValue)
                                                            break;
                                                        // Cutting at the first missing block removes that
                                                        // block and everything after it, including the
                                                        // sector bytes, so the append below continues the
                                                        // content exactly at downloadOffset.
                                                        fs.SetLength(downloadOffset);
                                                        break;
                                                    }
                                                }
                                            }
                                            // Also reached after the unexpected-layout message, so
                                            // the file is recreated from scratch by the append
                                            // below.
                                            if (downloadOffset == 0)
                                                fileInfo.Delete();
                                        }
                                        else
                                            downloadOffset = fileInfo.Length;
                                    }
                                    else
                                        downloadOffset = 0;
                                    // For a plain file, its length is taken as the bytes already
                                    // downloaded; one of exactly the manifest size is skipped
                                    // here.
                                    if (downloadOffset >= lastSizeValue)
                                    {
                                        notifyDownload();
                                        Console.ForegroundColor = ConsoleColor.Yellow;
                                        Console.WriteLine("The file is fully downloaded already, skipping.");
                                        Console.ForegroundColor = ConsoleColor.White;
                                        continue;
                                    }
                                    // The content-server path from the 'file=' line is downloaded,
                                    // while the local name from the 'name=' line is written.
                                    var cdnFile = cdn + relativeName;
                                    try
                                    {
                                        using (var response = getHttpResponse(cdnFile,
                                                                              fileRequest =>
                                                                              {
                                                                                  // A byte range from downloadOffset is requested only
                                                                                  // when part of the file exists; a fresh download
                                                                                  // asks for the whole file.
                                                                                  if (downloadOffset > 0)
                                                                                  {
                                                                                      if(notifyDownload())
                                                                                          Console.WriteLine(@"Continuing download at {0:P}...",
                                                                                                      (double)downloadOffset / lastSizeValue);
                                                                                      // The server is expected to honor the range; the
                                                                                      // data is appended to the existing file as received.
                                                                                      fileRequest.AddRange(downloadOffset);
                                                                                  }
                                                                              }))
                                        using (var readStream = response.GetResponseStream())
                                        using (var f = fileInfo.Open(FileMode.Append, FileAccess.Write))
                                        {
                                            var buffer = new byte[4096];

                                            notifyDownload();
                                            Console.ForegroundColor = ConsoleColor.Green;
                                            int read;
                                            // Data is written in 4 KiB chunks and cancel is
                                            // checked around each one. A Ctrl+C leaves a file with
                                            // only whole chunks written, and its length is the
                                            // resume offset next time.
                                            while ((read = readStream.Read(buffer, 0, buffer.Length)) != 0)
                                            {
                                                if (cancel)
                                                    return;
                                                f.Write(buffer, 0, read);
                                                downloadOffset += read;
                                                if (cancel)
                                                    return;
                                                // The carriage return redraws the percentage on the
                                                // same line, for example 52428800 of 104857600 bytes
                                                // shows as "50.00 %".
                                                Console.Write("\r{0:P}", (double)downloadOffset / lastSizeValue);
                                                if (cancel)
                                                    return;
                                            }

                                            Console.ForegroundColor = ConsoleColor.White;
                                            Console.WriteLine();
                                            Console.WriteLine("Downloaded!");
                                        }
                                    }
                                    catch (WebException ex) when (ex.Response as HttpWebResponse is var r
                                                                  && r != null
                                                                  && r.StatusCode == HttpStatusCode.NotFound)
                                    {
                                        // A 404 from the content server skips only this file;
                                        // since this happens inside the setup call, any file
                                        // created or cut earlier stays as it is.
                                        DebugWrite("This file is not present in the CDN, skipping.");
                                    }
                                    catch
                                    {
                                        // Any other failure prints the file header for context and
                                        // then ends the whole run through the outer handler, which
                                        // prints the error.
                                        notifyDownload();
                                        throw;
                                    }
                                }
                                // Only reached at the end of the stream, after the last record has
                                // been handled.
                                if (line == null)
                                    break;
                            }
                            finally
                            {
                                // Runs after every pass, including passes ended by 'continue', so
                                // each skip clears the record's fields and opens the next one with
                                // the new 'file=' path (or null at the end).
                                relativeName = m?.Groups[1].Value;
                                lastName = null;
                                lastSize = null;
                                lastTags.Clear();
                            }
                        #endregion
                        #region Parse manifest line
                        // A 'file=' line matches none of these patterns and falls through; only
                        // lines that start with a tab set fields of the pending record.
                        var nameM = Regex.Match(line, @"^\tname=(.+)$");
                        if (nameM.Success)
                        {
                            lastName = nameM.Groups[1].Value;
                            continue;
                        }
                        var sizeM = Regex.Match(line, @"^\tsize=(\d+)$");
                        if (sizeM.Success)
                        {
                            // The pattern allows only digits, so Parse fails only when the number
                            // is too large for a long, which ends the run through the outer
                            // handler.
                            lastSize = long.Parse(sizeM.Groups[1].Value);
                            continue;
                        }
                        var tagM = Regex.Match(line, @"^\ttag=(.+)$");
                        if (tagM.Success)
                            lastTags.Add(tagM.Groups[1].Value.Trim());
                        #endregion
                    }
                    Console.WriteLine("All done!");
                    #endregion
                }
                finally
                {
                    // The reader is disposed before the response that owns it; either one can be
                    // null when the manifest was never opened.
                    manifestReader?.Dispose();
                    manifestDownload?.Dispose();
                }
            }
            catch (Exception ex) when (!Debugger.IsAttached)
            {
                // In the debugger the exception is not caught, so it reaches the debugger;
                // otherwise only the message is shown, with the full trace under --debug.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine();
                Console.WriteLine("Error: " + ex.Message);
                DebugWrite(ex.ToString());
            }
            finally
            {
                // After a Ctrl+C the cancel handler has already restored the colors and paused, so
                // the sound, the flash and the key prompt are skipped.
                if (!cancel)
                {
                    Console.BackgroundColor = oldBg;
                    Console.ForegroundColor = oldFg;
                    Console.CancelKeyPress -= cancelHandler;
                    try
                    {
                        // If the system sound cannot play, a console beep is used instead.
                        SystemSounds.Asterisk.Play();
                    }
                    catch
                    {
                        Console.Beep();
                    }
                    try
                    {
                        // Flashing is cosmetic, so any failure of the native call is ignored.
                        FlashWindow(Process.GetCurrentProcess().MainWindowHandle, true);
                    }
                    catch { }

                    Console.WriteLine("Press any key to exit the application.");

                    // Waits for a key so the console window stays open long enough to read the
                    // result.
                    Console.ReadKey(true);
                }
            }
        }
    }
}
