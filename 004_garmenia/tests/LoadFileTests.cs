/*
 * Runs each test against a LoadFileServer process started on a free loopback port, with a fresh
 * temporary folder whose "store" subfolder is where the server keeps uploaded files and its
 * log.txt. The tests send and fetch files through HelperLib, first synchronously and then
 * asynchronously inside a WinForms message loop. They then read the store folder directly to
 * compare bytes and log lines, and finally kill the server to check the error text. Dispose stops
 * the process and deletes the folder after every test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using garmenia;
using Xunit;

namespace FrameworkTests
{
    /// <summary>File transfer and server logs through HelperLib against the LoadFile stand-in (stubs/LoadFileServer).</summary>
    public class LoadFileTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the random folder name gives every test
        /// its own store and log.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "loadfile-" + Guid.NewGuid().ToString("N"));
        private readonly string _store;
        private readonly Process _server;
        private readonly HelperLib _helper;

        public LoadFileTests()
        {
            // The server writes under this folder, and the assertions read the same paths back
            // from it.
            _store = Path.Combine(_dir, "store");
            Directory.CreateDirectory(_dir);
            // Port 0 lets the OS choose a free port; the listener is stopped right away so the
            // server can bind that number.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The store path is quoted so that a temp path containing spaces still arrives as one
            // argument.
            _server = Process.Start(new ProcessStartInfo("mono", "LoadFileServer.exe " + port + " \"" + _store + "\"")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The server prints this line only after host.Open returns, so reading it blocks until
            // the endpoint accepts calls.
            Assert.StartsWith("Сервер LoadFile работает", _server.StandardOutput.ReadLine());
            _helper = new HelperLib(new ParamLib(FrameworkTests.Info("http://127.0.0.1:" + port), new BsPaths(_dir), null, ListConnction.Items[0]));
        }

        public void Dispose()
        {
            // ServerLogs has already killed the process, so Kill is skipped when it has exited.
            if (!_server.HasExited) _server.Kill();
            // The process must be gone before the folder it writes to is deleted.
            _server.WaitForExit();
            Directory.Delete(_dir, true);
        }

        private string LocalFile(string name, int length)
        {
            byte[] data = new byte[length];
            // Seeding with the length makes the content repeatable per size, and different sizes
            // get different bytes.
            new Random(length).NextBytes(data);
            string file = Path.Combine(_dir, name);
            File.WriteAllBytes(file, data);
            return file;
        }

        [Fact]
        public void SaveToServerSync()
        {
            string big = LocalFile("big.bin", 2500000);
            string small = LocalFile("small.txt", 10);
            // A null result means success; the big and small files check payloads of very
            // different sizes.
            Assert.Null(_helper.SaveToServerSync(big, "big.bin", "docs"));
            Assert.Null(_helper.SaveToServerSync(small, "small.txt", "docs"));
            Assert.Equal(File.ReadAllBytes(big), File.ReadAllBytes(Path.Combine(_store, "docs", "big.bin")));
            Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(Path.Combine(_store, "docs", "small.txt")));
            string missing = Path.Combine(_dir, "none.bin");
            // A missing local file gives an error string instead of an exception, with the full
            // path in angle brackets.
            Assert.Equal("Не найден указанный файл <" + missing + ">", _helper.SaveToServerSync(missing, "none.bin", "docs"));
        }

        [Fact]
        public void CopyFromServerSync()
        {
            Directory.CreateDirectory(Path.Combine(_store, "docs"));
            File.Copy(LocalFile("server.bin", 10000), Path.Combine(_store, "docs", "report.bin"));
            // The local file is twice the size of the server copy, so the equality check also
            // shows it was replaced and not just overwritten in place.
            string local = LocalFile("local.bin", 20000);
            Assert.Null(_helper.CopyFromServerSync(local, "report.bin", "docs"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_store, "docs", "report.bin")), File.ReadAllBytes(local));
            Assert.Equal("Файл не найден в БД", _helper.CopyFromServerSync(local, "none.bin", "docs"));
        }

        [Fact]
        public void AsyncTransfersReportProgressAndEnd()
        {
            string sent = LocalFile("sent.bin", 1100000);
            Directory.CreateDirectory(Path.Combine(_store, "docs"));
            File.Copy(LocalFile("server.bin", 10000), Path.Combine(_store, "docs", "report.bin"));
            string fetched = Path.Combine(_dir, "fetched.bin");
            // Both transfers share one progress handler, so this list holds the values reported by
            // the upload and then by the download.
            List<int> progress = new List<int>();
            List<object> ends = new List<object>();
            Form form = new Form();
            EventHandler part = (s, e) => progress.Add((int)s);
            EventHandler endCopy = (s, e) =>
            {
                ends.Add(s);
                // Closing the form ends Application.Run; the test waits only for the third
                // recorded end.
                if (ends.Count == 3) form.Close();
                else form.BeginInvoke((Action)(() => _helper.CopyFromServerAsync(Path.Combine(_dir, "other.bin"), "none.bin", "docs", null, null)));
            };
            // Shown fires once the message loop runs, so the upload starts inside it, and its end
            // handler chains the download.
            form.Shown += (s, e) => _helper.SaveToServerAsync(sent, "sent.bin", "docs", part, (s2, e2) =>
            {
                ends.Add(s2);
                _helper.CopyFromServerAsync(fetched, "report.bin", "docs", part, endCopy);
            });
            Application.Run(form);

            // The order is the upload end, the download end, and then the error text for the
            // missing file.
            Assert.Equal(new object[] { null, null, "Файл не найден в БД" }, ends);
            Assert.Equal(File.ReadAllBytes(sent), File.ReadAllBytes(Path.Combine(_store, "docs", "sent.bin")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_store, "docs", "report.bin")), File.ReadAllBytes(fetched));
            Assert.Equal(90, progress.Max());
            Assert.True(progress.Count > 4);
        }

        [Fact]
        public void ServerLogs()
        {
            Assert.Null(_helper.InsertIntoLogPrint("Отчёт", 2, 3, "rtf", "Принтер 1"));
            Assert.Null(_helper.InsertIntoLogPrint("Справка", 1, 1, "rtf"));
            Assert.Null(_helper.InsertIntoLogFile("отчёт.rtf"));
            // The server writes each line as a timestamp followed by tab-joined fields, so the
            // checks use EndsWith or Contains to skip the timestamp.
            string[] log = File.ReadAllLines(Path.Combine(_store, "log.txt"));
            Assert.EndsWith("\tprint\t5\tОтчёт\t2\t3\trtf\tПринтер 1", log[0]);
            // Contains is used here because the call passes no printer, and the trailing field is
            // not asserted.
            Assert.Contains("\tprint\t5\tСправка\t1\t1\trtf", log[1]);
            Assert.EndsWith("\tfile\t5\tотчёт.rtf", log[2]);

            // With the server gone, both log calls must return an error string rather than throw.
            _server.Kill();
            _server.WaitForExit();
            Assert.StartsWith("Не удалось записать в журнал печати: ", _helper.InsertIntoLogPrint("Отчёт", 1, 1, "rtf", "Принтер 1"));
            Assert.StartsWith("Не удалось записать в журнал печати: ", _helper.InsertIntoLogFile("отчёт.rtf"));
        }
    }
}
