/*
 * Static helpers for two jobs: calling a remote procedure through a caller-supplied RealService
 * delegate, and keeping per-module key=value settings in text files. One InvokeService overload
 * shows failures in a MessageBox and returns null. The other shows no UI and returns a data set
 * carrying a MESSAGE table instead. The settings methods share the LocalSettings folder under the
 * application start folder, with one file per module named after the module plus ".cfg". Those
 * files are read and written in code page 1251.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Windows.Forms;
// ReSharper disable UnusedParameter.Global
// ReSharper disable MemberCanBePrivate.Global

namespace garmenia
{
    //оставлено для совместимости с существующими библиотеками
    public class GlobC
    {
        #region Вызов службы с GUI (MessageBox)
        //PrRez в message - если установлен, то ответы вида PrRez 'Info' нормально показываются в MessageBox
        //Но по хорошему нужно отказаться от MessageBox.Hide, и формировать структуру ответов пересылаемую S_GetLogApplied

        /// <summary>
        /// Вызов Hi_GetStructure
        /// </summary>
        /// <param name="nmProcedure"></param>
        /// <param name="nmParam"></param>
        /// <param name="valParam"></param>
        /// <param name="typeParam"></param>
        /// <param name="nmCur"></param>
        /// <param name="sTitleErr"></param>
        /// <returns></returns>
        public static DataSet InvokeService(string nmProcedure, string[] nmParam, object[] valParam, int[] typeParam, string[] nmCur, string sTitleErr, RealService rc)
        {
            DataSet ds = null;
            try
            {
                // The delegate performs the actual call, and all five arguments pass to it
                // unchanged.
                ds = rc.Invoke(nmProcedure, nmParam, valParam, typeParam, nmCur);
            }
            catch (Exception ex)
            {
                // On an exception the user sees the title, the message and the stack trace, and
                // the caller gets null.
                MessageBox.Show(sTitleErr + " (exception):\r\n" + ex.Message + "\r\n" + ex.StackTrace);
                if (ds != null)
                    ds.Dispose();
                return null;
            }

            // A null result and a data set with no tables both count as an empty reply.
            if (ds == null || ds.Tables.Count == 0)
            {
                MessageBox.Show(sTitleErr + " (empty)");
                return null;
            }

            // A table named MESSAGE in the reply marks an error. The INFO and FULL fields of its
            // first row are shown, and the data set is disposed, so callers receive null rather
            // than partial data.
            if (ds.Tables["MESSAGE"] != null)
            {
                string s;
                try
                {
                    // If MESSAGE has no rows or lacks either column, the exception text prefixed
                    // with "(view)" is shown instead.
                    s = ds.Tables["MESSAGE"].Rows[0]["INFO"].ToString() + "\r\n" + ds.Tables["MESSAGE"].Rows[0]["FULL"].ToString();
                }
                catch (System.Exception ex)
                { s = "(view)" + ex.Message; }
                MessageBox.Show(sTitleErr + " (error):\r\n" + s);
                ds.Dispose();
                return null;
            }
            return ds;
        }
        /// <summary>
        /// Для экономии на размере сообщения переделано на использование службы
        /// </summary>
        /// <param name="nmProcedure"></param>
        /// <param name="nmParam"></param>
        /// <param name="valParam"></param>
        /// <param name="typeParam"></param>
        /// <param name="nmCur"></param>
        /// <returns></returns>
        public static DataSet InvokeService(string nmProcedure, string[] nmParam, object[] valParam, int[] typeParam, string[] nmCur, RealService rc)
        {
            DataSet ds;
            try
            {
                ds = rc.Invoke(nmProcedure, nmParam, valParam, typeParam, nmCur);
            }
            catch (Exception ex)
            {
                // Builds a one-row MESSAGE table with INFO, TYPE, CODE and FULL columns: the
                // exception message, "Error", "-1" and the stack trace. Callers can then detect a
                // failed call by the MESSAGE table, the same table the other overload checks in a
                // reply.
                ds = new DataSet();
                ds.Tables.Add("MESSAGE");
                ds.Tables["MESSAGE"].Columns.Add("INFO", typeof(string));
                ds.Tables["MESSAGE"].Columns.Add("TYPE", typeof(string));
                ds.Tables["MESSAGE"].Columns.Add("CODE", typeof(string));
                ds.Tables["MESSAGE"].Columns.Add("FULL", typeof(string));
                var r = ds.Tables["MESSAGE"].NewRow();
                r["INFO"] = ex.Message;
                r["TYPE"] = "Error";
                r["CODE"] = "-1";
                r["FULL"] = ex.StackTrace;
                ds.Tables["MESSAGE"].Rows.Add(r);
            }
            return ds;
        }

        /// <summary>
        /// Matches both InvokeService overloads, which forward their first five arguments to it as
        /// they are.
        /// </summary>
        public delegate DataSet RealService(string nmProcedure, string[] nmParam, object[] valParam, int[] typeParam, string[] nmCur);

        #endregion Вызов службы с GUI

        /// <summary>
        /// Очистка настроек модуля из файла
        /// </summary>
        /// <param name="sModuleName">Имя модуля</param>
        public static void ClearLocalSettings(string sModuleName)
        {
            var sDir = Path.Combine(Application.StartupPath, "LocalSettings");
            if (!Directory.Exists(sDir))
            {
                try
                {
                    Directory.CreateDirectory(sDir);
                }
                catch
                {
                }
            }

            var sFileName = Path.Combine(sDir, sModuleName + ".cfg");

            try
            {
                // File.Delete does nothing when the file doesn't exist, and any other failure is
                // swallowed, so clearing is best-effort.
                File.Delete(sFileName);
            }
            // ReSharper disable EmptyGeneralCatchClause
            catch
            {
            }
            // ReSharper restore EmptyGeneralCatchClause
        }

        /// <summary>
        /// Запись параметра настроек модуля в файл
        /// </summary>
        /// <param name="sModuleName">Имя модуля</param>
        /// <param name="sParamName">Имя параметра</param>
        /// <param name="sValue">Значение параметра</param>
        public static void WriteLocalSettings(string sModuleName, string sParamName, string sValue)
        {
            var sDir = Path.Combine(Application.StartupPath, "LocalSettings");
            if (!Directory.Exists(sDir))
            {
                try
                {
                    Directory.CreateDirectory(sDir);
                }
                catch
                {
                }
            }

            var sFileName = Path.Combine(sDir, sModuleName + ".cfg");

            // Collects the existing lines in file order, growing the array by one per line. It
            // stays null when the file is missing or empty.
            string[] arrFile = null;
            if (File.Exists(sFileName))
            {
                using (var sr = new StreamReader(sFileName, Encoding.GetEncoding(1251)))
                {
                    string s;
                    while ((s = sr.ReadLine()) != null)
                    {
                        if (arrFile == null)
                            arrFile = new string[1];
                        else
                            Array.Resize(ref arrFile, arrFile.Length + 1);
                        arrFile[arrFile.Length - 1] = s;
                    }
                    sr.Close();
                    sr.Dispose();
                }
                // The file is deleted and then rewritten in full, keeping every line in its
                // original order except those for this parameter.
                File.Delete(sFileName);
            }

            {
                var bFnd = false;
                // Append mode is used, but after the delete this creates a new file.
                using (var sw = new StreamWriter(sFileName, true, Encoding.GetEncoding(1251)))
                {

                    if (arrFile != null)
                    {
                        for (var i = 0; i < arrFile.Length; i++)
                        {
                            // Duplicate lines of the parameter all receive the new value.
                            if (arrFile[i].StartsWith(sParamName + "="))
                            {
                                sw.WriteLine(sParamName + "=" + sValue);
                                bFnd = true;
                            }
                            else
                            {
                                sw.WriteLine(arrFile[i]);
                            }
                        }
                    }
                    // A parameter not found (or no file) is added as the last line. For example,
                    // lines "X=1" and "Y=2" with parameter Y and value 5 become "X=1" and "Y=5".
                    // With parameter Z and value 3 they become "X=1", "Y=2", "Z=3".
                    if (!bFnd)
                    {
                        sw.WriteLine(sParamName + "=" + sValue);
                    }

                    sw.Flush();

                    sw.Close();
                    sw.Dispose();
                }
            }
        }

        /// <summary>
        /// Чтение параметра настроек модуля из файла
        /// </summary>
        /// <param name="sModuleName">Имя модуля</param>
        /// <param name="sParamName">Имя параметра</param>
        /// <returns>Значение параметра</returns>
        public static string ReadLocalSettings(string sModuleName, string sParamName)
        {
            var sDir = Path.Combine(Application.StartupPath, "LocalSettings");
            if (!Directory.Exists(sDir))
            {
                try
                {
                    Directory.CreateDirectory(sDir);
                }
                catch
                {
                    // If the folder can't be created, the result is null, the same as for an
                    // absent parameter.
                    return null;
                }
            }

            var sFileName = Path.Combine(sDir, sModuleName + ".cfg");
            // A module whose settings were never written has no file yet.
            if (!File.Exists(sFileName))
                return null;

            var sr = new StreamReader(sFileName, Encoding.GetEncoding(1251));
            try
            {
                string s;
                while ((s = sr.ReadLine()) != null)
                {
                    // The first line starting with the name and "=" wins. The value is everything
                    // after that first "=", so reading Y from the line "Y=a=b" returns "a=b".
                    if (s.StartsWith(sParamName + "="))
                    {
                        sr.Close();
                        sr.Dispose();
                        return s.Substring(sParamName.Length + 1);
                    }
                }
                sr.Close();
                sr.Dispose();
            }
            finally
            {
                if (sr != null) sr.Dispose();
            }
            // Reached when no line starts with the name and "=".
            return null;
        }
    }
}
