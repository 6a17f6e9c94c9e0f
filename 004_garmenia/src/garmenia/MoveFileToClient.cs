/*
 * Downloads a file from the server to a local path in numbered blocks on a BackgroundWorker, using
 * the two functions passed to SetRealFunc, which must be called before Run. Run packs the local
 * name, server name and location into an array that SendToClient reads back by position.
 * SendToClient deletes the local file, asks for the block count, size and hash, appends each block
 * to the file, and then checks the size and hash. Its returned string, or the worker's exception
 * or cancellation, becomes Error and ResultWorked before EndWorking fires.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace garmenia {
    internal class MoveFileToClient {
        /// <summary>
        /// Returns error text, or null or empty on success; a countBlock of 0 is treated as a
        /// missing file.
        /// </summary>
        public delegate string RealGetFileInfo(out int countBlock, out long length, out string hash, SK_LoadFile.FilePlaceInfo file);

        public delegate string RealGetFileBlock(out byte[] buff, SK_LoadFile.FilePlaceInfo file, int numBlock);

        private readonly BackgroundWorker _bgw;
        private bool _isBusy;

        private RealGetFileInfo _realGetFileInfo;
        private RealGetFileBlock _realGetFileBlock;

        public string Error { get; private set; }

        public event EventHandler WorkingPart;

        public event EventHandler EndWorking;

        public bool IsBusy {
            get {
                // совместительно работают 2 способа определения: по BgW и признаку
                if (_bgw == null) return false;
                if (_bgw.IsBusy) return true;

                // Stays true from Run until the EndWorking handlers have returned, because _isBusy
                // is cleared only after they run.
                return _isBusy;
            }
        }

        public ResultWork ResultWorked { get; private set; }

        public MoveFileToClient() {
            _bgw = new BackgroundWorker {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            _bgw.DoWork += bgw_DoWork;
            _bgw.RunWorkerCompleted += bgw_RunWorkerCompleted;
            _bgw.ProgressChanged += bgw_ProgressChanged;
        }

        public void SetRealFunc(RealGetFileInfo rgfi,
            RealGetFileBlock rgfb)
        {
            _realGetFileInfo = rgfi;
            _realGetFileBlock = rgfb;
        }

        public void Run(string nmClient, string nmServer, string place) {
            _isBusy = true;
            // RunWorkerAsync throws InvalidOperationException if the previous run is still going.
            _bgw.RunWorkerAsync(new object[] {nmClient, nmServer, place});
        }

        public void Cancel() {
            // Only requests a stop; the loop checks for it before each block, so a block already
            // in progress finishes first.
            _bgw.CancelAsync();
        }

        private void bgw_DoWork(object sender, DoWorkEventArgs e) {
            var worker = sender as BackgroundWorker;
            e.Result = SendToClient(e.Argument as object[], worker, e);
        }

        private void bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            if (e.Error != null) {
                Error = e.Error.Message;
                ResultWorked = ResultWork.Erorr;
            }
            else if (e.Cancelled)
                ResultWorked = ResultWork.Canceled;
            else {
                // A non-empty string returned by SendToClient counts as an error; null or empty
                // means success, and Error is then reset to null.
                Error = e.Result as string;
                if (!string.IsNullOrEmpty(Error))
                    ResultWorked = ResultWork.Erorr;
                else {
                    ResultWorked = ResultWork.Successed;
                    Error = null;
                }
            }
            if (EndWorking != null)
            {
                // Handlers receive the error text, or null on success, as the sender argument.
                EndWorking(Error, EventArgs.Empty);
            }
            _isBusy = false;
        }

        private void bgw_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            // The percentage is passed as the sender, boxed as an int.
            if (WorkingPart != null) WorkingPart(e.ProgressPercentage, EventArgs.Empty);
        }

        /// <summary>
        ///     Получение файла
        /// </summary>
        /// <param name="names">массив: имя файла на ПК, имя файла на сервере, расположение</param>
        /// <param name="worker"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private string SendToClient(object[] names, BackgroundWorker worker, DoWorkEventArgs e) {
            var fiClient = new FileInfo(names[0].ToString());
            try {
                // The file is rebuilt from scratch because every block is appended to its end.
                if (fiClient.Exists) fiClient.Delete();
            } catch (Exception ex) {
                return "Файл не удалось заменить: " + ex.Message;
            }

            // открыть файл на сервере
            string hash;
            long lenFile;
            int countBlock;

            var fileGets = new SK_LoadFile.FilePlaceInfo {
                FileName = names[1].ToString(),
                FilePlace = names[2].ToString()
            };
            var error = _realGetFileInfo(out countBlock, out lenFile, out hash, fileGets);
            if (!string.IsNullOrEmpty(error))
                return error;
            if (countBlock == 0)
                return "Файл не найден в БД";
            // Progress is 1 after the info call, rises to 90 through the blocks, and is reported
            // as 90 again before the checks; 100 is never reported here.
            worker.ReportProgress(1);

            for (var i = 0; i < countBlock; i++) {

                if (worker.CancellationPending) {
                    e.Cancel = true;
                    return "Отменен";
                }

                byte[] bi = null;
                // Each block is requested up to three times, and only the last attempt's error
                // counts.
                for (var j = 0; j < 3; ++j) {
                    error = _realGetFileBlock(out bi, fileGets, i);
                    if (string.IsNullOrEmpty(error)) break;
                }

                if (!string.IsNullOrEmpty(error)) return error;

                // Covers a reply that has no error but also no data.
                if (bi == null)
                    return "Кончились попытки";

                // записать блок
                using (var fs = File.OpenWrite(fiClient.FullName)) {
                    fs.Seek(0, SeekOrigin.End); // поставили указатель в конец файла
                    fs.Write(bi, 0, bi.Length);
                    fs.Flush();
                    fs.Close();
                }

                // With 4 blocks, block 1 gives 0.25 × 90 = 22.5, truncated to 22, and block 4
                // gives 90.
                var progress = (int) ((float) (i + 1) / countBlock * 90f);
                worker.ReportProgress(progress);
            }

            worker.ReportProgress(90);

            // A new FileInfo is used because the first one holds the state read before the
            // download.
            fiClient = new FileInfo(names[0].ToString());
            if (fiClient.Length != lenFile) return "Размер переданного файла не совпадает с исходным";

            // When the server sent no hash, the hash check is skipped and only the size is
            // compared.
            if (!string.IsNullOrEmpty(hash)) 
            {
                var hashClient = FileSendingHelper.GetFileHash(fiClient.FullName, ref error);
                if (!string.IsNullOrEmpty(error)) return error;
                if (hashClient != hash) return "Не совпадают hash-суммы исходного файла и скопированного";
            }

            return null;
        }
    }
}
