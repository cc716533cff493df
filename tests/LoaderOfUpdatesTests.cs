/*
 * Tests LoaderOfUpdates against a server folder under a unique temp root, which the loader reaches
 * through a file URI. Serve writes the config file, installs a SynchronizationContext and builds
 * the loader. Put writes a file and returns its MD5 checksum for use in config lines. The class
 * acts as IHost and collects SetText texts under a lock, signalling textSet. Dispose deletes the
 * whole root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Jalmenex.Updater;
using Xunit;

namespace Tests
{
    public sealed class LoaderOfUpdatesTests : IHost, IDisposable
    {
        /// <summary>
        /// A Guid in the folder name gives each test instance its own root.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
        private readonly string server, app, tmp;
        private readonly List<string> texts = new List<string>();
        private readonly ManualResetEvent textSet = new ManualResetEvent(false);

        public LoaderOfUpdatesTests()
        {
            server = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;
            app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
            tmp = Directory.CreateDirectory(Path.Combine(root, "tmp")).FullName;
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        void IHost.SetText(string text)
        {
            // The lock is needed because posted SetText calls can arrive on pool threads while a
            // test reads texts.
            lock (texts)
                texts.Add(text);
            textSet.Set();
        }

        private LoaderOfUpdates Serve(string config)
        {
            File.WriteAllText(Path.Combine(server, Constants.ConfigFileName), config);
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            // The trailing slash makes relative names resolve inside the server folder, and
            // AbsoluteUri turns it into a file URI.
            return new LoaderOfUpdates(new Uri(server + "/").AbsoluteUri, tmp);
        }

        private string Put(string folder, string name, string content)
        {
            File.WriteAllText(Path.Combine(folder, name), content);
            return Hash.ComputeMD5Checksum(Path.Combine(folder, name));
        }

        [Fact]
        public void ExistUpdatesComparesTheListedHash()
        {
            // The config line format is "File: name hash", and the hash here matches app's a.txt.
            var loader = Serve("File: a.txt " + Put(app, "a.txt", "v1"));
            loader.LoadConfigFile(Constants.ConfigFileName);
            Assert.False(loader.ExistUpdates(app));
            // New content changes the checksum, so an update now exists.
            Put(app, "a.txt", "v0");
            Assert.True(loader.ExistUpdates(app));
        }

        [Fact]
        public void RunReplacesChangedFilesDeletesFlaggedAndRejectsBadDownloads()
        {
            Put(app, "a.txt", "old");
            Put(app, "bad.txt", "old");
            Put(app, "gone.txt", "old");
            var loader = Serve("File: a.txt " + Put(server, "a.txt", "new") + "\n"
                + "File: bad.txt " + Put(server, "bad.txt", "whole") + "\n"
                + "File: gone.txt 0 Delete\n");
            // The server copy no longer matches the hash listed for "whole", so the download is
            // rejected and app's bad.txt stays "old".
            Put(server, "bad.txt", "truncated");
            loader.LoadConfigFile(Constants.ConfigFileName);
            IList<Parameter> completed = null;
            var done = new ManualResetEvent(false);
            loader.AllTasksCompleted += (s, e) => { completed = e.List; done.Set(); };

            loader.Run(app, this);

            // The test waits up to 10 seconds for completion and for at least one posted text.
            Assert.True(done.WaitOne(10000) && textSet.WaitOne(10000));
            // The delete entry also counts toward the three completed parameters.
            Assert.Equal(3, completed.Count);
            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(app, "bad.txt")));
            Assert.False(File.Exists(Path.Combine(app, "gone.txt")));
            Assert.Equal("Файл bad.txt загружен не целиком", completed.Single(p => p.Name == "bad.txt").Error);
            Assert.Null(completed.Single(p => p.Name == "a.txt").Error);
            lock (texts)
                Assert.StartsWith("Загружено файлов: ", texts[0]);
        }

        [Fact]
        public void RunCountsEachLoadedFileOnceAndCompletesOnce()
        {
            var config = new System.Text.StringBuilder();
            for (int i = 1; i <= 20; i++)
                config.AppendLine("File: f" + i + ".txt " + Put(server, "f" + i + ".txt", "new " + i));
            var loader = Serve(config.ToString());
            loader.LoadConfigFile(Constants.ConfigFileName);
            int completions = 0;
            loader.AllTasksCompleted += (s, e) => Interlocked.Increment(ref completions);

            loader.Run(app, this);

            // Polls up to about 10 seconds for the completion and 20 texts, then waits 200 ms more
            // so that a late duplicate would be caught.
            for (int i = 0; i < 100 && (completions == 0 || texts.Count < 20); i++)
                Thread.Sleep(100);
            Thread.Sleep(200);
            Assert.Equal(1, completions);
            lock (texts)
                Assert.Equal(20, texts.Distinct().Count());
        }

        [Fact]
        public void LoadConfigFileAsyncCallsBackWhenLoaded()
        {
            var loader = Serve("File: a.txt 0");
            var loaded = new ManualResetEvent(false);
            Exception error = null;
            // The first callback receives errors and the second signals success; both set loaded.
            loader.LoadConfigFileAsync(Constants.ConfigFileName, ex => { error = ex; loaded.Set(); }, () => loaded.Set());
            Assert.True(loaded.WaitOne(10000));
            Assert.Null(error);
            // app has no a.txt, so the listed entry counts as an update, which shows the config
            // was loaded.
            Assert.True(loader.ExistUpdates(app));

            loaded.Reset();
            loader.LoadConfigFileAsync("missing.cfg", ex => { error = ex; loaded.Set(); });
            Assert.True(loaded.WaitOne(10000));
            // A missing file reached through a file URI fails with a WebException, which is passed
            // to the callback.
            Assert.IsType<System.Net.WebException>(error);
        }

        [Fact]
        public void GetExecutableParametersGivesPostExecutableEntries()
        {
            // Extra keys follow the flags after a semicolon, as "; CommandArguments: /quiet".
            var loader = Serve("File: a.txt 0\nFile: setup.exe 0 PostExecutable; CommandArguments: /quiet\n");
            loader.LoadConfigFile(Constants.ConfigFileName);
            var executable = loader.GetExecutableParameters().Single();
            Assert.Equal("setup.exe", executable.Name);
            Assert.Equal("/quiet", executable.CommandArguments);
        }

        [Fact]
        public void UpdateConfigHashesTheFilesOfTheGivenFolder()
        {
            // UpdateConfig hashes the SourceFileName file in the folder, not a.txt. Delete entries
            // keep 0, and every line ends with Environment.NewLine.
            var loader = Serve("File: a.txt 0; SourceFileName: release:b.txt\nFile: c.txt 0 Delete\n");
            loader.LoadConfigFile(Constants.ConfigFileName);
            var hash = Put(app, "release:b.txt", "release");
            Assert.Equal("File: a.txt " + hash + "; SourceFileName: release:b.txt" + Environment.NewLine
                + "File: c.txt 0 Delete" + Environment.NewLine, loader.UpdateConfig(app));
        }

        [Theory]
        [InlineData("File: ", "в файле-источнике отсутствует параметр file, по умолчанию пустая строка")]
        [InlineData("File: a.txt 0; CommandArguments: /quiet",
            "в файле-источнике после выполнения требуется указание ключа CommandArguments, по умолчанию пустая строка")]
        public void MalformedConfigLineEndsInUpdaterException(string line, string message)
        {
            var loader = Serve(line);
            // Each malformed line makes LoadConfigFile throw an UpdaterException with the matching
            // message.
            Assert.Equal(message, Assert.Throws<UpdaterException>(() => loader.LoadConfigFile(Constants.ConfigFileName)).Message);
        }
    }
}
