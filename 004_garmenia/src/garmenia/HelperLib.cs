/*
 * Gives a loaded module access to its session: user and system identity, service bindings and
 * endpoints, permissions, library loading, file transfer, and the print and file logs. The
 * constructor keeps the given ParamLib and its IConnection and builds one LoadFile service client
 * for the current server. Every transfer and log call reuses that client. Library loading finds a
 * type with a BaseClass property in an assembly and constructs it with the container control and a
 * ParamLib made for that library. Transfers use four lazily created workers: asynchronous and
 * blocking, download and upload. A busy worker is cancelled before reuse. Errors are mostly
 * reported through return values, err references or the Error property.
 */
using System;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.Windows.Forms;
using AppliedClasses;
using Timer = System.Windows.Forms.Timer;
// ReSharper disable RedundantCast
// ReSharper disable UseNullPropagation

namespace garmenia
{
    public class HelperLib
    {
        #region Data

        private string _err;

        public string UserName
        {
            get { return _param.Fio; }
        }

        public int UserId
        {
            get { return _param.UserId; }
        }

        /// <summary>
        /// Returns exactly the same value as UserId.
        /// </summary>
        public int IntUserId
        {
            get { return _param.UserId; }
        }

        public string BsSys
        {
            get { return _param.BsSysName; }
        }

        public string BsSysId
        {
            get { return _param.BsSysId; }
        }

        public string Error
        {
            get { return _err; }
            // Only the first message set after construction is kept; later assignments are
            // ignored, so Error reports the earliest failure.
            set { if (_err == null) _err = value; }
        }

        public string ServerName
        {
            get { return _param.ServerName; }
        }

        public BsPaths BsPaths
        {
            get { return _param.BsPaths; }
        }

        /// <summary>
        /// Built once in the constructor from the connection's binding and the current server's
        /// LoadFile address.
        /// </summary>
        private readonly garmenia.SK_LoadFile.LoadFileClient _service; //константный объект - остается постоянным при изменении параметров

        private readonly ParamLib _param;

        private readonly IConnection _connection;

        /// <summary>
        /// _mfServer and _mfClient serve the asynchronous transfer methods, and _mfSyncServer and
        /// _mfSyncClient serve the blocking ones. Each is created on first use and then reused.
        /// </summary>
        private MoveFileToServer _mfServer;

        private MoveFileToClient _mfClient;

        private MoveFileToClient _mfSyncClient;

        private MoveFileToServer _mfSyncServer;

        #endregion
        public HelperLib(ParamLib p)
        {
            // A null ParamLib is rejected before any field is set.
            if (p == null) throw new Exception("Ошибка инициализации криптографии");
            _err = null;
            _param = p;
            _connection = p.Connection;
            // The endpoint is ServerName plus the relative service path, and
            // GetEndpointForAnyServer adds the session id.
            _service = new garmenia.SK_LoadFile.LoadFileClient(GetBinding(false), GetEndpointForCurrentServer("/SK_SbLoadFile/LoadFile.svc"));

        }

        public System.Security.Cryptography.X509Certificates.X509Certificate2 GetCertificate()
        {
            return _param.Certificate;
        }

        /// <summary>
        /// On success newP receives a ParamLib created for nmFile and 1 is returned. On failure the
        /// message goes to Error (if none is recorded yet) and -1 is returned.
        /// </summary>
        public int GetParamForCreateInstance(string nmFile, ref ParamLib newP)
        {
            try
            {
                newP = _param.Create(nmFile);
            }
            catch (System.Exception e)
            {
                Error = "Ошибка при чтении параметров\r\n:" + e.Message;
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// загрузка и создание библиотеки
        /// </summary>
        /// <param name="libraryFileName">имя библиотеки</param>
        /// <param name="cntlContainer">родительский контрол</param>
        /// <param name="frmLibrary">выходной объект - библиотека</param>
        /// <param name="err">выходное сообщение об ошибке</param>
        /// <returns>1 - удачно, -1 - ошибка</returns>
        public int LoadLibrary(string libraryFileName, object cntlContainer, ref object frmLibrary, ref string err)
        {
            System.Reflection.Assembly assem;

            if (libraryFileName == null)
            {
                err = "Не указано имя библиотеки.";
                return -1;
            }
            // Sets the busy cursor and pumps messages so the change is painted before the blocking
            // assembly load.
            if (cntlContainer != null) ((Control)cntlContainer).Cursor = Cursors.AppStarting;
            Application.DoEvents();
            try
            {
                // A relative libraryFileName is resolved against BsPaths.BsDll of the session
                // paths.
                assem = System.Reflection.Assembly.LoadFile(System.IO.Path.Combine(_param.BsPaths.BsDll, libraryFileName));
            }
            catch (Exception ex)
            {
                err = "Ошибка при поиске библиотеки " + libraryFileName + "\r\n:" + ex.Message;
                if (cntlContainer != null) ((Control)cntlContainer).Cursor = Cursors.Default;
                return -1;
            }

            if (assem == null)
            {
                err = "Не найдена библиотека " + libraryFileName;
                if (cntlContainer != null) ((Control)cntlContainer).Cursor = Cursors.Default;
                return -1;
            }

            Type type = null;
            // Takes the first type that exposes a public property named "BaseClass" as the module
            // entry class. A type that refers to a library that can't be loaded fails here.
            try
            {
                foreach (Type libType in assem.GetTypes())
                {
                    foreach (System.Reflection.PropertyInfo p in libType.GetProperties())
                    {
                        // Only the property name is compared; its type and its value don't matter.
                        // GetProperties returns public properties only.
                        if (p.Name != "BaseClass") continue;
                        type = libType;
                        break;
                    }

                    if (type != null) break;
                }
            }
            catch (Exception ex)
            {
                err = "Ошибка при чтении типов из библиотеки " + libraryFileName + "\r\n:" + ex.Message;
                if (cntlContainer != null) ((Control)cntlContainer).Cursor = Cursors.Default;
                return -1;
            }

            if (type == null)
            {
                err = "Не найден базовый класс в библиотеке " + libraryFileName;
                if (cntlContainer != null) ((Control)cntlContainer).Cursor = Cursors.Default;
                return -1;
            }
            {
                //создать временную переменную, для определения ошибки
                object[] par = { cntlContainer, null };
                ParamLib p;
                try
                {
                    // Each loaded library gets its own ParamLib from Create, keyed by the library
                    // file name.
                    p = _param.Create(libraryFileName);
                    par[0] = cntlContainer; par[1] = p;
                }
                catch (Exception ex)
                {
                    err = "Ошибка при получении параметров для передачи в библиотеку " + libraryFileName + ":\r\n" + ex.Message;
                    if (cntlContainer != null) ((Control)cntlContainer).Cursor = Cursors.Default;
                    return -1;
                }

                try
                {
                    // CreateInstance picks a public constructor whose two parameters accept the
                    // container object and the ParamLib, in that order.
                    frmLibrary = Activator.CreateInstance(type, par);
                }
                catch (MissingMethodException ex)
                {
                    // No public constructor fits these two arguments.
                    err = "Соответствующий открытый конструктор не найден в библиотеке " + libraryFileName + ":\r\n " + ((ParamLib)par[1]).Error + "\r\n" + ex.Message + "\r\n------------" + ex.StackTrace;
                    return -1;
                }
                catch (System.Reflection.TargetInvocationException ex)
                {
                    // The library's constructor itself threw, and its inner exception message is
                    // included in err.
                    err = "Вызываемый конструктор создает исключение в библиотеке " + libraryFileName + ":\r\n " + ((ParamLib)par[1]).Error + "\r\n" + ex.Message + "\r\n" + (ex.InnerException == null ? null : ex.InnerException.Message) + "\r\n--------\r\n" + ex.StackTrace;
                    return -1;
                }
                catch (Exception ex)
                {
                    err = "Ошибка при загрузке класса из библиотеки " + libraryFileName + ":\r\n " + ((ParamLib)par[1]).Error + "\r\n" + ex.Message + "\r\n" + (ex.InnerException == null ? null : ex.InnerException.Message) + "\r\n--------\r\n" + ex.StackTrace;
                    return -1;
                }
                finally
                {
                    // Resets the cursor on success and on every constructor failure. Each earlier
                    // failure branch resets it itself.
                    if (cntlContainer != null) ((Control)cntlContainer).Cursor = Cursors.Default;
                }

                // Still an error if creation returns null without throwing.
                if (frmLibrary == null)
                {
                    err = "Ошибка при загрузке класса из библиотеки: " + ((ParamLib)par[1]).Error;
                    return -1;
                }
            }
            return 1;
        }

        public int GetPermit(string sMarker)
        {
            return _param.GetPermit(sMarker);
        }

        public System.ServiceModel.Channels.Binding GetBinding(bool isHttps)
        {
            return _connection.GetBinding(isHttps);
        }

        /// <summary>
        /// Unlike GetBinding, these build a new connection object of a fixed kind and cast its
        /// binding, ignoring the session's own connection. GetBasicBindings is the static form,
        /// usable without an instance.
        /// </summary>
        public WSHttpBinding GetWsHttpBinding(bool isHttps)
        {
            return (WSHttpBinding)new WsBindingConnection().GetBinding(isHttps);
        }

        public BasicHttpBinding GetBasicBinding(bool isHttps)
        {
            return (BasicHttpBinding)new BasicBindingConnection().GetBinding(isHttps);
        }

        public static BasicHttpBinding GetBasicBindings(bool isHttps)
        {
            return (BasicHttpBinding)new BasicBindingConnection().GetBinding(isHttps);
        }

        public EndpointAddress GetEndpointForCurrentServer(string uriEnd)
        {
            // Plain concatenation, so uriEnd must supply the separator, as the constructor's
            // "/SK_SbLoadFile/LoadFile.svc" does.
            return GetEndpointForAnyServer(ServerName + uriEnd);
        }

        public EndpointAddress GetEndpointForAnyServer(string uriFull)
        {
            // Every endpoint carries the session id from the parameters.
            return _connection.GetEndpointForAnyServers(uriFull, _param.SessionId);
        }

        public void CopyFromServerAsync(string nmFileClient, string nmFileServer, string place, EventHandler workingPart, EventHandler endWorkingClient)
        {
            Application.DoEvents();

            //если еще не создавался - создадим
            if (_mfClient == null)
            {
                // Handlers are attached only when the worker is created. On later calls,
                // workingPart and endWorkingClient are not attached, and the first call's handlers
                // keep receiving events.
                _mfClient = new MoveFileToClient();
                _mfClient.WorkingPart += workingPart;
                _mfClient.EndWorking += endWorkingClient;
            }
            else
            {
                //если был создан - проверяем не занят ли объект подкачки
                if (_mfClient.IsBusy)
                {
                    // The busy transfer is cancelled, and the UI thread pumps messages until the
                    // worker goes idle, so each worker runs one transfer at a time.
                    _mfClient.Cancel();
                    while (_mfClient.IsBusy)
                        Application.DoEvents();
                }
            }

            // The worker is rebound before each run to the service's file-info and block-read
            // operations.
            _mfClient.SetRealFunc(_service.GetFileInfoV2, _service.GetFileBlockV2);
            _mfClient.Run(nmFileClient, nmFileServer, place);
        }

        /// <summary>
        /// Копирование файла с сервера
        /// </summary>
        /// <param name="nmFileClient">Имя файла для сервера</param>
        /// <param name="nmFileServer">Имя файла на сервере</param>
        /// <param name="place">Местонахождение</param>
        /// <returns>Строка с ошибкой</returns>
        public string CopyFromServerSync(string nmFileClient, string nmFileServer, string place)
        {
            Application.DoEvents();

            //если еще не создавался - создадим
            if (_mfSyncClient == null)
            {
                // This worker gets no event handlers; the caller learns the outcome from the
                // return value.
                _mfSyncClient = new MoveFileToClient();
            }
            else
            {
                //если был создан - проверяем не занят ли объект подкачки
                if (_mfSyncClient.IsBusy)
                {
                    _mfSyncClient.Cancel();
                    while (_mfSyncClient.IsBusy)
                        Application.DoEvents();
                }
            }

            _mfSyncClient.SetRealFunc(_service.GetFileInfoV2, _service.GetFileBlockV2);
            _mfSyncClient.Run(nmFileClient, nmFileServer, place);
            // Blocks the caller while keeping the UI responsive, by pumping messages until the
            // download ends.
            while (_mfSyncClient.IsBusy)
                Application.DoEvents();

            // Returns the worker's Error text only when ResultWorked is Erorr; any other result
            // gives null.
            if (_mfSyncClient.ResultWorked == garmenia.ResultWork.Erorr)
                return _mfSyncClient.Error;

            return null;
        }

        public void SaveToServerAsync(string nmFileClient, string nmFileServer, string place, EventHandler workingPart, EventHandler endWorkingClient)
        {
            //если еще не создавался - создадим
            if (_mfServer == null)
            {
                _mfServer = new MoveFileToServer();
                _mfServer.WorkingPart += workingPart;
                _mfServer.EndWorking += endWorkingClient;
            }
            else
            {
                //если был создан - проверяем не занят ли объект подкачки
                if (_mfServer.IsBusy)
                {
                    _mfServer.Cancel();
                    while (_mfServer.IsBusy)
                        Application.DoEvents();
                }
            }

            // Uploads are bound to the service's WritePartFile and CheckFile operations.
            _mfServer.SetRealFunc(_service.WritePartFile, _service.CheckFile);
            _mfServer.Run(nmFileClient, nmFileServer, place);
        }

        public string SaveToServerSync(string nmFileClient, string nmFileServer, string place)
        {
            Application.DoEvents();

            //если еще не создавался - создадим
            if (_mfSyncServer == null)
            {
                _mfSyncServer = new MoveFileToServer();
            }
            else
            {
                //если был создан - проверяем не занят ли объект подкачки
                if (_mfSyncServer.IsBusy)
                {
                    _mfSyncServer.Cancel();
                    while (_mfSyncServer.IsBusy)
                        Application.DoEvents();
                }
            }

            _mfSyncServer.SetRealFunc(_service.WritePartFile, _service.CheckFile);
            _mfSyncServer.Run(nmFileClient, nmFileServer, place);
            while (_mfSyncServer.IsBusy)
                Application.DoEvents();

            // Unlike CopyFromServerSync, returns the worker's Error without checking ResultWorked.
            return _mfSyncServer.Error;
        }

        public string InsertIntoLogPrint(string contents, uint copyNum, uint strNum, string typeRes, string printer = null)
        {
            // Without an explicit printer, the system default printer is looked up. The name stays
            // null if no installed printer is the default.
            if (printer == null)
                printer = GetDefaultPrinterName();

            try
            {
                // Returns the service's string reply as is. A failed call returns a message
                // instead of throwing.
                return _service.SetInLogPrint(_param.UserId, contents, copyNum, strNum, typeRes, printer);
            }
            catch (Exception ex)
            {
                return "Не удалось записать в журнал печати: " + ex.Message;
            }
        }
        private static string GetDefaultPrinterName()
        {
            // Tests each installed printer by name through a new PrinterSettings and returns the
            // first one marked as default.
            var printers = System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToArray();

            for (int i = 0; i < printers.Length; i++)
            {
                var settings = new System.Drawing.Printing.PrinterSettings();
                settings.PrinterName = printers[i];

                if (settings.IsDefaultPrinter)
                    return printers[i];
            }

            return null;
        }
        public string InsertIntoLogFile(string fileName)
        {
            try
            {
                // Records the file name against the current user id. A failed call returns a
                // message instead of throwing.
                return _service.SetInLogFileSave(_param.UserId, fileName);
            }
            catch (Exception ex)
            {
                return "Не удалось записать в журнал печати: " + ex.Message;
            }
        }
    }
}
