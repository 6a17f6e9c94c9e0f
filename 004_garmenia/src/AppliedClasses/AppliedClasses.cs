/*
 * Plain data holders for a user session, the applied system, task files and an organization
 * record, plus XML file persistence for the organization. AppliedUserInfo and OrgSys create their
 * nested objects in their constructors, so callers can fill fields straight away without null
 * checks. InfoOrg.Serialize and InfoOrg.Deserialize round-trip an InfoOrg through a UTF-8 XML
 * file, by default config.org in the current directory. Both report failure through their return
 * value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace AppliedClasses
{
    public class AppliedUserInfo
    {
        public AppliedUser User;
        public AppliedSystem AppliedSystem;
        public List<AppliedFile> Tasks;

        public AppliedUserInfo()
        {
            User = new AppliedUser();
            AppliedSystem = new AppliedSystem();
            Tasks = new List<AppliedFile>();
        }

        public int UserId
        {
            get
            {
                // A missing user or an unset Id maps to -1, so callers always get a plain int. A
                // freshly constructed AppliedUserInfo returns -1, because its AppliedUser starts
                // with Id null.
                if (User == null || !User.Id.HasValue) return -1;
                return User.Id.Value;
            }
        }

        public string Fio
        {
            // Returns null only when User itself is null; otherwise it passes AppliedUser.Fio
            // through.
            get { return User == null ? null : User.Fio; }
        }
    }

    public class AppliedFile
    {
        public string File, Name, RoleId, RoleName, CreateDate, Version;
        public AppliedFileType Type;
        public Dictionary<string, int> ListPermit;
    }

    public class AppliedUser
    {
        public int? Id;
        public string FirstName;
        public string FamilyName;
        public string SecondaryName;
        public string Subdiv;
        public string SubdivType;
        public string SessionId;

        public AppliedUser()
        {
            FirstName = null;
            FamilyName = null;
            SecondaryName = null;
            Id = null;
            Subdiv = null;
            SubdivType = null;
            SessionId = null;
        }

        public string Fio
        {
            // Null parts concatenate as empty strings, Trim drops leading and trailing spaces, and
            // Replace turns each double space into one. For example, FamilyName "A", FirstName
            // null and SecondaryName "B" give "A  B", which becomes "A B".
            get { return (FamilyName + " " + FirstName + " " + SecondaryName).Trim().Replace("  ", " "); }
        }
    }

    public class AppliedSystem
    {
        public int Id;
        public string Name;
        public string Desc;
        public string Address;
    }

    public class InfoOrg
    {
        public int Id;
        public string FullName;
        public string ShortName;
        public string AdminName;
        public string AdminLogin;
        public string Email;
        public string Phone;
        public DateTime ConnectDate;

        public string Serialize(string fileName = "config.org")
        {
            StreamWriter sw = null;
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(InfoOrg));
                // Passing false makes the writer replace an existing file rather than append to
                // it. The finally block closes the writer even when serialization throws.
                sw = new StreamWriter(fileName, false, Encoding.UTF8);
                xs.Serialize(sw, this);
            }
            catch (Exception ex)
            {
                return "Ошибка сохранения параметров в файл '" + fileName + "'\r\nПричина:" + ex.Message;
            }
            finally
            {
                if (sw != null) sw.Close();
            }

            return null;
        }

        public static InfoOrg Deserialize(string fileName = "config.org")
        {
            // A missing file, a failed open and a parse error all yield null, so the result can't
            // tell these cases apart.
            if (!File.Exists(fileName)) return null;
            FileStream fs = null;
            StreamReader sr = null;
            try
            {

                var xs = new XmlSerializer(typeof(InfoOrg));
                fs = new FileStream(fileName, FileMode.Open);
                sr = new StreamReader(fs, Encoding.UTF8);
                var org = (InfoOrg)xs.Deserialize(sr);
                return org;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }

                if (sr != null)
                {
                    sr.Close();
                    sr.Dispose();
                }
            }
        }
    }

    public class OrgSys
    {
        public AppliedSystem System;
        public InfoOrg Org;
        public string Name;
        public string Address;
        public int? Port;
        public string CreateDate;

        public OrgSys()
        {
            System = new AppliedSystem();
            Org = new InfoOrg();
        }
    }
}
