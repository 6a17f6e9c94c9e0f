using System.Diagnostics;
using System.Runtime.Serialization;
using System;
using System.ServiceModel;
using System.ComponentModel;
namespace garmenia.SK_LoadFile
{
    /// <summary>
    /// Сведения о файле и его расположении на сервере
    /// </summary>
    [DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [Serializable()]
    [DataContractAttribute(Name="FilePlaceInfo", Namespace="http://schemas.datacontract.org/2004/07/garmenia")]
    public partial class FilePlaceInfo : object, IExtensibleDataObject, INotifyPropertyChanged {
        
        [NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [OptionalFieldAttribute()]
        private string FileHashField;
        
        [OptionalFieldAttribute()]
        private string FileNameField;
        
        [OptionalFieldAttribute()]
        private string FilePlaceField;
        
        [OptionalFieldAttribute()]
        private long LengthField;
        
        /// <summary>
        /// Расширяемые данные
        /// </summary>
        [BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        /// HashCode файла
        /// </summary>
        [DataMemberAttribute()]
        public string FileHash {
            get {
                return this.FileHashField;
            }
            set {
                if ((object.ReferenceEquals(this.FileHashField, value) != true)) {
                    this.FileHashField = value;
                    this.RaisePropertyChanged("FileHash");
                }
            }
        }
        
        /// <summary>
        /// Имя файла
        /// </summary>
        [DataMemberAttribute()]
        public string FileName {
            get {
                return this.FileNameField;
            }
            set {
                if ((object.ReferenceEquals(this.FileNameField, value) != true)) {
                    this.FileNameField = value;
                    this.RaisePropertyChanged("FileName");
                }
            }
        }
        
        /// <summary>
        /// Расположение файла
        /// </summary>
        [DataMemberAttribute()]
        public string FilePlace {
            get {
                return this.FilePlaceField;
            }
            set {
                if ((object.ReferenceEquals(this.FilePlaceField, value) != true)) {
                    this.FilePlaceField = value;
                    this.RaisePropertyChanged("FilePlace");
                }
            }
        }
        
        /// <summary>
        /// Размер файла
        /// </summary>
        [DataMemberAttribute()]
        public long Length {
            get {
                return this.LengthField;
            }
            set {
                if ((this.LengthField.Equals(value) != true)) {
                    this.LengthField = value;
                    this.RaisePropertyChanged("Length");
                }
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

namespace garmenia.SK_LoadFile
{
    /// <summary>
    /// Загрузка файла сервера и выгрузка на него
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    public partial class LoadFileClient : ClientBase<ILoadFile>, ILoadFile {
        
        public LoadFileClient() {
        }
        
        public LoadFileClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public LoadFileClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public LoadFileClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public LoadFileClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        /// <summary>
        /// Запись частика файла на сервер
        /// </summary>
        public string WritePartFile(FilePlaceInfo file, byte[] buff) {
            return base.Channel.WritePartFile(file, buff);
        }
        
        /// <summary>
        /// Проверить размер записанного файла
        /// </summary>
        public string CheckFile(FilePlaceInfo file, long length) {
            return base.Channel.CheckFile(file, length);
        }
        
        /// <summary>
        /// Получить информацию о файле
        /// </summary>
        public string GetFileInfo(out int countBlock, out long length, out string hash, FilePlaceInfo file) {
            return base.Channel.GetFileInfo(out countBlock, out length, out hash, file);
        }
        
        /// <summary>
        /// Получить блок файла
        /// </summary>
        public string GetFileBlock(out byte[] buff, FilePlaceInfo file, int blockNum) {
            return base.Channel.GetFileBlock(out buff, file, blockNum);
        }
        
        /// <summary>
        /// Получить информацию о файле
        /// </summary>
        public string GetFileInfoV2(out int countBlock, out long length, out string hash, FilePlaceInfo file) {
            return base.Channel.GetFileInfoV2(out countBlock, out length, out hash, file);
        }
        
        /// <summary>
        /// Получить блок файла
        /// </summary>
        public string GetFileBlockV2(out byte[] buff, FilePlaceInfo file, int blockNum) {
            return base.Channel.GetFileBlockV2(out buff, file, blockNum);
        }
        
        /// <summary>
        /// Запись лога для печати
        /// </summary>
        public string SetInLogPrint(int userId, string contents, uint copyNum, uint strNum, string typeRes, string printer) {
            return base.Channel.SetInLogPrint(userId, contents, copyNum, strNum, typeRes, printer);
        }
        
        /// <summary>
        /// Запись лога для файлов с именем файла
        /// </summary>
        public string SetInLogFileSave(int userId, string fileName) {
            return base.Channel.SetInLogFileSave(userId, fileName);
        }
    }
}
