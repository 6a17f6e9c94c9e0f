// Stand-in for the LoadFile server of the garmenia system (SK_SbLoadFile/LoadFile.svc), which can't
// be had here: it hosts garmenia.SK_LoadFile.ILoadFile over the plain basic binding on 127.0.0.1 and
// keeps the files, and its print and file log, in a folder on this machine.
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using garmenia;
using garmenia.SK_LoadFile;

namespace LoadFileServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class LoadFileService : ILoadFile
    {
        private readonly string _root;

        public LoadFileService(string root)
        {
            _root = root;
        }

        private string PathOf(FilePlaceInfo file)
        {
            return Path.Combine(_root, file.FilePlace ?? "", file.FileName);
        }

        /// <summary>
        /// Length -100 marks the first block: the file is started anew; every other block is appended
        /// </summary>
        public string WritePartFile(FilePlaceInfo file, byte[] buff)
        {
            try
            {
                string name = PathOf(file);
                Directory.CreateDirectory(Path.GetDirectoryName(name));
                using (FileStream fs = new FileStream(name, file.Length == -100 ? FileMode.Create : FileMode.Append))
                    fs.Write(buff, 0, buff.Length);
                return null;
            }
            catch (Exception ex)
            {
                return "Не удалось записать файл на сервере: " + ex.Message;
            }
        }

        public string CheckFile(FilePlaceInfo file, long length)
        {
            FileInfo fi = new FileInfo(PathOf(file));
            if (!fi.Exists) return "Файл не найден на сервере";
            if (fi.Length != length) return "Размер файла на сервере " + fi.Length + " не совпадает с переданным " + length;
            return null;
        }

        public string GetFileInfo(out int countBlock, out long length, out string hash, FilePlaceInfo file)
        {
            return GetFileInfoV2(out countBlock, out length, out hash, file);
        }

        public string GetFileBlock(out byte[] buff, FilePlaceInfo file, int blockNum)
        {
            return GetFileBlockV2(out buff, file, blockNum);
        }

        /// <summary>
        /// countBlock 0 tells the client that there is no such file
        /// </summary>
        public string GetFileInfoV2(out int countBlock, out long length, out string hash, FilePlaceInfo file)
        {
            countBlock = 0;
            length = 0;
            hash = null;
            FileInfo fi = new FileInfo(PathOf(file));
            if (!fi.Exists) return null;
            length = fi.Length;
            countBlock = (int)((length + FileSendingHelper.BlockSize - 1) / FileSendingHelper.BlockSize);
            string err = null;
            hash = FileSendingHelper.GetFileHash(fi.FullName, ref err);
            return err;
        }

        public string GetFileBlockV2(out byte[] buff, FilePlaceInfo file, int blockNum)
        {
            buff = null;
            try
            {
                using (FileStream fs = File.OpenRead(PathOf(file)))
                {
                    fs.Seek((long)blockNum * FileSendingHelper.BlockSize, SeekOrigin.Begin);
                    byte[] block = new byte[FileSendingHelper.BlockSize];
                    int read = fs.Read(block, 0, block.Length);
                    Array.Resize(ref block, read);
                    buff = block;
                }
                return null;
            }
            catch (Exception ex)
            {
                return "Не удалось прочитать блок файла: " + ex.Message;
            }
        }

        public string SetInLogPrint(int userId, string contents, uint copyNum, uint strNum, string typeRes, string printer)
        {
            return WriteLog("print", userId, contents, copyNum, strNum, typeRes, printer);
        }

        public string SetInLogFileSave(int userId, string fileName)
        {
            return WriteLog("file", userId, fileName);
        }

        private string WriteLog(params object[] fields)
        {
            File.AppendAllText(Path.Combine(_root, "log.txt"), DateTime.Now.ToString("s") + "\t" + string.Join("\t", fields) + Environment.NewLine);
            return null;
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.WriteLine("Использование: LoadFileServer.exe ПОРТ ПАПКА");
                return 2;
            }
            Directory.CreateDirectory(args[1]);
            Uri address = new Uri("http://127.0.0.1:" + port + "/SK_SbLoadFile/LoadFile.svc");
            ServiceHost host = new ServiceHost(new LoadFileService(Path.GetFullPath(args[1])), address);
            host.AddServiceEndpoint(typeof(ILoadFile), new BasicBindingConnection().GetBinding(false), "basic");
            host.Open();
            Console.WriteLine("Сервер LoadFile работает: " + address);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
