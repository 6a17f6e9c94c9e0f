/*
 * Uploads a local file to the server in blocks of 1,024,000 bytes on a BackgroundWorker, through
 * the send and check functions passed to SetRealFunc, which must be called before Run.
 * SendToServer hashes the whole file first, then reads and sends each block in order, and finally
 * asks the server to check the total size. A failed send or check throws, so the worker reports it
 * as an exception. EndWorking then gets the error text as its sender, or null on success.
 */
using System;
using System.ComponentModel;
using System.IO;
using garmenia.SK_LoadFile;

namespace garmenia {
    internal class MoveFileToServer {
        public delegate string RealSendFile(FilePlaceInfo file, byte[] b);

        public delegate string RealCheckFile(FilePlaceInfo file, long fileSize);

        private const int BlockSize = 1024000;

        private readonly BackgroundWorker _bgw;
        private bool _isBusy;

        private RealSendFile _realSendFile;
        private RealCheckFile _realCheckFile;

        public string Error { get; private set; }

        public event EventHandler WorkingPart;

        public event EventHandler EndWorking;

        public bool IsBusy {
            get {
                // совместительно работают 2 способа определения: по BgW и признаку
                if (_bgw == null) return false;
                if (_bgw.IsBusy) return true;

                return _isBusy;
            }
        }

        public MoveFileToServer() {
            _bgw = new BackgroundWorker {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            _bgw.DoWork += bgw_DoWork;
            _bgw.RunWorkerCompleted += bgw_RunWorkerCompleted;
            _bgw.ProgressChanged += bgw_ProgressChanged;
        }

        public void SetRealFunc(RealSendFile rsf, RealCheckFile rcf)
        {
            _realSendFile = rsf;
            _realCheckFile = rcf;
        }
        
        /// <summary>
        /// The array order is local path, server name, location, and SendToServer reads it back by
        /// position.
        /// </summary>
        public void Run(string nmClient, string nmServer, string place) {
            _isBusy = true;
            _bgw.RunWorkerAsync(new object[] {nmClient, nmServer, place});
        }

        public void Cancel() {
            _bgw.CancelAsync();
        }

        private void bgw_DoWork(object sender, DoWorkEventArgs e) {
            var worker = sender as BackgroundWorker;
            e.Result = SendToServer(e.Argument as object[], worker, e);
        }

        /// <summary>
        /// There is no result state here: a null Error after completion means success, while
        /// cancellation and failures both set Error.
        /// </summary>
        private void bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            if (e.Error != null) {
                Error = e.Error.Message;
            }
            else if (e.Cancelled) {
                Error = "Отменено";
            }
            else {
                Error = e.Result as string;
            }
            if (EndWorking != null)
            {
                EndWorking(Error, EventArgs.Empty);
            }
            // Cleared only after the EndWorking handlers return, so IsBusy stays true inside them.
            _isBusy = false;
        }

        private void bgw_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            if (WorkingPart != null) WorkingPart(e.ProgressPercentage, EventArgs.Empty);
        }

        /// <summary>
        /// отправляем на сервер файл по указаному имени
        /// </summary>
        /// <param name="names">масив 0-имя файла на клиенте, 1-имя файла для сервера, 2-расположение</param>
        /// <param name="worker">обработчик</param>
        /// <param name="e">обработчик</param>
        private string SendToServer(object[] names, BackgroundWorker worker, DoWorkEventArgs e) {
            string error = null;
            var fiSend = new FileInfo(names[0].ToString());
            if (!fiSend.Exists) return "Не найден указанный файл <" + names[0] + ">";

            var lenFile = fiSend.Length;
            // разделить на куски по 1 024 000 байт
            int countBlock;

            var fileSend = new FilePlaceInfo {
                FileName = names[1].ToString(),
                FilePlace = names[2].ToString(),
                FileHash = FileSendingHelper.GetFileHash(names[0].ToString(), ref error)
            };

            if (!string.IsNullOrEmpty(error)) return error;

            // Ceiling division: 2,500,000 bytes give 2 full blocks plus one of 452,000 bytes, so 3
            // blocks. An empty file gives 0 blocks and goes straight to the size check.
            countBlock = fiSend.Length % BlockSize == 0
                ? (int) (fiSend.Length / BlockSize)
                : (int) (fiSend.Length / BlockSize) + 1;

            worker.ReportProgress(1);
            // отправить по кускам
            for (int i = 0; i < countBlock; i++) {
                if (worker.CancellationPending) {
                    e.Cancel = true;
                    return "Отменен";
                }

                var bi = new byte[BlockSize];
                // The file is reopened for each block, so it is not held open between server
                // calls.
                using (var fs = File.OpenRead(fiSend.FullName)) {
                    // The offset is computed as a long, so it does not overflow past int.MaxValue.
                    fs.Seek((long)i * BlockSize, SeekOrigin.Begin);
                    var read = fs.Read(bi, 0, BlockSize);
                    // A short read trims the buffer so that no trailing zero bytes are sent.
                    if (read < BlockSize) Array.Resize(ref bi, read); //обрезать

                    fs.Close();
                }

                // Progress is reported before the block is sent, so 90 can appear before the last
                // send finishes.
                var progress = (int) ((float) (i + 1) / countBlock * 90f);
                worker.ReportProgress(progress);

                // The first block carries Length -100 and later blocks carry the real size, so the
                // first call can be told apart from the rest.
                if (i == 0) {
                    fileSend.Length = -100; // для запуска записи
                }
                else {
                    fileSend.Length = lenFile; // для запуска проверки файла
                }

                // передать кусок 
                error = _realSendFile(fileSend, bi);
                // Throwing ends the worker, and RunWorkerCompleted then takes the message from
                // e.Error.
                if (!string.IsNullOrEmpty(error))
                    throw new Exception(error);
            }

            worker.ReportProgress(90);
            // Runs after every block has been sent, with the local size as the value to compare.
            error = _realCheckFile(fileSend, lenFile);
            if (!string.IsNullOrEmpty(error))
                throw new Exception(error);

            return null;
        }
    }
}
