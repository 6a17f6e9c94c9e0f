/*
 * Fills an RTF template with values from XML data and writes the result to a file, and also finds
 * an application's path in the registry and runs an external program. Tags in the template are
 * delimited by "~*" and "*~": a field tag "~*Table:Column*~" is replaced with a value looked up
 * under /NewDataSet, "~*Table:@COUNT*~" with a record count, "~*@ROWNUM*~" with a running counter,
 * and a "~*begscan(Table)*~ ... ~*endscan(Table)*~" block is repeated once per Table record. The
 * DataSet overload renders the whole output as a string in CreateRtfMemory and then saves it,
 * while the XmlDocument overloads go through StartFile to CreateRtfFile, which streams each piece
 * straight to the output writer. Both renderers recurse into blocks on a copy of the data,
 * deleting each record after its pass, and share the row counter by reference. Public entry points
 * return a negative number on failure and put a message in sErr.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Data;
using Microsoft.Win32;

namespace VELMEVIK
{
    public class RtfFromPattern
    {
        /// <summary>
        /// Both reading the template and writing the result use this single-byte Cyrillic code
        /// page, so template text that is not replaced is written back in the same encoding it was
        /// read in.
        /// </summary>
        private static readonly Encoding _encoding = Encoding.GetEncoding("windows-1251");

        /// <summary>
        /// Returns the start of the first occurrence of pattern in source at or after startIndex,
        /// or -1. Candidates for the first character come from string.IndexOf, limited to positions
        /// where the whole pattern still fits, and then the second and remaining characters are
        /// checked. Example: source "ab~*x*~" with pattern "*~" gives MaxIndex 6; IndexOf finds '*'
        /// at 3, but source[4] is 'x', so the search resumes and finds 5, where source[6] is '~',
        /// and 5 is returned.
        /// </summary>
        private static int FastIndexOf(string source, string pattern, int startIndex)
        {
            if (pattern == null)
                return -1;
            if (pattern.Length == 0)
                return 0;
            if (pattern.Length == 1)
                return source.IndexOf(pattern[0]);

            // MaxIndex is one past the last start position where the pattern fits, so the IndexOf
            // counts below never run past the end and source[index + i] stays in range.
            int MaxIndex = source.Length - pattern.Length + 1;
            if (MaxIndex < 1)
                return -1;
            if (startIndex > MaxIndex)
                return -1;

            char first = pattern[0];
            char second = pattern[1];
            int index = source.IndexOf(first, startIndex, MaxIndex - startIndex);

            bool found;
            while (index != -1)
            {
                if (source[index + 1] != second)
                {
                    // ++index moves past the rejected candidate before MaxIndex - index is worked
                    // out, because C# evaluates arguments left to right, so the count shrinks
                    // along with the start.
                    index = source.IndexOf(first, ++index, MaxIndex - index);
                    continue;
                }
                found = true;
                for (int i = 2; i < pattern.Length; i++)
                    if (source[index + i] != pattern[i])
                    {
                        found = false;
                        break;
                    }
                if (found)
                    return index;
                index = source.IndexOf(first, ++index, MaxIndex - index);
            }
            return -1;
        }

        /// <summary>
        /// StringBuilder version used by the streaming renderer. It follows the same scheme, but
        /// first-character candidates come from the char overload below, where caseSensitive
        /// applies, while the second and later characters are always compared exactly.
        /// </summary>
        private static int FastIndexOf(StringBuilder source, string pattern, int startIndex, bool caseSensitive)
        {
            if (pattern == null)
                return -1;
            if (pattern.Length == 0)
                return 0;
            if (pattern.Length == 1)
                return FastIndexOf(source, pattern[0], startIndex, caseSensitive);

            int MaxIndex = source.Length - pattern.Length + 1;
            if (MaxIndex < 1)
                return -1;

            char first = pattern[0];
            char second = pattern[1];
            int index = FastIndexOf(source, first, startIndex, caseSensitive);

            bool found;
            while (index != -1)
            {
                if (source[index + 1] != second)
                {
                    index = FastIndexOf(source, first, ++index, caseSensitive);
                    continue;
                }
                found = true;
                for (int i = 2; i < pattern.Length; i++)
                    if (source[index + i] != pattern[i])
                    {
                        found = false;
                        break;
                    }
                if (found)
                    return index;
                index = FastIndexOf(source, first, ++index, caseSensitive);
            }
            return -1;
        }

        /// <summary>
        /// Linear scan from startIndex; when caseSensitive is false both characters are compared
        /// after char.ToUpper. A NUL pattern or an empty builder gives -1.
        /// </summary>
        private static int FastIndexOf(StringBuilder source, char pattern, int startIndex, bool caseSensitive)
        {
            if (pattern == char.MinValue)
                return -1;
            int len = source.Length;
            if (len == 0)
                return -1;
            for (int i = startIndex; i < len; i++)
                if (caseSensitive)
                {
                    if (source[i] == pattern)
                        return i;
                }
                else
                {
                    if (char.ToUpper(source[i]) == char.ToUpper(pattern))
                        return i;
                }
            return -1;
        }

        /// <summary>
        /// Copies length characters starting at startIndex into a new builder, so later changes to
        /// either builder do not affect the other.
        /// </summary>
        private static StringBuilder SubStringBuilder(StringBuilder source, int startIndex, int length)
        {
            StringBuilder sb = new StringBuilder(length);
            for (int i = startIndex; i < startIndex + length; i++)
                sb.Append(source[i]);

            return sb;
        }

        /// <summary>
        /// Renders the DataSet with the in-memory renderer and creates resultFile only once the
        /// whole text is ready, so a template error leaves no output file. Returns 1 on success, or
        /// -1 with sErr set when StartDataSet returns null.
        /// </summary>
        public static int GenerateRtfFile(string patternFile, DataSet dsData, string resultFile, ref string sErr)
        {
            string res = StartDataSet(patternFile, dsData, ref sErr);
            if (res == null)
                return -1;
            StreamWriter sw = new StreamWriter(resultFile, false, _encoding);
            sw.Write(res);
            sw.Close();
            sw.Dispose();
            return 1;
        }

        /// <summary>
        /// Reads the whole template, turns the DataSet into an XmlDocument through GetXml and
        /// renders it in memory. The /NewDataSet paths used in rendering match the root element
        /// GetXml writes for a DataSet that keeps its default name. A missing template returns null
        /// with sErr set.
        /// </summary>
        private static string StartDataSet(string patternFile, DataSet dsData, ref string sErr)
        {
            if (!File.Exists(patternFile))
            {
                sErr = "Не найден файл шаблона: " + patternFile;
                return null;
            }

            string sPattern;
            using (StreamReader sr = new StreamReader(patternFile, _encoding))
            {
                sPattern = sr.ReadToEnd();
                sr.Close();
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(dsData.GetXml());
            // Row numbering starts at 1, and the counter is passed by reference through every
            // nested pass, so numbers continue across blocks.
            int rowNum = 1;
            return CreateRtfMemory(sPattern, xmlDoc, ref rowNum, ref sErr);
        }

        public static int GenerateRtfFile(string patternFile, XmlDocument xml, string resultFile, ref string sErr)
        {
            return StartFile(resultFile, patternFile, xml, ref sErr);
        }

        /// <summary>
        /// Asks the user for an output name in a save dialog. Cancelling returns -1 with a message
        /// in sErr, and nothing is rendered.
        /// </summary>
        public static int GenerateRtfFile(string patternFile, XmlDocument xml, ref string sErr)
        {
            SaveFileDialog dlg = new SaveFileDialog
                                     {AddExtension = true, DefaultExt = "rtf", Filter = "rtf|*.rtf"};

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                string fileName = dlg.FileName;
                return StartFile(fileName, patternFile, xml, ref sErr);
            }
            else
            {
                sErr = "Вы не выбрали имя создаваемого файла";
                return -1;
            }
        }


        /// <summary>
        /// Renders to resultFile and then asks the shell to open it with the program associated
        /// with its extension. Failures while opening are only shown in a message box, so once
        /// rendering has succeeded the method returns 1 even if nothing opened.
        /// </summary>
        public static int GenerateRtfFileAndOpen(string patternFile, XmlDocument xml, string resultFile, ref string sErr)
        {
            int res = StartFile(resultFile, patternFile, xml, ref sErr);
            if (res < 0)
                return res;
            try
            {
                // Lets pending window messages be processed before the viewer is launched.
                Application.DoEvents();

                try
                {
                	Process.Start(resultFile);
                }
                catch(Exception ex)
                {
                	MessageBox.Show(ex.Message);
                }


            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Ошибка при работа с MS Word");
            }
            return 1;
        }

        /// <summary>
        /// Shared by the XmlDocument overloads: checks and reads the template, opens the output for
        /// overwriting and streams the rendered result into it. Each setup failure returns -1 with
        /// its own message in sErr; otherwise the renderer's result is returned.
        /// </summary>
        private static int StartFile(string fileName, string patternFile, XmlNode xml, ref string sErr)
        {
            if (!File.Exists(patternFile))
            {
                sErr = "Не найден файл шаблона: " + patternFile;
                return -1;
            }

            string sPattern;
            // Any exception while reading, such as the file being locked by another program, is
            // reported as the template being in use.
            try
            {
                using (StreamReader sr = new StreamReader(patternFile, _encoding))
                {
                    sPattern = sr.ReadToEnd();
                    sr.Close();
                }
            }
            catch
            {
                sErr = "Файл шаблона уже был открыт. Попробуйте попозже.";
                return -1;
            }

            int rowNum = 1;
            StreamWriter sw;
            try
            {
                sw = new StreamWriter(fileName, false, _encoding);
            }
            catch
            {
                sErr = "Файл c данными занят. Укажите другое имя";
                return -1;
            }
            // The finally block closes the writer on every path, so when rendering fails, the text
            // written up to that point stays in the output file.
            try
            {
                return CreateRtfFile(sw, sPattern, xml, ref rowNum, ref sErr);
            }
            finally
            {
                sw.Close();
            }
        }

        /// <summary>
        /// Rewrites the pattern string tag by tag: each tag found at position i is replaced in
        /// place, and the next search starts again at i because the replacement may be shorter or
        /// longer than the tag. Returns the finished text, or null with sErr set on a template
        /// error.
        /// </summary>
        private static string CreateRtfMemory(string sPattern, XmlNode xml, ref int rowNum, ref string sErr)
        {
            for (int i = FastIndexOf(sPattern, "~*", 0); i >= 0; i = FastIndexOf(sPattern, "~*", i))
            {
                int j = FastIndexOf(sPattern, "*~", i + 1);
                // A "~*" with no "*~" after it ends processing, and the rest of the pattern is
                // returned as it is.
                if (j <= 0)
                    break;

                string s = sPattern.Substring(i, j - i + 2);

                if (s.ToLower().Contains("endscan("))
                {
                    sErr = "Ошибка в шаблоне, найден endscan без begscan: " + s;
                    return null;
                }

                if (s.ToLower().Contains("begscan("))
                {
                    // The block name is the text between the first '(' and the first ')', so
                    // "~*begscan(Rows)*~" gives "Rows".
                    string sNodeName = s.Substring(s.IndexOf('(') + 1, s.IndexOf(')') - s.IndexOf('(') - 1);
                    string sEndScan = "~*endscan(" + sNodeName + ")*~";

                    string sReplace = null;
                    j = FastIndexOf(sPattern, sEndScan, 0);
                    if (j <= 0)
                    {
                        sErr = "Ошибка в шаблоне, найден begscan без endscan: " + s;
                        return null;
                    }

                    string sPatternScan = sPattern.Substring(i, j + sEndScan.Length - i);
                    // The begscan and endscan tags have the same length, so dropping that length
                    // from each end leaves just the body. Example: in
                    // "~*begscan(R)*~xy~*endscan(R)*~" each tag is 14 characters and the body is
                    // "xy".
                    string sSubPattern = sPatternScan.Substring(sEndScan.Length, sPatternScan.Length - 2 * sEndScan.Length);

                    XmlDocument xmlClone = new XmlDocument();
                    // Records are deleted from a copy loaded from InnerXml, so the caller's data
                    // and any later blocks still see every record.
                    xmlClone.LoadXml(xml.InnerXml);

                    XmlNodeList textNodeList = xmlClone.SelectNodes("/NewDataSet/" + sNodeName);
                    if (textNodeList != null)
                        for (int j1 = 0; j1 < textNodeList.Count; j1++)
                        {
                            XmlNode xn = textNodeList[j1];
                            string sRecord = CreateRtfMemory(sSubPattern, xmlClone, ref rowNum, ref sErr);
                            if (sRecord == null)
                                return null;
                            sReplace += sRecord;
                            // Field lookups inside the block look in the first record, so removing
                            // each record after its pass lets the next pass see the next record.
                            // ChildNodes[0] is taken to be the root element. @COUNT inside the
                            // block counts only what remains: with 3 records the passes see 3, 2,
                            // then 1.
                            xmlClone.ChildNodes[0].RemoveChild(xn);
                        }
                    // Replace swaps every identical copy of this block text at once.
                    sPattern = sPattern.Replace(sPatternScan, sReplace);
                }
                else
                {
                    string sPath = null;
                    string sV;
                    // Splits "~*Rows:Name*~" into sV "Rows" and sPath "/Name": the path first
                    // takes everything after the colon, "/Name*~", and then loses its last two
                    // characters.
                    if (s.Contains(":"))
                    {
                        sV = s.Substring(2, s.IndexOf(":", StringComparison.Ordinal) - 2);
                        sPath = "/" + s.Substring(s.IndexOf(":", StringComparison.Ordinal) + 1);
                        sPath = sPath.Remove(sPath.Length - 2);
                    }
                    else
                        sV = s.Substring(2, s.Length - 4);
                    string sResult = null;
                    // Each @ROWNUM tag takes the current counter and advances it. Because Replace
                    // then swaps every identical tag text, repeated @ROWNUM tags met in the same
                    // pass all get the same number.
                    if (sV == "@ROWNUM")
                    {
                        sResult = rowNum.ToString();
                        rowNum++;
                    }
                    else if (sPath == "/@COUNT")
                    {
                        // Counts the records named sV that are still present in the document
                        // passed in; inside a block, that document is the shrinking copy.
                        XmlNodeList textNodeList = xml.SelectNodes("/NewDataSet/" + sV);
                        sResult = textNodeList == null ? "0" : textNodeList.Count.ToString();
                    }
                    else
                    {
                        // The field is looked up in the first record alone ("[1]"). A field that
                        // record lacks (GetXml leaves a null column out) leaves sResult null.
                        XmlNode textNode = xml.SelectSingleNode("/NewDataSet/" + sV + "[1]" + sPath);
                        if (textNode != null)
                            sResult = textNode.FirstChild == null ? "" : textNode.FirstChild.Value;
                    }
                    // A null sResult makes Replace delete the tag, so a missing field comes out as
                    // empty text.
                    sPattern = sPattern.Replace(s, sResult);
                }
            }
            return sPattern;
        }

        /// <summary>
        /// Streaming counterpart of CreateRtfMemory: the pattern is never rewritten, and curpos
        /// marks how far it has been written out. For each tag, the unchanged text from the
        /// previous curpos up to the tag is written, followed by the tag's value or its block
        /// output, and the text after the last tag is written at the end. Example: in "A~*R:x*~B"
        /// the tag occupies positions 1 to 7, so "A" and the value are written, curpos becomes 8,
        /// and the final write adds "B". Returns 1, or -1 with sErr set.
        /// </summary>
        private static int CreateRtfFile(StreamWriter sw, string sPatternIn, XmlNode xml, ref int rowNum, ref string sErr)
        {
            StringBuilder sPattern = new StringBuilder(sPatternIn);
            // An empty pattern, including an empty block body, returns -1 without putting a
            // message in sErr.
            if (sPattern.Length == 0)
                return -1;

            int j;
            int curpos = 0;

            int i = FastIndexOf(sPattern, "~*", 0, false);
            while (i >= 0)
            {
                int prevPos = curpos;
                curpos = FastIndexOf(sPattern, "*~", i + 1, false);
                // An unterminated "~*" stops processing, and the rest of the pattern from the end
                // of the previous tag is written unchanged.
                if (curpos <= 0)
                {
                    curpos = prevPos;
                    break;
                }

                StringBuilder s = SubStringBuilder(sPattern, i, curpos - i + 2);

                if (FastIndexOf(s, "endscan(", 0, false) >= 0)
                {
                    sErr = "Ошибка в шаблоне, найден endscan без begscan: " + s;
                    return -1;
                }

                StringBuilder sRowName = new StringBuilder(s.Length);

                if (FastIndexOf(s, "begscan(", 0, false) >= 0)
                {
                    // Collects the characters between the first '(' and the following ')' of the
                    // tag as the block name.
                    bool bStart = false;
                    for (j = 0; j < s.Length; j++)
                    {
                        if (s[j] == ')') break;
                        if (bStart)
                            sRowName.Append(s[j]);
                        if (s[j] == '(')
                            bStart = true;
                    }

                    string sEndScan = "~*endscan(" + sRowName + ")*~";

                    // The endscan is searched after this begscan, so a later block with the same
                    // name is closed by its own endscan.
                    curpos = FastIndexOf(sPattern, sEndScan, i, false);
                    if (curpos <= 0)
                    {
                        sErr = "Ошибка в шаблоне, найден begscan без endscan: " + s;
                        return -1;
                    }

                    // The body runs from the end of the begscan tag to the start of the endscan
                    // tag, which depends on the two tags having the same length.
                    StringBuilder sSubPattern = SubStringBuilder(sPattern, i + sEndScan.Length, curpos - i - sEndScan.Length);

                    XmlDocument xmlClone = new XmlDocument();
                    xmlClone.LoadXml(xml.InnerXml);

                    XmlNodeList textNodeList = xmlClone.SelectNodes("/NewDataSet/" + sRowName);
                    if (textNodeList != null)
                    {
                        // The text between the previous tag and this block is written once, before
                        // any record is rendered.
                        sw.Write(SubStringBuilder(sPattern, prevPos, i - prevPos));
                        for (j = 0; j < textNodeList.Count; j++)
                        {
                            XmlNode xn = textNodeList[j];
                            int res = CreateRtfFile(sw, sSubPattern.ToString(), xmlClone, ref rowNum, ref sErr);
                            if (res < 0) return -1;
                            // As in the in-memory version, the rendered record is removed so the
                            // next pass's first-record lookups hit the following record. The
                            // document may start with a declaration or a comment, so the record is
                            // removed from the root element.
                            xmlClone.DocumentElement.RemoveChild(xn);
                        }
                        // With no records the body is still rendered once against a document
                        // that holds only the root element, so fields write nothing, @COUNT gives
                        // 0, @ROWNUM still takes numbers and a nested block finds no records. The
                        // in-memory version drops the block instead.
                        if (textNodeList.Count == 0)
                        {
                            XmlDocument xmlCloneEmpty = new XmlDocument();
                            xmlCloneEmpty.LoadXml("<NewDataSet />");
                            int res = CreateRtfFile(sw, sSubPattern.ToString(), xmlCloneEmpty, ref rowNum, ref sErr);
                            if (res < 0) return -1;
                        }

                    }

                    // Moves past the endscan tag so that the next search and the final write start
                    // after the block.
                    curpos += sEndScan.Length;
                }

                else
                {
                    string sPath = null;
                    StringBuilder sV;
                    // The name runs from after "~*" to the colon, and the path runs from after the
                    // colon up to the next '*', so "~*R:@COUNT*~" gives sV "R" and sPath
                    // "/@COUNT".
                    int curIndex = FastIndexOf(s, ':', 0, true);
                    if (curIndex >= 0)
                    {
                        sV = SubStringBuilder(s, 2, curIndex - 2);
                        StringBuilder sPathBuilder = new StringBuilder();
                        bool bStart = false;
                        for (j = 2; j < s.Length; j++)
                        {
                            if (s[j] == '*') break;
                            if (bStart)
                                sPathBuilder.Append(s[j]);
                            if (s[j] == ':')
                                bStart = true;
                        }

                        sPath = "/" + sPathBuilder.ToString();

                    }
                    else
                    {
                        sV = SubStringBuilder(s, 2, s.Length - 4);
                    }

                    string sResult = null;
                    if (sV.ToString() == "@ROWNUM")
                    {
                        sResult = rowNum.ToString();
                        rowNum++;
                    }
                    else if (sPath == "/@COUNT")
                    {
                        XmlNodeList textNodeList = xml.SelectNodes("/NewDataSet/" + sV);
                        sResult = textNodeList == null ? "0" : textNodeList.Count.ToString();
                    }
                    else
                    {
                        XmlNode textNode = xml.SelectSingleNode("/NewDataSet/" + sV + "[1]" + sPath);
                        if (textNode != null)
                            sResult = textNode.FirstChild == null ? "" : textNode.FirstChild.Value;
                    }
                    // Writes the text since the previous tag and then the value; a null sResult
                    // adds nothing, so a missing field prints as empty.
                    sw.Write(SubStringBuilder(sPattern, prevPos, i - prevPos).ToString() + sResult);
                    // curpos pointed at the closing "*~", so adding 2 moves past it.
                    curpos += 2;
                }

                i = FastIndexOf(sPattern, "~*", curpos, false);
            }
            sw.Write(SubStringBuilder(sPattern, curpos, sPattern.Length - curpos));
            return 1;
        }

        /// <summary>
        /// Looks for an application's full path in three registry places in turn and returns the
        /// first answer. Any exception in a lookup, such as OpenSubKey returning null for a missing
        /// key, moves on to the next place. The first place to answer decides, even when its answer
        /// is an empty string. If all three fail, a message box is shown and "" is returned.
        /// </summary>
        public static string GetAppPath(string aKey)
        {
            int res = 0;
            string s = "";

            try
            {
                RegistryKey root = Registry.LocalMachine;
                RegistryKey subKey = root.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + aKey);
                string sPath = subKey.GetValue("Path").ToString();
                // Joins the stored folder and the key name with exactly one backslash, so
                // "C:\Tools" and "app.exe" give "C:\Tools\app.exe".
                if (sPath.Length > 0)
                    s = sPath + (sPath[sPath.Length - 1] == '\\' ? "" : @"\") + aKey;
                subKey.Close();
            }
            catch
            {
                res = -1;
            }
            if (res >= 0)
                return s;

            res = 0;
            try
            {
                RegistryKey root = Registry.LocalMachine;
                // Falls back to the edit command registered for the application under HKLM.
                RegistryKey subKey = root.OpenSubKey(@"Software\Classes\Applications\" + aKey + @"\shell\edit\command");
                string sCommand = subKey.GetValue("", "").ToString();
                if (sCommand.Length > 0)
                {
                    int i = sCommand.IndexOf('/');
                    // Keeps the command text up to its first switch. Cutting at i - 1 also drops
                    // the character before the '/', so "app.exe /x" gives "app.exe".
                    s = i > 0 ? sCommand.Substring(0, i - 1) : sCommand;
                }
                subKey.Close();
            }
            catch
            {
                res = -1;
            }
            if (res >= 0)
                return s;


            try
            {
                RegistryKey root = Registry.ClassesRoot;
                // другой ключ для других ОС Windows
                RegistryKey subKey = root.OpenSubKey("Applications\\" + aKey + @"\shell\edit\command");
                string sCommand = subKey.GetValue("", "").ToString();
                if (sCommand.Length > 0)
                {
                    int i = sCommand.IndexOf('/');
                    s = i > 0 ? sCommand.Substring(0, i - 1) : sCommand;
                }
                subKey.Close();
            }
            catch
            {
                // Only this last lookup reports its failure to the user and resets the wait
                // cursor.
                MessageBox.Show("Error: Объект " + aKey + " не найден в реестре");
                Cursor.Current = Cursors.Default;
                return "";
            }
            return s;
        }

        /// <summary>
        /// Вызов внешней программы (word, square)
        /// </summary>
        public static int CallExternalModule(string aCommand, string aArgs, ref string strErr)
        {
            // Starts aCommand with aArgs wrapped in double quotes as one argument, then blocks the
            // calling thread until the program exits, since WaitForExit is given no timeout.
            // Returns 0 on success, unlike the 1 returned by the render methods, and -1 with the
            // exception message in strErr if starting fails.
            try
            {
                Process myProcess = new Process
                {
                    StartInfo = {FileName = aCommand, Arguments = "\"" + aArgs + "\"", CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Maximized}
                };

                myProcess.Start();

                myProcess.WaitForExit();

                if (!myProcess.HasExited)
                {
                    myProcess.Kill();
                }

                myProcess.Close();
            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                Cursor.Current = Cursors.Default;
                return (-1);
            }

            return 0;
        }
    }

}
