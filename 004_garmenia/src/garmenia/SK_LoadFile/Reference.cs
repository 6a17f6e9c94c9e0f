namespace garmenia.SK_LoadFile {
    using System.Runtime.Serialization;
    using System;
    
    
    public partial class FilePlaceInfo {
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DirectoryField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string NameField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Directory {
            get {
                return this.DirectoryField;
            }
            set {
                this.DirectoryField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name {
            get {
                return this.NameField;
            }
            set {
                this.NameField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="SK_LoadFile.ILoadFile", SessionMode=System.ServiceModel.SessionMode.NotAllowed)]
    public interface ILoadFile {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILoadFile/WritePartFile", ReplyAction="http://tempuri.org/ILoadFile/WritePartFileResponse")]
        string WritePartFile(garmenia.SK_LoadFile.FilePlaceInfo file, byte[] buff);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILoadFile/CheckFile", ReplyAction="http://tempuri.org/ILoadFile/CheckFileResponse")]
        string CheckFile(garmenia.SK_LoadFile.FilePlaceInfo file, long length);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILoadFile/GetFileInfo", ReplyAction="http://tempuri.org/ILoadFile/GetFileInfoResponse")]
        string GetFileInfo(out int countBlock, out long length, out string hash, garmenia.SK_LoadFile.FilePlaceInfo file);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILoadFile/GetFileBlock", ReplyAction="http://tempuri.org/ILoadFile/GetFileBlockResponse")]
        string GetFileBlock(out byte[] buff, garmenia.SK_LoadFile.FilePlaceInfo file, int blockNum);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILoadFile/GetFileInfoV2", ReplyAction="http://tempuri.org/ILoadFile/GetFileInfoV2Response")]
        string GetFileInfoV2(out int countBlock, out long length, out string hash, garmenia.SK_LoadFile.FilePlaceInfo file);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILoadFile/GetFileBlockV2", ReplyAction="http://tempuri.org/ILoadFile/GetFileBlockV2Response")]
        string GetFileBlockV2(out byte[] buff, garmenia.SK_LoadFile.FilePlaceInfo file, int blockNum);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILoadFile/SetInLogPrint", ReplyAction="http://tempuri.org/ILoadFile/SetInLogPrintResponse")]
        string SetInLogPrint(int userId, string contents, uint copyNum, uint strNum, string typeRes, string printer);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILoadFile/SetInLogFileSave", ReplyAction="http://tempuri.org/ILoadFile/SetInLogFileSaveResponse")]
        string SetInLogFileSave(int userId, string fileName);
    }
}
