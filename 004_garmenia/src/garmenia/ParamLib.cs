/*
 * Holds one user's session for a library file: the user and system details, paths, certificate,
 * connection and permission list. The permission list is set once through SetPermit. It is
 * searched by LibFile, ignoring case, for the role and for permission values. Create copies the
 * session for another library file and shares the same path object, certificate, connection and
 * permission list.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using AppliedClasses;

namespace garmenia {
    public class ParamLib {
        private string _error;
        public readonly BsPaths BsPaths;
        private List<AppliedFile> _listTask;

        private AppliedUser _user;
        private AppliedSystem _system;

        /// <summary>
        /// -1 when the user has no Id.
        /// </summary>
        public int UserId => _user.Id ?? -1;
        public string SessionId => _user.SessionId;
        public string ServerName => _system.Address;
        public IConnection Connection { get; private set; }
        public string Fio => _user.Fio;
        public string BsSysId => _system.Id.ToString();
        public string BsSysName => _system.Name;

        public string Error {
            get => _error;
            // Only the first non-null value written is kept; later writes are ignored until
            // Dispose clears it.
            set { if (_error == null) _error = value; }
        }
        public string LibFile { get; private set; }
        /// <summary>
        /// Both role properties need SetPermit to have been called and an entry whose File equals
        /// LibFile; the first such entry is used.
        /// </summary>
        public string RoleId => _listTask.Find(x => x.File.Equals(LibFile, System.StringComparison.OrdinalIgnoreCase)).RoleId;
        public string RoleName => _listTask.Find(x => x.File.Equals(LibFile, System.StringComparison.OrdinalIgnoreCase)).RoleName;

        /// <summary>
        /// Ignored once a list is set, so the first list stays until Dispose clears it.
        /// </summary>
        public void SetPermit(List<AppliedFile> permit) { if (_listTask == null) _listTask = permit; }
        public X509Certificate2 Certificate { get; private set; }

        public ParamLib(AppliedUserInfo user, BsPaths bsPaths,
            X509Certificate2 cert, IConnection con, string libFile = null)
        {
            // The user and the system are both required, and a missing one throws an
            // ArgumentException that names it.
            if (user == null) throw new System.ArgumentException("AppliedUserInfo");
            this._user = user.User;
            if (this._user == null) throw new System.ArgumentException("AppliedUserInfo.User");
            this._system = user.AppliedSystem;
            if (this._system == null) throw new System.ArgumentException("AppliedUserInfo.System");
            
            BsPaths = bsPaths;
            _error = null;
            _listTask = null;
            Connection = con;
            Certificate = cert;
            LibFile = libFile;
        }

        /// <summary>
        /// Copies the session for another library file.
        /// </summary>
        public ParamLib Create(string libFile)
        {
            if (string.IsNullOrWhiteSpace(libFile)) throw new System.ArgumentException("libFile");

            var appUser = new AppliedUserInfo()
            {
                AppliedSystem = this._system,
                User = this._user
            };
           var p = new ParamLib(appUser, BsPaths, Certificate, Connection, libFile);
           p.SetPermit(_listTask);
           return p;
        }

        /// <summary>
        /// Clears only the error and the permission list, so SetPermit can assign a new list
        /// afterward; the connection and certificate are not touched.
        /// </summary>
        public void Dispose()
        {
            _error = null;
            _listTask = null;
        }

        /// <summary>
        /// Returns the value for sMarker from the first entry whose File matches LibFile. Returns
        /// -1 when there is no such entry, the entry has no permit list, or the marker is missing.
        /// SetPermit must have been called first.
        /// </summary>
        public int GetPermit(string sMarker)
        {
            int iMarker = -1;
            foreach (var file in _listTask) {
                if (!file.File.Equals(LibFile, System.StringComparison.OrdinalIgnoreCase)) continue;

                if((file.ListPermit == null) ||
                   (!file.ListPermit.TryGetValue(sMarker, out iMarker)))
                {
                    return -1;
                }
                return iMarker;
            }
            return iMarker;
        }
    }
}
