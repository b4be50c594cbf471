/*
 * Runs one transcription request as a child process, driven by a JSON request file and reporting
 * back through one JSON object per line on standard output. Main validates the request and claims
 * a private job directory. It converts the input to audio and checks that the audio holds real
 * signal. It then makes sure a verified runtime is installed and runs the recognizer under a
 * shared lock. Finally it cleans the text and moves it to a free output name. A timer thread,
 * together with the static Cancelled flag, the cancel file and the job object, stops all work when
 * cancellation is requested or the parent process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using TextResources;

namespace Records
{
    internal static class Bootstrapper
    {
        private const int ERROR_ALREADY_EXISTS = 183;
        private const uint SYNCHRONIZE = 0x00100000;
        /// <summary>
        /// Result of WaitForSingleObject when the handle is still unsignalled, meaning the parent
        /// process is still running.
        /// </summary>
        private const uint WAIT_TIMEOUT = 0x00000102;

        /// <summary>
        /// One shared serializer is used for the request, the embedded manifest and every emitted
        /// event.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Serializes writes from the main thread, the timer callback and the child-process output
        /// handlers so that JSON lines never interleave.
        /// </summary>
        private static readonly object OutputLock = new object();
        /// <summary>
        /// Written by the timer thread in PollParentExit and read on the main thread, so it is
        /// volatile; once set it is never cleared.
        /// </summary>
        private static volatile bool Cancelled;
        /// <summary>
        /// Cancellation marker file: its existence alone requests cancellation, and it is checked
        /// in ThrowIfCancelled, RunProcess and PollParentExit.
        /// </summary>
        private static string CancelPath;
        private static string JobDirectory;
        /// <summary>
        /// True only after this run itself created JobDirectory, so the cleanup in Main's finally
        /// never deletes a directory that belongs to another run.
        /// </summary>
        private static bool JobDirectoryOwned;
        /// <summary>
        /// The in-flight download, published so that PollParentExit can abort it from the timer
        /// thread; DownloadFile resets it to null when it finishes.
        /// </summary>
        private static HttpWebRequest DownloadRequest;
        /// <summary>
        /// Job object handle, kept for the process lifetime; because the job is set to kill on
        /// close, child processes end when this process's handle goes away.
        /// </summary>
        private static IntPtr Job = IntPtr.Zero;
        private static IntPtr ParentProcess = IntPtr.Zero;
        /// <summary>
        /// Embedded manifest: its id names the runtime state directory, and its entries list the
        /// runtime files with their sizes and hashes.
        /// </summary>
        private static Dictionary<string, object> Manifest;

        /// <summary>
        /// Returns 0 on success, 2 on cancellation and 1 on any failure; every exit path emits a
        /// final event from the finally block.
        /// </summary>
        private static int Main(string[] args)
        {
            // UTF-8 without a byte order mark, so the first JSON line the reader receives has no
            // BOM prefix.
            Console.OutputEncoding = new UTF8Encoding(false);
            int exitCode = 1;
            Timer cancelPoll = null;
            try
            {
                // Expects exactly one argument, an absolute path to the request JSON file.
                if (args.Length != 1 || !Path.IsPathRooted(args[0]))
                    throw new InstallException(StringTable.GetString000(), StringTable.GetString001());
                var request = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[0], Encoding.UTF8));
                Guid requestId;
                // The request id must parse as a Guid, because it names the job directory and the
                // temporary output file.
                if (!Guid.TryParse(GetString(request, StringTable.GetString002()), out requestId))
                    throw new InstallException(StringTable.GetString000(), StringTable.GetString003());
                string inputPath = PathArgument(request, StringTable.GetString004()), outputDirectory = PathArgument(request, StringTable.GetString005());
                string tempDirectory = PathArgument(request, StringTable.GetString006()), scriptDirectory = PathArgument(request, StringTable.GetString007());
                CancelPath = PathArgument(request, StringTable.GetString008());
                // The job directory is checked later too, once its path is known.
                RejectReparsePoints(inputPath); RejectReparsePoints(tempDirectory); RejectReparsePoints(outputDirectory);
                if (!File.Exists(inputPath)) throw new InstallException(StringTable.GetString009(), StringTable.GetString010());
                string baseName = GetString(request, StringTable.GetString011());
                // The base name becomes the output file name, so it must be non-blank, at most 100
                // characters and free of invalid file-name characters, and it must not end with
                // either of two rejected suffixes.
                if (string.IsNullOrWhiteSpace(baseName) || baseName.Length > 100 || baseName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                    || baseName.EndsWith(StringTable.GetString012()) || baseName.EndsWith(StringTable.GetString013()))
                    throw new InstallException(StringTable.GetString000(), StringTable.GetString014());
                // The parent handle must be open before the timer starts, since PollParentExit
                // waits on it from its very first tick.
                ParentProcess = OpenParentProcessHandle();
                // Due time 0 and period 50 ms: the parent-exit and cancel-file check runs at once
                // and then about twenty times a second.
                cancelPoll = new Timer(PollParentExit, null, 0, 50);
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
                // Puts this process in a kill-on-close job so that the converter and recognizer
                // children are not left running if this process dies.
                EnsureSpeechJobObject();
                ThrowIfCancelled();
                using (Stream stream = typeof(Bootstrapper).Assembly.GetManifestResourceStream(StringTable.GetString015()))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) Manifest = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                // The per-request directory sits under two fixed subfolders of the temp root and
                // is named by the formatted request id.
                string jobDirectory = Path.Combine(tempDirectory, StringTable.GetString016(), StringTable.GetString017(), requestId.ToString(StringTable.GetString018()));
                RejectReparsePoints(jobDirectory); EnsureDirectory(Path.GetDirectoryName(jobDirectory));
                // CreateDirectoryW, unlike Directory.CreateDirectory, fails when the directory
                // already exists; a reused request id is therefore rejected instead of sharing
                // another run's files.
                if (!CreateDirectoryW(jobDirectory, IntPtr.Zero))
                {
                    if (Marshal.GetLastWin32Error() == ERROR_ALREADY_EXISTS)
                        throw new InstallException(StringTable.GetString000(), StringTable.GetString019());
                    throw new InstallException(StringTable.GetString020(), StringTable.GetString021());
                }
                // Ownership is recorded only after the create call succeeds, so a failure above
                // leaves nothing for the finally block to delete.
                JobDirectory = jobDirectory;
                JobDirectoryOwned = true;
                Emit(new { type = StringTable.GetString022(), id = GetString(request, StringTable.GetString002()) });
                // Re-checked after creation so that a link swapped in along the path is still
                // caught before any file is written inside it.
                RejectReparsePoints(JobDirectory);
                string converterPath = Path.Combine(new string[] { scriptDirectory, StringTable.GetString023(), StringTable.GetString024(), StringTable.GetString025(), StringTable.GetString026() });
                if (!File.Exists(converterPath))
                    throw new InstallException(StringTable.GetString027(), StringTable.GetString028());
                Progress(StringTable.GetString029(), null, StringTable.GetString030());
                string audioPath = Path.Combine(JobDirectory, StringTable.GetString031());
                // The conversion step runs with recognition false, so its output is not parsed for
                // progress, and a nonzero exit throws.
                RunProcess(converterPath, StringTable.GetString032() + QuoteArgument(inputPath) + StringTable.GetString033() + QuoteArgument(audioPath), false, false);
                // Rejects audio that is missing, malformed or near-silent before the costlier
                // runtime setup and recognition run.
                if (!HasWorkingAudio(audioPath))
                    throw new InstallException(StringTable.GetString034(), StringTable.GetString035());
                // The request may name a runtime source directory; when it does not,
                // EnsurePythonRuntime falls back to the bundle or to downloads.
                string runtimeRoot = EnsurePythonRuntime(tempDirectory, scriptDirectory, GetString(request, StringTable.GetString036()));
                Progress(StringTable.GetString029(), 0d, StringTable.GetString037());
                string outputStem = Path.Combine(JobDirectory, StringTable.GetString038());
                // Uses half the logical processors, clamped to 1..4: 1 or 2 cores give 1 thread, 6
                // give 3, and 16 give 4.
                int threads = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));
                RejectReparsePoints(Path.Combine(tempDirectory, StringTable.GetString016(), StringTable.GetString039()));
                FileStream cacheLock = null;
                // Opening the shared lock file with FileShare.None acts as a cross-process mutex;
                // while another process holds it the open throws IOException, so this loop reports
                // waiting and retries every 100 ms, checking cancellation each time.
                while (cacheLock == null)
                {
                    ThrowIfCancelled();
                    try { cacheLock = new FileStream(Path.Combine(tempDirectory, StringTable.GetString016(), StringTable.GetString039()), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                    catch (IOException) { Progress(StringTable.GetString029(), null, StringTable.GetString040()); Thread.Sleep(100); }
                }
                // The lock is held only while the recognizer runs, so other requests can convert
                // audio in parallel but recognize one at a time.
                using (cacheLock)
                {
                    // VerifyCpuFeatures picks between two recognizer executables in the runtime
                    // folder; the first is used only when the CPU checks and a short trial run
                    // both pass. Passing recognition true lets the output handler turn percentage
                    // lines into progress events.
                    RunProcess(Path.Combine(runtimeRoot, StringTable.GetString041(), VerifyCpuFeatures(Path.Combine(runtimeRoot, StringTable.GetString041(), StringTable.GetString042())) ? StringTable.GetString042() : StringTable.GetString043()),
                        string.Concat(new object[] { StringTable.GetString044(), QuoteArgument(Path.Combine(runtimeRoot, StringTable.GetString045(), StringTable.GetString046())), StringTable.GetString047(), QuoteArgument(audioPath), StringTable.GetString048(), threads, StringTable.GetString049(), QuoteArgument(outputStem) }), true, false);
                }
                ThrowIfCancelled();
                if (!File.Exists(outputStem + StringTable.GetString050())) throw new InstallException(StringTable.GetString051(), StringTable.GetString052());
                // The recognizer writes its result beside outputStem; a missing file counts as a
                // recognition failure, even if the process exited with 0.
                string finalText = File.ReadAllText(outputStem + StringTable.GetString050(), Encoding.UTF8).Trim();
                // Strips matches of a pattern and trims again; if the remaining text then fails
                // the content pattern, it is reported with the same error as silent audio.
                finalText = Regex.Replace(finalText, StringTable.GetString053(), StringTable.GetString054(), RegexOptions.IgnoreCase).Trim();
                if (!Regex.IsMatch(finalText, StringTable.GetString055())) throw new InstallException(StringTable.GetString034(), StringTable.GetString035());
                finalText = ConvertToSimplifiedChinese(finalText) + Environment.NewLine;
                EnsureDirectory(outputDirectory);
                string outputPath = null;
                // A temporary file named by the request id is written first, so that a partial
                // result never appears under the final name.
                string tempOutput = Path.Combine(outputDirectory, StringTable.GetString056() + requestId.ToString(StringTable.GetString057()) + StringTable.GetString058());
                bool writeOwned = false; RejectReparsePoints(tempOutput);
                try
                {
                    // FileMode.CreateNew refuses an existing file, and writeOwned is set only
                    // after the open succeeds, so the finally block deletes only a file this run
                    // created.
                    using (FileStream temporaryOutput = new FileStream(tempOutput, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        writeOwned = true;
                        byte[] outputBytes = new UTF8Encoding(false).GetBytes(finalText);
                        // Flush(true) forces the bytes to disk before the rename makes the file
                        // visible.
                        temporaryOutput.Write(outputBytes, 0, outputBytes.Length); temporaryOutput.Flush(true);
                    }
                    // Tries up to 10000 names: candidate 0 uses the base name with one suffix
                    // string, and later candidates embed the number between two other strings. A
                    // move that fails because the destination exists moves on to the next
                    // candidate; any other IOException propagates.
                    for (int candidate = 0; candidate < 10000; candidate++)
                    {
                        ThrowIfCancelled();
                        string destination = Path.Combine(outputDirectory, baseName + (candidate == 0 ? StringTable.GetString054() : StringTable.GetString059() + candidate + StringTable.GetString060()) + StringTable.GetString050());
                        // File.Move does not overwrite, so an existing result is never replaced;
                        // on success, clearing writeOwned stops the finally block from deleting
                        // the moved file.
                        try { File.Move(tempOutput, destination); writeOwned = false; outputPath = destination; break; }
                        catch (IOException) { if (File.Exists(destination)) continue; throw; }
                    }
                }
                finally { if (writeOwned && File.Exists(tempOutput)) { RejectReparsePoints(tempOutput); File.Delete(tempOutput); } }
                // Reached only when all 10000 candidate names were taken.
                if (outputPath == null) throw new InstallException(StringTable.GetString061(), StringTable.GetString062());
                Emit(new { type = StringTable.GetString063(), path = Path.GetFullPath(outputPath), bytes = new FileInfo(outputPath).Length, message = StringTable.GetString064() });
                exitCode = 0;
            }
            catch (OperationCanceledException)
            {
                Emit(new { type = StringTable.GetString065() });
                exitCode = 2;
            }
            catch (InstallException ex)
            {
                Emit(new { type = StringTable.GetString066(), message = ex.Message, kind = ex.Kind });
            }
            catch (Exception)
            {
                // Other exceptions that occur after cancellation, such as those from an aborted
                // request or a killed child, are reported as cancellation rather than as a generic
                // failure, and their details are not emitted.
                if (Cancelled) { Emit(new { type = StringTable.GetString065() }); exitCode = 2; }
                else Emit(new { type = StringTable.GetString066(), message = StringTable.GetString067(), kind = StringTable.GetString068() });
            }
            finally
            {
                if (cancelPoll != null)
                {
                    // Dispose with a wait handle signals once any timer callback in progress has
                    // finished; waiting on it ensures PollParentExit no longer uses ParentProcess
                    // when the handle is closed just below.
                    ManualResetEvent pollingStopped = new ManualResetEvent(false);
                    try { if (cancelPoll.Dispose(pollingStopped)) pollingStopped.WaitOne(); }
                    finally { pollingStopped.Dispose(); }
                }
                if (ParentProcess != IntPtr.Zero) CloseHandle(ParentProcess);
                // Cleanup errors are swallowed so that the final event and exit code are still
                // produced.
                if (JobDirectoryOwned)
                    try { DeleteTreeWithoutReparsePoints(JobDirectory); }
                    catch { }
                Emit(new { type = StringTable.GetString069() });
            }
            return exitCode;
        }

        /// <summary>
        /// A missing key and a null value both yield the same fallback string; other values,
        /// numbers included, are formatted with the invariant culture.
        /// </summary>
        private static string GetString(Dictionary<string, object> data, string name)
        {
            object value;
            if (!data.TryGetValue(name, out value) || value == null) return StringTable.GetString054();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// The value must match a fixed pattern before it is expanded to a full path; a missing key
        /// yields the fallback string, which then has to pass the same pattern.
        /// </summary>
        private static string PathArgument(Dictionary<string, object> data, string name)
        {
            string value = GetString(data, name);
            if (!Regex.IsMatch(value, StringTable.GetString070())) throw new InstallException(StringTable.GetString000(), StringTable.GetString071());
            return Path.GetFullPath(value);
        }

        /// <summary>
        /// Carries a kind string next to the message; Main emits both in the error event.
        /// </summary>
        private sealed class InstallException : Exception
        {
            public readonly string Kind;
            public InstallException(string kind, string message) : base(message) { Kind = kind; }
        }

        /// <summary>
        /// Walks from the full path up to the root and throws if any existing component is a
        /// reparse point. Components that do not exist yet are skipped, so the check also works for
        /// paths about to be created.
        /// </summary>
        private static void RejectReparsePoints(string target)
        {
            for (string current = Path.GetFullPath(target); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                try
                {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        throw new InstallException(StringTable.GetString020(), StringTable.GetString072());
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
            }
        }

        /// <summary>
        /// Checks before and after creation: the second pass also covers the directories that
        /// CreateDirectory itself just made.
        /// </summary>
        private static void EnsureDirectory(string path)
        {
            RejectReparsePoints(path); Directory.CreateDirectory(path); RejectReparsePoints(path);
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateDirectoryW(string path, IntPtr attributes);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry entry);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inheritHandle, uint processId);
        [DllImport("kernel32.dll")]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll")]
        private static extern bool IsProcessorFeaturePresent(uint feature);
        [DllImport("kernel32.dll")]
        private static extern ulong GetEnabledXStateFeatures();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int LCMapStringEx(string localeName, uint flags, string source, int sourceLength, StringBuilder destination, int destinationLength, IntPtr versionInfo, IntPtr reserved, long sortHandle);

        /// <summary>
        /// Visits every directory and file depth-first and throws on any reparse point before
        /// anything is deleted. A single link anywhere therefore leaves the whole tree in place
        /// instead of letting the recursive delete follow it.
        /// </summary>
        private static void DeleteTreeWithoutReparsePoints(string root)
        {
            Stack<string> directories = new Stack<string>(); directories.Push(root);
            while (directories.Count > 0)
            {
                string current = directories.Pop(); RejectReparsePoints(current);
                foreach (string file in Directory.GetFiles(current)) { RejectReparsePoints(file); }
                foreach (string child in Directory.GetDirectories(current)) { RejectReparsePoints(child); directories.Push(child); }
            }
            Directory.Delete(root, true);
        }
        /// <summary>
        /// Checks both the flag set by the timer and the cancel file directly, so cancellation is
        /// seen even between timer ticks.
        /// </summary>
        private static void ThrowIfCancelled()
        {
            if (Cancelled || (CancelPath != null && File.Exists(CancelPath)))
                throw new OperationCanceledException();
        }
        /// <summary>
        /// Each event is one JSON line, flushed at once so that the reading process sees it without
        /// buffering delay.
        /// </summary>
        private static void Emit(object value)
        {
            lock (OutputLock) { Console.WriteLine(Json.Serialize(value)); Console.Out.Flush(); }
        }
        /// <summary>
        /// A null progress value is serialized as null, which marks the phase as having no
        /// measurable fraction.
        /// </summary>
        private static void Progress(string phase, double? progress, string message)
        {
            Emit(new { type = StringTable.GetString073(), phase = phase, progress = progress, message = message });
        }
        /// <summary>
        /// Hashes in 1 MiB blocks and checks cancellation after each block, so hashing a large file
        /// can be interrupted.
        /// </summary>
        private static string Sha256Hex(string path)
        {
            RejectReparsePoints(path);
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] buffer = new byte[1024 * 1024]; int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) { ThrowIfCancelled(); sha.TransformBlock(buffer, 0, count, null, 0); }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // BitConverter output is uppercase with separators; the replace and the
                // lowercasing turn it into the form the manifest hashes are compared against.
                return BitConverter.ToString(sha.Hash).Replace(StringTable.GetString074(), StringTable.GetString054()).ToLowerInvariant();
            }
        }
        /// <summary>
        /// The manifest's entries value must deserialize to a list whose elements are dictionaries;
        /// callers cast each element in foreach, and any other shape throws.
        /// </summary>
        private static System.Collections.IEnumerable Entries()
        {
            return (System.Collections.IEnumerable)Manifest[StringTable.GetString075()];
        }
        /// <summary>
        /// Returns false at the first entry that is missing or has the wrong size or SHA-256. Entry
        /// paths use forward slashes and are mapped to the platform separator. The runtime
        /// subfolder must also hold only manifest-listed files and no subdirectories, so stray
        /// files invalidate the install.
        /// </summary>
        private static bool VerifyPythonDirectory(string pythonRoot)
        {
            HashSet<string> expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object> entry in Entries())
            {
                string path = Path.Combine(pythonRoot, GetString(entry, StringTable.GetString020()).Replace('/', Path.DirectorySeparatorChar));
                expected.Add(Path.GetFullPath(path));
                if (!File.Exists(path) || new FileInfo(path).Length != Convert.ToInt64(entry[StringTable.GetString076()]) || Sha256Hex(path) != GetString(entry, StringTable.GetString077()))
                    return false;
            }
            string runtime = Path.Combine(pythonRoot, StringTable.GetString041());
            if (Directory.Exists(runtime))
            {
                RejectReparsePoints(runtime);
                foreach (string file in Directory.GetFiles(runtime)) if (!expected.Contains(Path.GetFullPath(file))) return false;
                if (Directory.GetDirectories(runtime).Length != 0) return false;
            }
            return true;
        }
        /// <summary>
        /// Returns a verified runtime directory named by the manifest id under the state root. A
        /// lock file beside it serializes installs across processes. A valid existing install is
        /// reused as is. Otherwise it is deleted and rebuilt from a staged copy, or from bundled
        /// files plus downloads, and verified again before it is returned.
        /// </summary>
        private static string EnsurePythonRuntime(string stateRoot, string bundleRoot, string sourceRoot)
        {
            string stateDirectory = Path.Combine(stateRoot, StringTable.GetString016(), StringTable.GetString078(), GetString(Manifest, StringTable.GetString002()));
            EnsureDirectory(Path.GetDirectoryName(stateDirectory));
            string lockPath = stateDirectory + StringTable.GetString079();
            FileStream ownedLock = null;
            RejectReparsePoints(lockPath);
            Progress(StringTable.GetString080(), null, StringTable.GetString081());
            // Same lock-by-exclusive-open loop as the recognizer lock, retrying every 100 ms until
            // the file can be opened without sharing.
            while (ownedLock == null)
            {
                ThrowIfCancelled();
                try { ownedLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { Thread.Sleep(100); }
            }
            try
            {
                if (VerifyPythonDirectory(stateDirectory)) return stateDirectory;
                // A partial or tampered install is removed whole, because VerifyPythonDirectory
                // would reject extra files left in the runtime folder.
                if (Directory.Exists(stateDirectory)) { ThrowIfCancelled(); DeleteTreeWithoutReparsePoints(stateDirectory); }
                string stagedSource = sourceRoot;
                // Without a source in the request, a directory inside the bundle is tried as the
                // staged copy.
                if (string.IsNullOrEmpty(stagedSource)) stagedSource = Path.Combine(bundleRoot, StringTable.GetString016(), StringTable.GetString078());
                if (!string.IsNullOrEmpty(stagedSource) && Directory.Exists(stagedSource))
                {
                    RejectReparsePoints(stagedSource);
                    // The staged copy is verified in full before anything is copied, so a bad
                    // source never half-populates the state directory.
                    if (!VerifyPythonDirectory(stagedSource)) throw new InstallException(StringTable.GetString082(), StringTable.GetString083());
                    foreach (Dictionary<string, object> entry in Entries())
                    {
                        ThrowIfCancelled();
                        string relative = GetString(entry, StringTable.GetString020()).Replace('/', Path.DirectorySeparatorChar);
                        string destination = Path.Combine(stateDirectory, relative);
                        RejectReparsePoints(destination); EnsureDirectory(Path.GetDirectoryName(destination));
                        File.Copy(Path.Combine(stagedSource, relative), destination, true);
                    }
                }
                else
                {
                    // An explicitly requested source that does not exist is an error; only the
                    // implicit bundle location may fall back to bundled files and downloads.
                    if (!string.IsNullOrEmpty(sourceRoot)) throw new InstallException(StringTable.GetString027(), StringTable.GetString084());
                    foreach (Dictionary<string, object> entry in Entries())
                    {
                        // Only entries whose field equals the given value are taken from a folder
                        // beside the executable, matched by file name alone and checked for size
                        // and hash before copying.
                        if (GetString(entry, StringTable.GetString085()) != StringTable.GetString086()) continue;
                        string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetString086(), Path.GetFileName(GetString(entry, StringTable.GetString020())));
                        RejectReparsePoints(source);
                        if (!File.Exists(source)) throw new InstallException(StringTable.GetString027(), StringTable.GetString087());
                        if (new FileInfo(source).Length != Convert.ToInt64(entry[StringTable.GetString076()]) || Sha256Hex(source) != GetString(entry, StringTable.GetString077()))
                            throw new InstallException(StringTable.GetString082(), StringTable.GetString088());
                        string destination = Path.Combine(stateDirectory, GetString(entry, StringTable.GetString020()).Replace('/', Path.DirectorySeparatorChar));
                        RejectReparsePoints(destination); EnsureDirectory(Path.GetDirectoryName(destination));
                        File.Copy(source, destination, true);
                    }
                    Progress(StringTable.GetString080(), 0d, StringTable.GetString089());
                    // Entries whose path starts with the given prefix are downloaded. A file
                    // already at its destination with the right hash is skipped, so an interrupted
                    // install resumes without fetching it again.
                    foreach (Dictionary<string, object> entry in Entries())
                    {
                        if (!GetString(entry, StringTable.GetString020()).StartsWith(StringTable.GetString090(), StringComparison.Ordinal)) continue;
                        string destination = Path.Combine(stateDirectory, GetString(entry, StringTable.GetString020()).Replace('/', Path.DirectorySeparatorChar));
                        RejectReparsePoints(destination); EnsureDirectory(Path.GetDirectoryName(destination));
                        if (File.Exists(destination) && Sha256Hex(destination) == GetString(entry, StringTable.GetString077())) continue;
                        string downloadPath = Path.Combine(JobDirectory, StringTable.GetString091());
                        long size = Convert.ToInt64(entry[StringTable.GetString076()]);
                        // Each download goes to one scratch file in the job directory and is
                        // verified there before being copied in. With an offset of 0 and a total
                        // of the file's own size, progress restarts at 0 for each file.
                        DownloadFile(GetString(entry, StringTable.GetString092()), downloadPath, size, GetString(entry, StringTable.GetString077()), 0L, size);
                        File.Copy(downloadPath, destination, true);
                    }
                }
                // Final check of the rebuilt directory; it covers every path above, including the
                // staged copy.
                if (!VerifyPythonDirectory(stateDirectory)) throw new InstallException(StringTable.GetString082(), StringTable.GetString093());
                return stateDirectory;
            }
            finally { if (ownedLock != null) ownedLock.Dispose(); }
        }

        /// <summary>
        /// Downloads to destination and enforces the expected size and SHA-256. It paces reading to
        /// about 1 MiB per second and maps network errors to an install error, or to cancellation
        /// when the run was cancelled.
        /// </summary>
        private static void DownloadFile(string url, string destination, long expectedSize, string expectedHash, long progressOffset, long totalBytes)
        {
            ThrowIfCancelled();
            // Sets the process-wide protocol to TLS 1.2 only, which also applies to any later
            // request in this process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url); request.Method = StringTable.GetString094(); request.Timeout = 20000; request.ReadWriteTimeout = 20000;
            // Publishing the request lets PollParentExit call Abort, which ends a blocked read
            // with a WebException.
            request.UserAgent = StringTable.GetString095(); DownloadRequest = request;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // A declared Content-Length must match the expected size; a length of -1 (not
                    // sent) is allowed and checked by counting instead.
                    if (response.StatusCode != HttpStatusCode.OK || (response.ContentLength >= 0 && response.ContentLength != expectedSize)) throw new InstallException(StringTable.GetString082(), StringTable.GetString096());
                    // Starting lastProgress at -1000 makes the first chunk emit a progress event
                    // immediately; after that, events are at least 250 ms apart.
                    byte[] buffer = new byte[65536]; long received = 0; int count; Stopwatch stopwatch = Stopwatch.StartNew(); long lastProgress = -1000;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ThrowIfCancelled(); received += count;
                        // Stops as soon as the body exceeds the expected size instead of
                        // downloading all of it first.
                        if (received > expectedSize) throw new InstallException(StringTable.GetString082(), StringTable.GetString096());
                        output.Write(buffer, 0, count);
                        if (stopwatch.ElapsedMilliseconds - lastProgress >= 250)
                        {
                            Emit(new { type = StringTable.GetString073(), phase = StringTable.GetString080(), progress = (double)(progressOffset + received) / totalBytes, message = StringTable.GetString097(), bytes = progressOffset + received, totalBytes = totalBytes });
                            lastProgress = stopwatch.ElapsedMilliseconds;
                        }
                        // Throttle: after received bytes, it waits until received*1000/1048576 ms
                        // have passed. For example, after 3 MiB it sleeps in 50 ms steps until
                        // 3000 ms have elapsed, which caps the rate at about 1 MiB per second.
                        while ((((received * 1000) / 1048576)) > stopwatch.ElapsedMilliseconds) { ThrowIfCancelled(); Thread.Sleep(50); }
                    }
                    // Catches a body that ended early when no Content-Length was sent.
                    if (received != expectedSize) throw new InstallException(StringTable.GetString082(), StringTable.GetString098());
                }
                if (Sha256Hex(destination) != expectedHash) throw new InstallException(StringTable.GetString082(), StringTable.GetString099());
            }
            catch (WebException)
            {
                // An abort caused by cancellation also surfaces as a WebException; this check
                // turns it into OperationCanceledException instead of a network error.
                ThrowIfCancelled();
                throw new InstallException(StringTable.GetString100(), StringTable.GetString101());
            }
            finally { DownloadRequest = null; }
        }

        /// <summary>
        /// Starts a child with redirected output and waits in 50 ms steps, killing it on
        /// cancellation. When expectSilence is true, the child is killed after 2 seconds and a
        /// nonzero exit returns false instead of throwing. Otherwise a nonzero exit throws, with a
        /// kind that depends on recognition.
        /// </summary>
        private static bool RunProcess(string executable, string arguments, bool recognition, bool expectSilence = false)
        {
            ThrowIfCancelled();
            ProcessStartInfo psi = new ProcessStartInfo(executable, arguments);
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true; psi.WorkingDirectory = Path.GetDirectoryName(executable);
            using (Process child = new Process())
            {
                // One handler serves both output streams. Group 1 of the match is read as a
                // percentage and capped at 0.99, so 100 percent is never reported before the
                // output file has been checked. With recognition false, all output is drained and
                // ignored.
                child.StartInfo = psi; DataReceivedEventHandler outputHandler = delegate(object sender, DataReceivedEventArgs e)
                {
                    if (recognition && e.Data != null)
                    {
                        Match progress = Regex.Match(e.Data, StringTable.GetString135());
                        int payloadPercent;
                        if (progress.Success && int.TryParse(progress.Groups[1].Value, out payloadPercent)) Progress(StringTable.GetString029(), Math.Min(0.99, payloadPercent / 100d), StringTable.GetString037());
                    }
                };
                child.OutputDataReceived += outputHandler; child.ErrorDataReceived += outputHandler;
                child.Start();
                // Lowering the child's priority may fail if it has already exited; that failure is
                // ignored.
                try { child.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                // Both streams are read asynchronously so that a child which fills one pipe cannot
                // block.
                child.BeginOutputReadLine(); child.BeginErrorReadLine();
                Stopwatch runtime = Stopwatch.StartNew();
                while (!child.WaitForExit(50))
                {
                    // File.Exists returns false for a null path, so this check also works when no
                    // cancel path was set.
                    if (Cancelled || File.Exists(CancelPath))
                    {
                        try { child.Kill(); } catch { }
                        child.WaitForExit(1000); throw new OperationCanceledException();
                    }
                    // The trial-run mode: a child that keeps running for 2 seconds counts as a
                    // failure and is killed.
                    if (expectSilence && runtime.ElapsedMilliseconds >= 2000)
                    {
                        try { child.Kill(); } catch { }
                        child.WaitForExit(1000);
                        return false;
                    }
                }
                // The parameterless WaitForExit also waits for the asynchronous output readers to
                // finish after the process exits.
                child.WaitForExit(); ThrowIfCancelled();
                if (child.ExitCode != 0)
                {
                    if (expectSilence) return false;
                    throw new InstallException(recognition ? StringTable.GetString051() : StringTable.GetString102(), recognition ? StringTable.GetString104() : StringTable.GetString103());
                }
                return true;
            }
        }

        /// <summary>
        /// Parses a chunked audio file: a four-character tag, a 32-bit length, a second tag, then
        /// chunks that each start with a four-character id and a little-endian 32-bit size. Samples
        /// in the chosen chunk are read as 16-bit little-endian signed values. At least 1600
        /// samples, a peak above 40 and a mean absolute level above 2 are required, so a
        /// 1000-sample file fails even if it is loud.
        /// </summary>
        private static bool HasWorkingAudio(string path)
        {
            using (FileStream stream = File.OpenRead(path)) using (BinaryReader reader = new BinaryReader(stream))
            {
                if (new string(reader.ReadChars(4)) != StringTable.GetString105()) throw new InstallException(StringTable.GetString102(), StringTable.GetString106());
                reader.ReadUInt32();
                if (new string(reader.ReadChars(4)) != StringTable.GetString107()) throw new InstallException(StringTable.GetString102(), StringTable.GetString108());
                while (stream.Position + 8 <= stream.Length)
                {
                    string id = new string(reader.ReadChars(4)); uint size = reader.ReadUInt32();
                    // A chunk whose declared size runs past the end of the file is treated as
                    // corrupt instead of being read partly.
                    long next = stream.Position + size; if (next > stream.Length) throw new InstallException(StringTable.GetString102(), StringTable.GetString109());
                    if (id == StringTable.GetString110())
                    {
                        byte[] buffer = new byte[65536]; long samples = 0, activeTotal = 0; int peak = 0;
                        while (stream.Position < next)
                        {
                            ThrowIfCancelled(); int n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, next - stream.Position)); if (n == 0) break;
                            // Steps two bytes per sample; a trailing odd byte in a read block is
                            // skipped.
                            for (int i = 0; i + 1 < n; i += 2)
                            {
                                int sample = (short)(buffer[i] | (buffer[i + 1] << 8)); int absolute = Math.Abs(sample);
                                if (absolute > peak) peak = absolute; activeTotal += absolute; samples++;
                            }
                        }
                        // Mean absolute level, for example 3200 samples with a total of 9600 gives
                        // 3.0, which passes; Math.Max guards against division by zero.
                        return samples >= 1600 && peak > 40 && (activeTotal / (double)Math.Max(1, samples)) > 2d;
                    }
                    // Skips to the next chunk, adding one pad byte after odd-sized chunks; if no
                    // matching chunk is found, the result is false.
                    stream.Position = next + size % 2;
                }
                return false;
            }
        }
        /// <summary>
        /// Returns the input unchanged when the text does not match the pattern or when either
        /// native call fails. LCMapStringEx is called twice: first with a null buffer and length 0
        /// to get the required size, then to fill a buffer of that size.
        /// </summary>
        private static string ConvertToSimplifiedChinese(string text)
        {
            if (!Regex.IsMatch(text, StringTable.GetString111())) return text;
            int size = LCMapStringEx(StringTable.GetString112(), 0x02000000, text, text.Length, null, 0, IntPtr.Zero, IntPtr.Zero, 0);
            if (size <= 0) return text;
            StringBuilder converted = new StringBuilder(size);
            if (LCMapStringEx(StringTable.GetString112(), 0x02000000, text, text.Length, converted, size, IntPtr.Zero, IntPtr.Zero, 0) <= 0) return text;
            return converted.ToString();
        }
        /// <summary>
        /// Applies two regex rewrites to the value and wraps it on both sides in the same string
        /// before it is joined into a command line.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return StringTable.GetString113() + Regex.Replace(Regex.Replace(value, StringTable.GetString114(), StringTable.GetString115()), StringTable.GetString116(), StringTable.GetString117()) + StringTable.GetString113();
        }
        /// <summary>
        /// Managed mirrors of native structures; the sequential layout and field order must match
        /// the native definitions, or the sizes passed to the native calls will be wrong.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BasicLimitInfo
        {
            public long PerProcess;
            public long PerJob;
            public uint Flags;
            public UIntPtr Min;
            public UIntPtr Max;
            public uint Active;
            public long Affinity;
            public uint Priority;
            public uint Scheduling;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct IoCounters
        {
            public ulong ReadOps;
            public ulong WriteOps;
            public ulong OtherOps;
            public ulong ReadBytes;
            public ulong WriteBytes;
            public ulong OtherBytes;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct ExtendedLimitInfo
        {
            public BasicLimitInfo Basic;
            public IoCounters Io;
            public UIntPtr ProcessMemory;
            public UIntPtr JobMemory;
            public UIntPtr PeakProcess;
            public UIntPtr PeakJob;
        }
        /// <summary>
        /// Size must be set to the marshaled size of this struct before the first enumeration call;
        /// Exe is a fixed 260-character field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessEntry
        {
            public uint Size;
            public uint Usage;
            public uint Pid;
            public UIntPtr Heap;
            public uint Module;
            public uint Threads;
            public uint ParentPid;
            public int Priority;
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string Exe;
        }
        [DllImport("kernel32.dll")]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimitInfo info, uint length);
        [DllImport("kernel32.dll")]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        /// <summary>
        /// Creates an unnamed job with kill-on-close and puts this process in it; children started
        /// afterwards join the job, so they end with it. Any failing step aborts startup with an
        /// install error.
        /// </summary>
        private static void EnsureSpeechJobObject()
        {
            Job = CreateJobObject(IntPtr.Zero, null);
            ExtendedLimitInfo info = new ExtendedLimitInfo();
            info.Basic.Flags = 0x00002000; // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE.
            if (Job == IntPtr.Zero
                || !SetInformationJobObject(Job, 9, ref info, (uint)Marshal.SizeOf(typeof(ExtendedLimitInfo)))
                || !AssignProcessToJobObject(Job, Process.GetCurrentProcess().Handle))
                throw new InstallException(StringTable.GetString118(), StringTable.GetString119());
        }

        /// <summary>
        /// Both the listed processor features and the required enabled-state bits (mask 6) must be
        /// present, and then a trial run of the executable must exit 0 within 2 seconds. Any error
        /// means false, but cancellation still propagates.
        /// </summary>
        private static bool VerifyCpuFeatures(string executable)
        {
            try
            {
                if (!IsProcessorFeaturePresent(17) || !IsProcessorFeaturePresent(39) || !IsProcessorFeaturePresent(40) || (GetEnabledXStateFeatures() & 6UL) != 6UL)
                    return false;
                return RunProcess(executable, StringTable.GetString120(), false, true);
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }
        /// <summary>
        /// Walks a process snapshot to find this process's entry and read its parent id. It then
        /// opens the parent with SYNCHRONIZE access only, which is enough to wait on it. Not
        /// finding the entry, or failing to open the parent, aborts with an install error.
        /// </summary>
        private static IntPtr OpenParentProcessHandle()
        {
            IntPtr snapshot = CreateToolhelp32Snapshot(0x00000002, 0); uint parent = 0;
            if (snapshot == new IntPtr(-1)) throw new InstallException(StringTable.GetString118(), StringTable.GetString121());
            try
            {
                ProcessEntry entry = new ProcessEntry();
                entry.Size = (uint)Marshal.SizeOf(typeof(ProcessEntry)); bool ok = Process32FirstW(snapshot, ref entry); uint current = (uint)Process.GetCurrentProcess().Id;
                while (ok) { if (entry.Pid == current) { parent = entry.ParentPid; break; } ok = Process32NextW(snapshot, ref entry); }
            }
            finally { CloseHandle(snapshot); }
            if (parent == 0) throw new InstallException(StringTable.GetString118(), StringTable.GetString121());
            IntPtr handle = OpenProcess(SYNCHRONIZE, false, parent);
            if (handle == IntPtr.Zero)
                throw new InstallException(StringTable.GetString118(), StringTable.GetString122());
            return handle;
        }
        /// <summary>
        /// Runs on the timer thread. Any wait result other than a timeout, meaning the parent has
        /// exited or the wait failed, counts as cancellation, as does the cancel file. The running
        /// download is aborted so that a blocked read returns promptly.
        /// </summary>
        private static void PollParentExit(object state)
        {
            if (File.Exists(CancelPath) || WaitForSingleObject(ParentProcess, 0) != WAIT_TIMEOUT)
            {
                Cancelled = true;
                HttpWebRequest request = DownloadRequest; if (request != null) request.Abort();
            }
        }
    }
}
