/*
 * Downloads a remote configuration that lists files and compares each entry with the local copy,
 * either by MD5 hash or by the product private version of a comparison file. Entries that differ
 * are downloaded, replaced or deleted. LoadConfigFile or LoadConfigFileAsync must run first,
 * because ExistUpdates, Run, UpdateConfig and GetExecutableParameters all read the entry list
 * those methods fill. Run downloads each stale file into a temporary folder on a pool thread. A
 * callback then checks the hash and moves the file into place, and once every queued entry is
 * marked done it raises AllTasksCompleted through the captured synchronization context.
 * UpdateConfig works the other way round and builds configuration text from a local folder.
 */
using System;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.Runtime.Remoting.Messaging;
using System.Text;
using Jalmenex.Updater.Properties;

namespace Jalmenex.Updater
{
    /// <summary>
    /// Single-argument delegate; Run uses its BeginInvoke and EndInvoke so that each download runs
    /// asynchronously.
    /// </summary>
    public delegate void MethodInvoker<T>(T parameter);

    public sealed class LoaderOfUpdates
    {
        /// <summary>
        /// Captured once, when the type is initialized; progress text, the completion event and the
        /// async config callbacks are all posted back through it.
        /// </summary>
        private static SynchronizationContext context = SynchronizationContext.Current;
        /// <summary>
        /// Parsed configuration entries; the whole list is replaced only after a load parses
        /// successfully.
        /// </summary>
        private List<Parameter> _parameters;
        private string tmpFolder;
        private string baseAddress;

        private static CultureInfo culture = Thread.CurrentThread.CurrentCulture;

        private System.Resources.ResourceManager managerResources;

        /// <summary>
        /// baseAddress is the root that relative config and file names resolve against; tmpFolder
        /// receives downloads before they are moved into place.
        /// </summary>
        public LoaderOfUpdates(string baseAddress, string tmpFolder)
        {
            _parameters = new List<Parameter>();
            this.baseAddress = baseAddress;
            this.tmpFolder = tmpFolder;
            managerResources=new System.Resources.ResourceManager(typeof(Jalmenex.Updater.Properties.Resources));
            // Sets the culture for localized messages process-wide, not only for this instance.
            Properties.Resources.Culture = Thread.CurrentThread.CurrentCulture;
        }

        /// <summary>
        /// Downloads the configuration synchronously, parses it and rethrows network, I/O and
        /// argument failures as UpdaterException with a localized message; UpdaterException raised
        /// by the parser passes through unchanged.
        /// </summary>
        public void LoadConfigFile(string fileConfig)
        {
            try
            {
                string fileConfigContent;
                using (StreamReader sr = new System.IO.StreamReader(LoadFile(baseAddress, fileConfig)))
                    fileConfigContent = sr.ReadToEnd();
                // Splits on both CR and LF and drops empty pieces, so "a\r\nb" yields "a" and "b"
                // and blank lines vanish.
                string[] lines = fileConfigContent.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                List<Parameter> parameters = new List<Parameter>();
                AnalyserConfigLines.Analysis(lines, parameters);
                // Assigned only after Analysis returns, so when parsing throws, the previous
                // entries stay in place.
                _parameters= parameters;
            }
            catch (System.Net.WebException ex)
            {
                throw new UpdaterException(Jalmenex.Updater.Properties.Resources.String1, ex);
            }
            catch (System.IO.IOException ex)
            {
                throw new UpdaterException(Jalmenex.Updater.Properties.Resources.String2, ex);
            }
            catch (ArgumentException ex)
            {
                throw new UpdaterException(Jalmenex.Updater.Properties.Resources.String1, ex);
            }
        }

        /// <summary>
        /// Загружает файл конфигурации и интерпретирует его содержимое в списках файлов для обновления
        /// </summary>
        public void LoadConfigFileAsync(string fileConfig, Action<Exception> callbackException, ExtensionLibrary.Action callbackSuccessfull = null)
        {
            var parameters = new List<Parameter>();
            try
            {
                // The stream callback runs on the WebClient completion thread, so success and
                // error callbacks are posted back through the captured context.
                LoadFileAsync(baseAddress, fileConfig, delegate(Stream stream)
                {
                    try
                    {
                        string fileConfigContent; //буфер для загрузки файла конфигурации
                        using (StreamReader sr = new System.IO.StreamReader(stream))
                        {
                            fileConfigContent = sr.ReadToEnd();
                        }

                        string[] lines = fileConfigContent.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        AnalyserConfigLines.Analysis(lines, parameters);
                        _parameters = parameters;
                        // The success callback is optional; when it is null the caller learns of
                        // success only through the updated entry list.
                        if (callbackSuccessfull != null)
                            context.Post(e => callbackSuccessfull(), null);
                    }
                    catch (System.IO.IOException ex)
                    {
                        context.Post(e => callbackException(new UpdaterException(Jalmenex.Updater.Properties.Resources.String2, ex)), null);
                    }
                    catch (ArgumentException ex)
                    {
                        context.Post(e => callbackException(new UpdaterException(Jalmenex.Updater.Properties.Resources.String2, ex)), null);
                    }
                }, ex => context.Post(e => callbackException(ex), null));
            }
            catch (System.ArgumentException ex)
            {
                context.Post(e => callbackException(ex), null);
            }
            catch (System.Net.WebException ex)
            {
                context.Post(e => callbackException(ex), null);
            }
        }

        /// <summary>
        /// Builds configuration text from a local folder using the loaded entries, one line per
        /// entry. For example, app.exe with PostExecutable and arguments /s gives "File: app.exe
        /// &lt;md5&gt; PostExecutable; CommandArguments: /s". A missing source file is written with
        /// hash "0".
        /// </summary>
        public string UpdateConfig(string sourcePath)
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (Parameter p in _parameters)
            {
                bool existComparison = !String.IsNullOrEmpty(p.FileComparison);
                // The hashed file is SourceFileName when one is given, and otherwise Name, both
                // resolved against sourcePath.
                string filePath = Path.GetFullPath(Path.Combine(sourcePath, String.IsNullOrEmpty(p.SourceFileName) ? p.Name : p.SourceFileName));
                FileVersionInfo fv;
                try
                {
                    // Version information comes from the comparison file when one is set, and
                    // otherwise from the source file; a missing file throws FileNotFoundException,
                    // which leaves fv null.
                    fv = FileVersionInfo.GetVersionInfo(existComparison ? Path.GetFullPath(Path.Combine(sourcePath, p.FileComparison)) : filePath);
                }
                catch (System.IO.IOException)
                {

                    fv = null;
                }
                stringBuilder.Append("File: " + p.Name + " " + (File.Exists(filePath) ? Hash.ComputeMD5Checksum(filePath) : "0"));
                if (p.Flags != Flags.None)
                    stringBuilder.Append(" " + p.Flags.ToString().Replace(" ", string.Empty));
                if (!String.IsNullOrEmpty(p.CommandArguments))
                    stringBuilder.Append( "; CommandArguments: " + p.CommandArguments);
                if (!String.IsNullOrEmpty(p.FileComparison))
                    stringBuilder.Append("; FileComparison: " + p.FileComparison);
                // Written only when a comparison file is named or a version was set (the default
                // is -1), and then only as the product private part.
                if (fv != null && (existComparison || p.Version >= 0) && !String.IsNullOrEmpty(fv.ProductVersion))
                    stringBuilder.Append("; Version: " + fv.ProductPrivatePart);
                if (!String.IsNullOrEmpty(p.SourceFileName))
                    stringBuilder.Append("; SourceFileName: " + p.SourceFileName);
                stringBuilder.AppendLine();
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Opens a response stream for address relative to baseAddress, with caching disabled and
        /// no credentials sent; the caller owns the returned stream and must dispose it.
        /// </summary>
        private static Stream LoadFile(string baseAddress, string address)
        {
            using (WebClient client = new WebClient())
            {
                client.Proxy = System.Net.WebRequest.DefaultWebProxy;
                client.UseDefaultCredentials = false;
                client.BaseAddress = baseAddress;
                client.Credentials = null;
                client.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                return client.OpenRead(address);
            }
        }

        /// <summary>
        /// Starts a download and returns at once. On completion, a cancelled request does nothing,
        /// an error goes to callbackException wrapped in a WebException, and a successful result
        /// goes to callbackResult. The stream is disposed as soon as callbackResult returns, so the
        /// callback must finish reading before then.
        /// </summary>
        public static void LoadFileAsync(string baseAddress, string address, Action<Stream> callbackResult, Action<Exception> callbackException)
        {
            using (WebClient client = new WebClient())
            {
                client.Proxy = System.Net.WebRequest.DefaultWebProxy;
                client.UseDefaultCredentials = false;
                client.BaseAddress = baseAddress;
                client.Credentials = null;
                client.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                client.OpenReadCompleted += delegate(object sender, OpenReadCompletedEventArgs e)
                {
                    //e.Cancelled==true: Вызовом одного из методов отмены был отменен асинхронный запрос на ресурс.
                    if (e.Cancelled)
                        return;
                    if (e.Error != null)
                    {
                        callbackException(new WebException(Jalmenex.Updater.Properties.Resources.String1, e.Error));
                        return;
                    }
                    if (e.Result != null)
                    {
                        callbackResult(e.Result);
                        e.Result.Dispose();
                    }
                };
                // The address must be a relative URI resolved against BaseAddress; a string that
                // is not one throws here, synchronously, before any callback.
                client.OpenReadAsync(new Uri(address, UriKind.Relative));
            }
        }

        /// <summary>
        /// Returns false when no entries are loaded; otherwise returns true as soon as any entry
        /// needs an update.
        /// </summary>
        public bool ExistUpdates(string sourcePath)
        {
            if (_parameters.Count == 0)
                return false;
            return _parameters.Exists(item => IsNeedUpdate(item, sourcePath));
        }

        /// <summary>
        /// An entry is checked against FileComparison when that is set, and otherwise against Name.
        /// A Delete entry whose file is already gone needs nothing. Without a comparison file, a
        /// case-insensitive hash mismatch means the entry is stale, and so does a missing file,
        /// because it throws FileNotFoundException. With a comparison file, a local private part of
        /// 3 and a Version of 5 mean the entry is stale; the default Version of -1 never triggers
        /// an update. An UpdaterException from hashing (bad path or access denied) skips the entry.
        /// </summary>
        private static bool IsNeedUpdate(Parameter p, string sourcePath)
        {
            string filePath = Path.Combine(sourcePath, String.IsNullOrEmpty(p.FileComparison) ? p.Name : p.FileComparison);
            if ((p.Flags & Flags.Delete) != 0 && !File.Exists(filePath))
                return false;
            try
            {
                if (String.IsNullOrEmpty(p.FileComparison))
                    return !String.Equals(p.Hash, Hash.ComputeMD5Checksum(filePath), StringComparison.OrdinalIgnoreCase);
                FileVersionInfo fv = FileVersionInfo.GetVersionInfo(filePath);
                return fv.ProductPrivatePart < p.Version;
            }
            catch (System.IO.IOException)
            {
                return true;
            }
            catch (UpdaterException)
            {
                return false;
            }

        }


        /// <summary>
        /// Queues every stale entry for download and returns before any download finishes;
        /// completion is reported only through AllTasksCompleted, and the Error of each entry in
        /// the list shows its outcome.
        /// </summary>
        public void Run(string sourcePath, IHost host)
        {
            List<Parameter> listUpdated = new List<Parameter>();
            foreach (Parameter p in _parameters)
            {
                if (IsNeedUpdate(p, sourcePath))
                {
                    listUpdated.Add(p);
                    Trace.WriteLine("Обновить " + p);
                    // Stops the scan at the first stale entry that has BreakIfUpdated. With a, b
                    // (BreakIfUpdated) and c all stale, only a and b are queued.
                    if ((p.Flags & Flags.BreakIfUpdated) != 0)
                        break;
                }

            }
            // With nothing to update, the event fires synchronously on the caller's thread, and
            // the code below then runs over an empty list.
            if (listUpdated.Count == 0)
                FireAllTasksCompleted(listUpdated);
            // Number of successful files, shared by pool-thread callbacks and raised with
            // Interlocked.
            int count = 0;
            // Runs on a pool thread after each download delegate finishes, whether the download
            // succeeded or failed.
            AsyncCallback callback = delegate(IAsyncResult ar)
            {
                AsyncResult result = ar as AsyncResult;
                //Возвращаем то, что передали в аргументе BeginInvoke
                Parameter p = result.AsyncState as Parameter;
                try
                {
                    ((MethodInvoker<Parameter>)result.AsyncDelegate).EndInvoke(ar);
                    // Delete entries skip the hash check because nothing was downloaded for them.
                    if ((p.Flags & Flags.Delete)==0 && !String.Equals(Hash.ComputeMD5Checksum(p.FileLoaded), p.Hash, System.StringComparison.OrdinalIgnoreCase))
                        throw new UpdaterException(string.Format(Jalmenex.Updater.Properties.Resources.String6, p.Name));
                    string file = Path.Combine(sourcePath, p.Name);
                    // Rejects names such as "..\x" that resolve outside sourcePath.
                    if (!IsInsideFolder(sourcePath, file))
                        throw new UpdaterException(string.Format(Jalmenex.Updater.Properties.Resources.String3, p.Name));
                    string dir = Path.GetDirectoryName(file);
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    // The existing target is removed first because File.Move fails when the
                    // destination exists; for a Delete entry, this removal is the whole update.
                    if (File.Exists(file))
                        File.Delete(file);
                    if((p.Flags & Flags.Delete)==0)
                        File.Move(p.FileLoaded, file);
                    int loaded = Interlocked.Increment(ref count);
                    Trace.WriteLine("Файл " + p.Name + " загружен.");
                    // loaded is copied per callback, so each posted message keeps its own count,
                    // for example "2 of 5".
                    context.Post(e => host.SetText(string.Format(Jalmenex.Updater.Properties.Resources.String5, loaded, listUpdated.Count)), null);
                }
                catch (System.Net.WebException)
                {
                    // Failures are stored on the entry instead of being thrown, so one bad file
                    // does not stop the others.
                    p.Error = string.Format(Jalmenex.Updater.Properties.Resources.String3, p.Name);
                }
                catch (System.IO.IOException ex)
                {
                    p.Error = ex.Message;
                }
                catch (UpdaterException ex)
                {
                    p.Error = ex.Message;
                }
                catch (ArgumentException ex)
                {
                    p.Error = ex.Message;
                }
                catch (UnauthorizedAccessException ex)
                {
                    p.Error = ex.Message;
                }
                finally
                {
                    // The finally block runs on both success and failure, so each entry is marked
                    // done once.
                    result.AsyncWaitHandle.Close();
                    bool completed;
                    // Marking and the all-done check share one lock, so only the callback that
                    // marks the last entry sees completed as true, and the event is posted once.
                    lock (listUpdated)
                    {
                        p.IsUpdated = true;
                        completed = !listUpdated.Exists(item => !item.IsUpdated);
                    }
                    if (completed)
                        context.Post(e => FireAllTasksCompleted(listUpdated), null);
                }


            };
            // Runs on a pool thread; Delete entries download nothing.
            MethodInvoker<Parameter> invokeDelegate = delegate(Parameter param)
            {
                if ((param.Flags & Flags.Delete)!=0)
                    return;
                if (!IsInsideFolder(tmpFolder, param.FileLoaded))
                    throw new UpdaterException(string.Format(Jalmenex.Updater.Properties.Resources.String3, param.Name));
                // Copies the response in 4 KB chunks until Read returns 0.
                byte[] buffer = new byte[4096];
                using (Stream stream = File.Create(param.FileLoaded))
                using (Stream urlStream = LoadFile(baseAddress, param.Name))
                {
                    int l;
                    while ((l = urlStream.Read(buffer, 0, buffer.Length)) > 0)
                        stream.Write(buffer, 0, l);
                }
            };
            foreach (var p in listUpdated)
            {
                // The temporary path mirrors Name under tmpFolder. The folder is created only when
                // that path lies inside tmpFolder, and the delegate rejects any path outside it.
                p.FileLoaded = Path.Combine(tmpFolder, p.Name);
                string dir = Path.GetDirectoryName(p.FileLoaded);
                if (IsInsideFolder(tmpFolder, p.FileLoaded) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                //задаем задачу
                //Задаем завершение задачи
                invokeDelegate.BeginInvoke(p, callback, p);
            }
        }
        /// <summary>
        /// Normalizes both paths and compares them case-insensitively by prefix. The root gets a
        /// trailing separator so that "C:\app2\f" does not match base "C:\app". An empty base means
        /// the current directory, and "C:\app\..\x" resolves to "C:\x", which is not inside
        /// "C:\app".
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(String.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void FireAllTasksCompleted(IList<Parameter> list)
        {
            // Copied to a local first, so a handler removed concurrently cannot null the delegate
            // between the check and the call.
            EventHandler<ListEventArgs<Parameter>> handler = allTasksCompleted;
            if (handler != null)
                handler(this, new ListEventArgs<Parameter>(list));
        }

        /// <summary>
        /// Serializes add and remove on the completion event, which Run's callbacks raise from
        /// other threads.
        /// </summary>
        private readonly object lockEvents = new object();
        private EventHandler<ListEventArgs<Parameter>> allTasksCompleted;
        public event EventHandler<ListEventArgs<Parameter>> AllTasksCompleted
        {
            add
            {
                lock (lockEvents)
                    allTasksCompleted += value;
            }
            remove
            {
                lock (lockEvents)
                    allTasksCompleted -= value;
            }
        }

        /// <summary>
        /// Lazily yields the PostExecutable entries from whichever list is current when enumeration
        /// starts.
        /// </summary>
        public IEnumerable<Parameter> GetExecutableParameters()
        {
            foreach (Parameter p in _parameters)
            {

                if ((p.Flags & Flags.PostExecutable) != 0)
                    yield return p;

            }
        }



    }
}
