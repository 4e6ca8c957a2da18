/*
 * Runs a text search over a list of files and writes the results back to a file. The command line
 * is parsed into static settings, and file names are read from the /output file and added to the
 * /dest list. Then find.exe, or findstr.exe with /reg, is started in the first /dest directory
 * over those names. Each tool's output is parsed line by line into one FileMatchResult per file,
 * kept in dictMatchedResult under the lowercased name, and Main then overwrites the same output
 * file with the count of matched files and each file's name, line count and numbered lines. The
 * output file is therefore both input and output: it must hold the file list before the run,
 * findstr reads it again through /F after WriteFileList rewrites it, and only at the end is it
 * replaced with results or with an exception's message. All state is static, and the process ends
 * through Environment.Exit with 1 after a normal run and 0 after usage help, the index switches or
 * an error.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace Microsoft.Samples.WindowsSearch.DSearch
{
    class DSearch
    {
        #region fields

        /// <summary>
        /// Logging is off. When it is on, ProcessArgs opens Log.txt beside the output file, the
        /// other methods write their trace into m_objStreamWriter, and Main closes it before each
        /// exit that follows ProcessArgs.
        /// </summary>
        static bool bWriteLog = false;
        static string m_strLogPath;
        static StreamWriter m_objStreamWriter;

        /// <summary>
        /// Set by /sort to a Windows Search property name and a direction; see ProcessArgs for how
        /// a column argument maps to a name.
        /// </summary>
        static string sortCol = "System.ItemPathDisplay";
        static string sortDirection = "ASC";

        static bool fScope = false;
        static bool fShowQuery = false;                 // true means display the text of the query
        static string filePattern = "";
        static string userQuery = " ";                // the User's Search
        /// <summary>
        /// Each query word on the command line adds one entry here. find.exe and SearchInCSharpCode
        /// use only the first entry, while findstr gets every entry as its own /C: string.
        /// </summary>
        static StringCollection termList = new StringCollection();   // the search terms in a StringCollection
        static bool fDisplayContents = false;           // true tells us to display the lines of the matching files.
        static bool fBare = false;                      // true tells us to only list the filenames, not the headers or footers
        static int maxRows = 0;
        static string outputFile = "";                  // if set, indicates that we are outputting to a file
        static string[] exts = null;

        /// <summary>
        /// searchdest[0] is the working directory for the child process; later entries are file
        /// names relative to it. Without /dest it is only the current directory.
        /// </summary>
        static string[] searchdest = { "." };
        static bool regSearch = false; //false means find.exe, true means findstr.exe 
        /// <summary>
        /// Set by /addindex and /removeindex; a non-empty value makes Main take the index branch
        /// and exit before any search.
        /// </summary>
        static string strDirToIndex = "";
        static string strDirIndexToRemove = "";

        static bool ignoreCase = false; //true means a case-insensitive search

        /// <summary>
        /// Also used to read the file list from the output file and to write it and the results.
        /// </summary>
        static System.Text.Encoding fileNameEncoding = System.Text.Encoding.UTF8;

        /// <summary>
        /// One reported line: num is the line number as the tool printed it, counted from 1, and
        /// content is the text after that number.
        /// </summary>
        class LineInfo
        {
            public int num;
            public string content = "";
        }

        /// <summary>
        /// Result for one file: bMatched decides whether the file appears in the output at all.
        /// listLineInfo keeps lines in the order they were added, which is not always line order,
        /// because set-aside findstr lines are appended later.
        /// </summary>
        class FileMatchResult
        {
            public bool bMatched = false;
            public string fileName = "";
            public List<LineInfo> listLineInfo = new List<LineInfo>();
        }

        /// <summary>
        /// Keyed by the lowercased file name exactly as it stands in the file list. Tool output is
        /// lowercased and looked up here, so a name printed in any other form finds no entry and
        /// its lines are not recorded.
        /// </summary>
        static Dictionary<string, FileMatchResult> dictMatchedResult = new Dictionary<string, FileMatchResult>();
        #endregion fields

        /// <summary>
        /// Prints the help text and then blocks on Console.ReadLine until Enter is pressed; Main
        /// exits afterwards.
        /// </summary>
        static void Usage()
        {
            Console.WriteLine("Windows Search Command Line Utility V1.05 (Requires WDS 3.X or greater)");

            Console.WriteLine("DS [/s] [/n #] [/b] [/d] [/f Filename] [/e ext1,ext2,...] [/sort [+|-]Col] [userQuery] [/dest dir|file1|file2] [/output filename] [/reg] [/addindex dir] [/i]");
            Console.WriteLine("\t/s --> scope to current directory and children (default is entire file index)");
            Console.WriteLine("\t/e --> comma seperated list of extensions to search");
            Console.WriteLine("\t/f --> filename match (supports * and ? wildcards)");
            Console.WriteLine("\t/d --> display matching lines of file (only for textual files)");
            Console.WriteLine("\t/sort --> Sort");
            Console.WriteLine("\t\tuse + to sort ascending, - to sort descending");
            Console.WriteLine("\t\tColumns: Size, FileName, Date, Author, FileExt, Path, Rank");
            Console.WriteLine("     userQuery --> userQuery to look for inside the document (with operators of OR, AND, NEAR)");
            Console.WriteLine("\t/b --> bare output (does not report number of results)");
            Console.WriteLine("\t/n --> limit to N results");

            Console.WriteLine("\nExamples:\n");
            Console.WriteLine("ds /s /e txt big dogs");
            Console.WriteLine("\twill search below the current directory for the userQuery big AND dogs in .TXT files");
            Console.WriteLine("\nds /f *foo*");
            Console.WriteLine("\twill find all files with foo in the middle of the filename.");
            Console.WriteLine("\nds \"big hairy\" NEAR dogs");
            Console.WriteLine("\twill find all files the phrase BIG HAIRY near DOGS.");
            Console.WriteLine("\nds big AND dogs");
            Console.WriteLine("\twill find all files the words BIG and DOGS.");
            Console.WriteLine("\nds big OR dogs");
            Console.WriteLine("\twill find all files the words BIG or DOGS.");
            Console.WriteLine("\nds big NEAR dogs");
            Console.WriteLine("\twill find all files the words BIG are near DOGS.");
            Console.WriteLine("\nds /e c,cpp,h,cs,cxx,hxx CreateFile");
            Console.WriteLine("\tsearch source code for Createfile");
            Console.WriteLine("\nds /s /sort +Size ");
            Console.WriteLine("\tshow all files sorted by size ascending below the current dir");

            Console.ReadLine();
        }

        /// <summary>
        /// Parse the command line args into the above variables.
        /// </summary>
        /// <param name="args">Array of arguments</param>
        static void ProcessArgs(string[] args)
        {
            int queryParts = 0;
            string userText = "";
            // The raw command line keeps quotes and spacing that args has lost; the default case
            // cuts the query text out of it.
            string strCommandLine = Environment.CommandLine;
            // The argument before args[i] and where it starts on the raw command line: first the
            // program path, then each argument looked up after the one before it.
            string strPrevArg = Environment.GetCommandLineArgs()[0];
            // Offset in strCommandLine where strPrevArg was last found, so each lookup starts past
            // the arguments already handled.
            int iPrevArg = 0;
            // A query ends where the next of these switches starts.
            string[] switchNames = { "/i", "/dest", "/output", "/addindex", "/removeindex", "/reg", "/sort", "/b", "/q", "/s", "/e", "/d", "/n", "/f" };
            for (int i = 0; i < args.Length; i++)
            {
                // Switches match in any letter case, while their values are taken from args[i] as
                // typed.
                string arg = args[i].ToLower();

                switch (arg)
                {
                    case "/i":           // "case-insensitive search"
                        ignoreCase = true;
                        break;
                    case "/dest":           // "destination in which to search
                        // A switch with a value consumes the next argument; if that argument is
                        // missing, args[i] throws IndexOutOfRangeException, which Main's handler
                        // reports.
                        i++;
                        // /dest "dir|a.txt|b.txt" gives {"dir","a.txt","b.txt"}: dir becomes the
                        // working directory and the other entries are file names relative to it.
                        searchdest = args[i].Split('|');
                        break;
                    case "/output":           // "output file"
                        i++;
                        outputFile = args[i];
                        break;
                    case "/addindex":           // "directory to add to the index"
                        i++;
                        strDirToIndex = args[i];
                        break;
                    case "/removeindex":           // "directory to remove from the index"
                        i++;
                        strDirIndexToRemove = args[i];
                        break;
                    case "/reg":           // "regular expression search"
                        regSearch = true;
                        break;
                    case "/sort":
                        i++;
                        String colArg = args[i];
                        // Any first character other than '+' means descending, and the first
                        // character is always cut off: "+Size" gives ASC and System.Size, while
                        // "-Date" gives DESC and System.ItemDate. An empty value makes colArg[0]
                        // throw.
                        if (colArg[0] == '+')
                        {
                            sortDirection = "ASC";
                        }
                        else
                        {
                            sortDirection = "DESC";
                        }
                        colArg = colArg.Substring(1);
                        switch (colArg.ToLower())
                        {
                            case "author":
                                sortCol = "System.ItemAuthors";
                                break;
                            case "fileext":
                                sortCol = "System.ItemType";
                                break;
                            case "path":
                                sortCol = "System.ItemPathDisplay";
                                break;
                            case "date":
                                sortCol = "System.ItemDate";
                                break;
                            case "rank":
                                sortCol = "System.Search.Rank";
                                break;
                            default:
                                // Columns without a case of their own are prefixed as typed, so
                                // "+FileName" gives System.FileName.
                                sortCol = "System." + colArg;
                                break;
                        }
                        break;
                    case "/b":              // "Bare output"
                        fBare = true;
                        break;
                    case "/q":              // "Show Query"
                        fShowQuery = true;
                        break;
                    case "/s":              // "Scope to current directory"                                              
                        fScope = true;
                        break;
                    case "/e":              // "list of extensions to search"
                        i++;
                        exts = args[i].Split(',');
                        break;
                    case "/d":              // "display Contents"
                        fDisplayContents = true;
                        break;
                    case "/n":              // "max number of rows to limit to"
                        i++;
                        // A value that is not an integer makes int.Parse throw, which ends the run
                        // through Main's handler.
                        maxRows = int.Parse(args[i]);
                        break;
                    case "/f":              // "filename to look for"
                        i++;
                        filePattern = args[i];
                        break;
                    default:
                        {
                            // joins the rest of the command line, so things like AND and OR and quotes don't get lost
                            bool bfound = false;
                            // The raw command line is searched for the previous argument (the
                            // program path before the first one), first quoted and then bare, from
                            // where it starts, and everything after it up to the next switch
                            // becomes the query text, so AND, OR and quotes survive the shell's
                            // splitting. Each later word does this again: "ds /s big dogs" gives
                            // the terms "big dogs" and then "dogs".
                            string strMark = "\"" + strPrevArg + "\"";
                            // iPrevArg is where the bare text of the previous argument was found;
                            // if that argument was quoted, its opening quote sits one character
                            // earlier, so the search starts at iPrevArg - 1.
                            int iStringStart = strCommandLine.IndexOf(strMark, Math.Max(0, iPrevArg - 1));
                            if (iStringStart >= 0)
                            {
                                bfound = true;
                            }
                            else
                            {
                                strMark = strPrevArg;
                                // Unquoted fallback. If neither form is found, only this one
                                // argument becomes the query text, taken without escaping.
                                iStringStart = strCommandLine.IndexOf(strMark, iPrevArg);
                                if (iStringStart >= 0)
                                {
                                    bfound = true;
                                }
                                else
                                {
                                    userText = args[i];
                                }
                            }

                            if (bfound)
                            {
                                // Everything after the previous argument, up to the end of the
                                // line. For the arguments /s big AND dogs /b, this is "big AND
                                // dogs /b" before the switch cut below.
                                string strRest = strCommandLine.Substring(iStringStart + strMark.Length, strCommandLine.Length - iStringStart - strMark.Length).Trim();
                                for (int j = i + 1; j < args.Length; j++)
                                {
                                    // A switch must stand alone between spaces, and padding
                                    // strRest with a trailing space lets a switch at the very end
                                    // match too. In the example, /b is found and the text becomes
                                    // "big AND dogs".
                                    int iSwitch = (strRest + " ").IndexOf(" " + args[j] + " ");
                                    if (Array.IndexOf(switchNames, args[j].ToLower()) >= 0 && iSwitch >= 0)
                                    {
                                        strRest = strRest.Substring(0, iSwitch).Trim();
                                        break;
                                    }
                                }

                                //delete the " at the start and end of the string
                                if (strRest.IndexOf("\"") == 0 && strRest.EndsWith("\""))
                                {
                                    // When the rest starts and ends with a quote, both are removed.
                                    strRest = strRest.Substring(1, strRest.Length - 2);
                                }
                                // For find.exe, backslashes are doubled here and inner quotes are
                                // doubled below; for findstr, backslashes stay and quotes become
                                // \". regSearch is read as each word is handled, so a /reg placed
                                // after the query does not change text already built.
                                if (!regSearch)
                                {
                                    userText = strRest.Replace("\\", "\\\\");
                                }
                                else
                                {
                                    userText = strRest;
                                }

                                if (regSearch)
                                    userText = userText.Replace("\"", "\\\"");
                                else
                                    userText = userText.Replace("\"", "\"\"");
                            }

                            // Each non-switch argument adds one more term, and each later term is
                            // a tail of the one before it, since the text runs to the next switch.
                            userQuery = userQuery + " " + userText + " ";
                            termList.Add(userText);
                            queryParts++;
                            break;
                        }
                }
                // Records where args[i] appears after the previous argument, for the next word's
                // lookup; if it is not found verbatim, the old offset stays.
                int iArg = strCommandLine.IndexOf(args[i], Math.Min(iPrevArg + strPrevArg.Length, strCommandLine.Length));
                if (iArg >= 0)
                    iPrevArg = iArg;
                strPrevArg = args[i];
            }

            if (bWriteLog)
            {
                int iIndex = outputFile.LastIndexOf('\\');
                // Log.txt goes into the output file's directory: C:\out\res.txt gives
                // C:\out\Log.txt, and a name without a backslash gives Log.txt in the current
                // directory.
                m_strLogPath = outputFile.Substring(0, iIndex + 1) + "Log.txt";
                if (File.Exists(m_strLogPath))
                    File.Delete(m_strLogPath);
                FileInfo myFileInfo = new FileInfo(m_strLogPath);
                m_objStreamWriter = myFileInfo.CreateText();
                m_objStreamWriter.WriteLine(strCommandLine);
            }

            //if /d is specified, we assume that they want a ranked search. So, if there is no user query, we turn off /d, since there is no ranking to do.
            if ((fDisplayContents) && (userQuery.Trim().Length == 0))
                fDisplayContents = false;
        }

        /// <summary>
        /// Builds a findstr.exe command line and runs it through SearchInFindstr. findstr reads the
        /// file names from the output file through /F, so WriteFileList must have written that file
        /// first, and relative names resolve against searchdest[0].
        /// </summary>
        static private void DisplayRegSearchMatchingLines(StringCollection fileList)
        {
            if (bWriteLog)
                m_objStreamWriter.WriteLine("static void DisplayRegSearchMatchingLines");

            ProcessStartInfo si = new ProcessStartInfo();
            // /P skips files with non-printable characters and /S also searches subdirectories.
            // With /d, /N prefixes each match with name:number:, and otherwise /M prints only the
            // names of matching files.
            if (ignoreCase)
                si.Arguments = "/I /P /S ";
            else
                si.Arguments = "/P /S ";

            if (fDisplayContents)
                si.Arguments += "/N ";
            else
                si.Arguments += "/M ";

            if (regSearch)
                si.Arguments += "/R ";
            else
                si.Arguments += "/L ";

            // The output file path is quoted, and each term becomes its own /C: string, so a line
            // matching any of the terms is reported.
            si.Arguments = si.Arguments + "/F:\"" + outputFile + "\" ";

            foreach (string term in termList)
            {
                si.Arguments = si.Arguments + "/C:" + "\"" + term + "\" ";
            }
            si.FileName = "findstr.exe";

            si.CreateNoWindow = true;
            si.WindowStyle = ProcessWindowStyle.Hidden;
            si.RedirectStandardOutput = true;
            si.UseShellExecute = false;
            si.WorkingDirectory = searchdest[0];

            {
                if (bWriteLog)
                {
                    String strLog = "findstr.exe " + si.Arguments + "  WorkingDirectory: " + searchdest[0];
                    m_objStreamWriter.WriteLine(strLog);
                }

                SearchInFindstr(si, fileList);
            }
        }

        /// <summary>
        /// Finds every line of strResult that begins with one of the file names followed by a
        /// colon, comparing case-insensitively. Each offset is recorded in listPos and, in
        /// dictFilePos, mapped to the "name:" text found there.
        /// </summary>
        static private void BuildFileIndex(string strResult, StringCollection fileList, Dictionary<int, string> dictFilePos, List<int> listPos)
        {
            if (bWriteLog)
                m_objStreamWriter.WriteLine("static void BuildFileIndex");

            foreach (string fileName in fileList)
            {
                // The colon is part of the key, so only a name directly followed by ':' counts as
                // a hit, and only at the start of a line.
                string strFind = string.Format("{0}:", fileName);

                int iPos = 0;
                while (true)
                {
                    // Searching and sorting 
                    int find = strResult.IndexOf(strFind, iPos, StringComparison.OrdinalIgnoreCase);

                    if (find != -1)
                    {
                        // Only hits at the very start of strResult or right after a newline count,
                        // so a name that occurs inside another line's text is skipped.
                        if (find == 0 || strResult[find - 1] == '\n')
                        {
                            listPos.Add(find);
                            dictFilePos.Add(find, strFind);
                        }
                        // Resumes after this hit, so the same text is not found again and the loop
                        // ends.
                        iPos = find + strFind.Length;
                    }
                    else
                        break;
                }
            }
        }

        /// <summary>
        /// Maps each offset in the sorted listPos to its rank, so SearchLeakedResult can step from
        /// one hit to the next with one lookup.
        /// </summary>
        static private void BuildPosIndex(List<int> listPos, Dictionary<int, int> dictPosIndex)
        {
            int nTotalCount = listPos.Count;
            for (int i = 0; i < nTotalCount; i++)
            {
                dictPosIndex.Add(listPos[i], i);
            }
        }

        //some files are not in fileList, because the .fileName is ""
        static private void SearchLeakedResult(string strResult, StringCollection fileList)
        {
            // Reparses lines that SearchInFindstr set aside. It splits them at known "name:"
            // prefixes instead of at the first two colons, and appends each recovered line to its
            // file's list.
            if (bWriteLog)
                m_objStreamWriter.WriteLine("static void SearchLeakedResult");

            Dictionary<int, string> dictFilePos = new Dictionary<int, string>();
            List<int> listPos = new List<int>();
            BuildFileIndex(strResult, fileList, dictFilePos, listPos);
            // Sorted so that the hit following any given hit is the next entry, whichever file
            // name it belongs to.
            listPos.Sort();

            Dictionary<int, int> dictPosIndex = new Dictionary<int, int>();
            BuildPosIndex(listPos, dictPosIndex);

            foreach (KeyValuePair<int, string> kvp in dictFilePos)
            {
                if (kvp.Value != null)
                {
                    string strKey = kvp.Value;
                    int iPos = kvp.Key;
                    if (iPos != -1)
                    {
                        // iLineNumStart is the colon that ends "name:", and iLineNumEnd is the
                        // next colon, so the line number lies between them. Example: for
                        // "a.txt:3:x:\y_v", a newline, then "b.txt:5:c:\d_v", the key "a.txt:" at
                        // 0 gives 5 and 7 and the number 3. The text then runs from offset 8 up to
                        // the newline before b.txt, giving "x:\y_v".
                        int iLineNumStart = iPos + strKey.Length - 1;
                        int iLineNumEnd = strResult.IndexOf(':', iLineNumStart + 1);
                        if (iLineNumEnd != -1)
                        {
                            // A line counts only if every character between the two colons is a
                            // digit; otherwise this hit is skipped.
                            bool bLineNum = true;
                            for (int i = iLineNumStart + 1; i < iLineNumEnd; i++)
                            {
                                int iFind = strResult[i] - '0';
                                if (iFind < 0 || iFind > 9)
                                {
                                    bLineNum = false;
                                    break;
                                }
                            }

                            // The key without its colon, lowercased, is the dictMatchedResult key;
                            // names not in the dictionary are skipped.
                            string strKeyLowerCase = strKey.Substring(0, strKey.Length - 1).ToLower();
                            if (bLineNum && dictMatchedResult.ContainsKey(strKeyLowerCase))
                            {
                                FileMatchResult fmr = dictMatchedResult[strKeyLowerCase];

                                fmr.bMatched = true;

                                LineInfo li = new LineInfo();
                                li.num = int.Parse(strResult.Substring(iLineNumStart + 1, iLineNumEnd - iLineNumStart - 1));

                                //get one line
                                int iContentLength = strResult.Length - iLineNumEnd - 1;
                                // Offsets of all file-name hits are sorted and ranked, so the next
                                // hit marks where this line's text ends. The last hit has no
                                // successor and runs to the end of strResult.
                                int iIndexKey = dictPosIndex[iPos];
                                if (iIndexKey + 1 < listPos.Count)
                                {
                                    int iPosNext = listPos[iIndexKey + 1];
                                    iContentLength = iPosNext - iLineNumEnd - 1;
                                }

                                li.content = strResult.Substring(iLineNumEnd + 1, iContentLength);
                                // The text ends with the newline before the next hit, or with the
                                // one AppendLine added at the end, and that newline is trimmed
                                // together with any \r.
                                if (li.content.EndsWith("\n"))
                                {
                                    li.content = li.content.TrimEnd("\r\n".ToCharArray());
                                }

                                fmr.listLineInfo.Add(li);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts the prepared findstr process and reads its output until the stream ends. Matching
        /// lines go straight into the current file's FileMatchResult. Lines whose text after the
        /// number holds another colon, a backslash and _v are collected in sbLeaked, and
        /// SearchLeakedResult parses them afterwards using the known file names.
        /// </summary>
        static private void SearchInFindstr(ProcessStartInfo si, StringCollection fileList)
        {
            Process p = Process.Start(si);
            StreamReader str = p.StandardOutput;
            string line;

            // fileNameLineData is the lowercased name whose FileMatchResult fmr currently holds;
            // an unparsable line clears both.
            string fileNameLineData = "";
            string fileNameLine = "";

            FileMatchResult fmr = null;

            StringBuilder sbLeaked = new StringBuilder();

            while ((line = str.ReadLine()) != null)
            {
                if (bWriteLog)
                    m_objStreamWriter.WriteLine(line);

                int lineNumber = 0;
                int index = -1;
                int indexSep = -1;

                //don't display lines
                if (!fDisplayContents)
                {
                    // With /M, each output line is only a file name.
                    fileNameLine = line.ToLower();
                }
                else
                {
                    // With /N, the format is name:number:text, so the first two colons split it. A
                    // line without both colons, or with a non-numeric number, is skipped and
                    // clears the current file.
                    index = line.IndexOf(':');
                    if (index == -1)
                    {
                        fileNameLineData = "";
                        fmr = null;
                        continue;
                    }

                    indexSep = line.IndexOf(':', index + 1);
                    if (indexSep == -1)
                    {
                        fileNameLineData = "";
                        fmr = null;
                        continue;
                    }

                    fileNameLine = line.Substring(0, index).ToLower();
                    try
                    {
                        lineNumber = int.Parse(line.Substring(index + 1, indexSep - index - 1));
                    }
                    catch
                    {
                        fileNameLineData = "";
                        fmr = null;
                        continue;
                    }

                    // Checked from indexSep onward: when the text after the number holds another
                    // colon, a backslash and "_v" in any case, the simple split may be wrong, so
                    // the whole line is kept for SearchLeakedResult.
                    if (line.IndexOf(':', indexSep + 1) != -1 && line.IndexOf('\\', indexSep + 1) != -1 && line.IndexOf("_v", indexSep, StringComparison.OrdinalIgnoreCase) != -1)     //maybe it is not a normal line
                    {
                        sbLeaked.AppendLine(line);
                        continue;
                    }
                }

                // fmr switches only when the name changes and is a key; a name that is not a key
                // leaves fmr unchanged.
                if ((String.Compare(fileNameLine, fileNameLineData, true) != 0) && (dictMatchedResult.ContainsKey(fileNameLine)))
                {
                    fmr = dictMatchedResult[fileNameLine];
                    fmr.bMatched = true;
                    fileNameLineData = fileNameLine;
                }

                // Without /d, nothing beyond bMatched is recorded, so the file is listed with a
                // count of 0.
                if (fDisplayContents && fmr != null)
                {
                    LineInfo li = new LineInfo();
                    li.num = lineNumber;

                    if                                                // if it is a .cs file, the .cs content in the indexing database is utf8 without preamble, but findstr is utf16le without preamble
                      (fileNameLine.IndexOf(".cs") != -1 ||           // .cs file type                                           
                       fileNameLine.IndexOf(".vb") != -1)             // .vb file type                                           
                    {
                        // On line 1 of a .cs or .vb file that starts with a byte order mark,
                        // the first three bytes of the text in Encoding.Default are dropped as
                        // the preamble. Other lines are taken as they are.
                        if (lineNumber == 1 && line.Substring(indexSep + 1).StartsWith('\uFEFF'))
                        {
                            string str1 = line.Substring(indexSep + 1);
                            byte[] MyCharByte = Encoding.Default.GetBytes(str1);
                            byte[] MyCharByteUTF8 = new byte[MyCharByte.Length - 3];
                            for (int i = 0; i < MyCharByte.Length - 3; i++)           // cut off the phrase of preamble 
                            {
                                MyCharByteUTF8[i] = MyCharByte[i + 3];
                            }
                            li.content = Encoding.Default.GetString(MyCharByteUTF8); 
                        }
                        else                         //The encoding is right in other lines.
                        {
                            li.content = line.Substring(indexSep + 1);
                        }
                    }
                    else
                        li.content = line.Substring(indexSep + 1);

                    fmr.listLineInfo.Add(li);
                }
            }
            str.Close();
            p.Close();
            
            // Set-aside lines are parsed only after all regular lines, so in each file's list they
            // come after the regular lines.
            if (sbLeaked.Length != 0)
            {
                SearchLeakedResult(sbLeaked.ToString(), fileList);
            }

            if (bWriteLog)
                m_objStreamWriter.WriteLine("end SearchInFindstr");

        }

        /// <summary>
        /// Reads each searchdest entry after the first from under searchdest[0] and looks in every
        /// line for the first term with string.IndexOf. Matching lines, numbered from 1, are
        /// recorded into dictMatchedResult only when /d is set. Lines holding a colon, a backslash
        /// and _v go to SearchLeakedResult instead.
        /// </summary>
        static private void SearchInCSharpCode(StringCollection fileList)
        {
            string[] strLine;
            string fileNameLineData = "";
            string fileNameLine = "";

            FileMatchResult fmr = null;

            StringBuilder sbLeaked = new StringBuilder();

            // get the number of dirs and files that need to be searched
            int c = searchdest.Length;
            int index = -1;
            string strSearch = "";
            // Only the first term is used. With no terms, strSearch stays empty and IndexOf
            // returns 0, so every line counts as a match.
            foreach (string term in termList)
            {
                strSearch = term;
                break;
            }

            byte[] headerByte = new byte[2] { 0, 0 };
            System.Text.Encoding CodeType = System.Text.Encoding.Default;
            for (int i = 1; i < c; i++)
            {
                int flag = 0;              //.vb .cs  

                // Names are joined to searchdest[0] with a backslash: "." and "a.txt" give
                // ".\a.txt".
                string strFilePath = searchdest[0] + "\\" + searchdest[i];

                // by default it is utf8 without BOM
                // let's detecte the real file code
                FileStream fileRead = File.OpenRead(strFilePath);
                if (fileRead.Read(headerByte, 0, 2) > 2)
                {   // utf16le with BOM
                    if (headerByte == (new byte[2] { 0xFF, 0xFE }))
                        CodeType = System.Text.Encoding.Unicode;                    
                    // utf16be with BOM
                    if (headerByte == (new byte[2] { 0xFE, 0xFF }))
                        CodeType = System.Text.Encoding.BigEndianUnicode;
                    // could be utf8 with BOM
                    if (headerByte == (new byte[2] { 0xEF, 0xBB }))
                        CodeType = System.Text.Encoding.UTF8;                    
                }                
                fileRead.Close();

                // File.ReadAllLines also honours a byte order mark in the file, using CodeType
                // when none is found.
                strLine = File.ReadAllLines(strFilePath, CodeType);

                for (int j = 0; j < strLine.Length; j++)
                {
                    string str = strLine[j];
                    index = str.IndexOf(strSearch);

                    if (fDisplayContents)
                    {
                        if (index == -1)
                        {
                            fileNameLineData = "";
                            fmr = null;
                            continue;
                        }

                        if (str.IndexOf(':') != -1 && str.IndexOf('\\') != -1 && str.IndexOf("_v", 0, StringComparison.OrdinalIgnoreCase) != -1)     //maybe it is not a normal line
                        {
                            sbLeaked.AppendLine(str);
                            continue;
                        }

                        fileNameLine = searchdest[i].ToLower();

                        // The file is identified by its list name rather than by the line, so
                        // every hit in this file goes to the same FileMatchResult.
                        if ((String.Compare(fileNameLine, fileNameLineData, true) != 0) && (dictMatchedResult.ContainsKey(fileNameLine)))
                        {
                            fmr = dictMatchedResult[fileNameLine];
                            fmr.bMatched = true;
                            fileNameLineData = fileNameLine;
                        }

                        if (fDisplayContents && fmr != null)
                        {
                            LineInfo li = new LineInfo();
                            // Line numbers count from 1, as find and findstr report them.
                            li.num = j + 1;
                            if                                                // if it is a .cs file, the .cs content in the indexing database is utf8 without preamble, but findstr is utf16le without preamble
                              (fileNameLine.IndexOf(".cs") != -1 ||           // .cs file type                                           
                               fileNameLine.IndexOf(".vb") != -1)             // .vb file type                                           
                            {
                                if (flag == 1)
                                {
                                    string strUTF16 = strLine[j];
                                    byte[] MyCharByte = Encoding.Default.GetBytes(strUTF16);
                                    byte[] MyCharByteUTF8 = new byte[MyCharByte.Length - 3];
                                    for (int k = 0; k < MyCharByte.Length - 3; k++)           // cut off the phrase of preamble 
                                    {
                                        MyCharByteUTF8[k] = MyCharByte[k + 3];
                                    }

                                    li.content = Encoding.Default.GetString(MyCharByteUTF8);
                                }
                                else
                                {
                                    li.content = strLine[j];                        //The encoding is right in other lines.
                                }
                            }
                            else
                                li.content = str;

                            li.content = str;
                            fmr.listLineInfo.Add(li);
                        }
                    }
                }
            }
            if (sbLeaked.Length != 0)
            {
                SearchLeakedResult(sbLeaked.ToString(), fileList);
            }
        }

        /// <summary>
        /// Runs find.exe with line numbers over every listed file, using the first term, and reads
        /// its report: a "---------- name" header opens a file, and the "[n]text" lines after it
        /// belong to that file. A file is marked matched only once one of its lines is parsed, so
        /// files without hits are left out of the output.
        /// </summary>
        static private void DisplayMatchingLines(StringCollection fileList)
        {
            ProcessStartInfo si = new ProcessStartInfo();
            if (ignoreCase)
                si.Arguments = "/N /I ";
            else
                si.Arguments = "/N ";

            // find.exe takes one search string, the first term; it holds the whole query.
            foreach (String term in termList)
            {
                si.Arguments = si.Arguments + "\"" + term + "\" ";
                break;
            }


            // Each file name is quoted; relative names resolve against searchdest[0], the working
            // directory set below.
            foreach (String target in fileList)
                si.Arguments = si.Arguments + "\"" + target + "\" ";

            si.FileName = "find.exe";

            si.CreateNoWindow = true;
            si.WindowStyle = ProcessWindowStyle.Hidden;
            si.RedirectStandardOutput = true;
            si.UseShellExecute = false;
            si.RedirectStandardInput = true;

            si.WorkingDirectory = searchdest[0];
            
            {
                if (bWriteLog)
                {
                    String strLog = "find.exe " + si.Arguments + "  WorkingDirectory: " + searchdest[0];
                    m_objStreamWriter.WriteLine(strLog);
                }

                Process p = Process.Start(si);
                StreamReader str = p.StandardOutput;
                String line;

                String strLowerCase;
                FileMatchResult fmr = null;
                while ((line = str.ReadLine()) != null)
                {
                    // An empty line ends the current file's block, so the next non-empty line is
                    // read as a header.
                    if (line.Length == 0)
                    {
                        fmr = null;
                        continue;
                    }

                    // With no current file, a line is only checked for a header and otherwise
                    // skipped, so the lines of an unknown file are dropped until the next header.
                    if (fmr == null)
                    {
                        int iFileStart = line.IndexOf("---------- ");
                        if (iFileStart != -1)
                        {
                            // The name after the dashes is lowercased to match the
                            // dictMatchedResult keys.
                            strLowerCase = line.Substring(iFileStart + "---------- ".Length).ToLower();

                            if (bWriteLog)
                                m_objStreamWriter.WriteLine(strLowerCase);

                            if (dictMatchedResult.ContainsKey(strLowerCase))
                            {
                                fmr = dictMatchedResult[strLowerCase];
                            }
                            else
                            {
                                fmr = null;
                            }
                        }

                        continue;
                    }

                    int index0 = line.IndexOf('[');
                    int index1 = line.IndexOf(']');
                    // A content line must start with '[' and have a ']' after it; anything else
                    // clears the current file.
                    if (index0 == -1 || index1 == -1 || (index0 != 0) || (index1 <= index0))   //另一种情况
                    {
                        fmr = null;
                        continue;
                    }

                    try
                    {
                        // "[12]  foo()" gives num 12 and content "  foo()"; a non-numeric number
                        // throws, and the catch clears the current file.
                        int num = int.Parse(line.Substring(index0 + 1, index1 - index0 - 1));
                        LineInfo li = new LineInfo();
                        li.num = num;
                        li.content = line.Substring(index1 + 1);

                        if (fmr != null)
                        {
                            fmr.bMatched = true;
                            fmr.listLineInfo.Add(li);
                            if (bWriteLog)
                                m_objStreamWriter.WriteLine("fmr.bMatched = true;");
                        }
                    }
                    catch
                    {
                        fmr = null;
                    }
                }
                str.Close();
                p.Close();
                if (bWriteLog)
                    m_objStreamWriter.WriteLine("end DisplayMatchingLines");
            }
        }

        static private string BuildIndexLocation(string str)
        {
            string s1 = str.Trim();
            if (!s1.EndsWith("\\"))
            {
                s1 = s1 + "\\";
            }
            if (s1.StartsWith("\\"))     //if it is unc path, we need the identity
            {
                s1 = s1 + "(" + System.Security.Principal.WindowsIdentity.GetCurrent().Name + ")";
            }
            else
            {
                s1 = "file:///" + s1;
            }
            return s1;
        }

        static private void AddOrRemoveDirIndex()
        {
        }

        /// <summary>
        /// Appends each non-empty line of the output file to searchdest after the /dest entries,
        /// and does nothing without /output. The reader lets a byte order mark override UTF-8 and
        /// uses a buffer of 8 MiB.
        /// </summary>
        static private void ReadAllFileName()
        {
            if (outputFile.Length == 0)
            {
                return;
            }

            List<string> destList = new List<string>();
            destList.AddRange(searchdest);

            int iOldSize = destList.Count;

            using (StreamReader sr = new StreamReader(outputFile, fileNameEncoding, true, 8388608))
            {
                while (!sr.EndOfStream)
                {
                    string strLine = sr.ReadLine();
                    if (strLine.Length > 0)
                    {
                        destList.Add(strLine);

                        if (bWriteLog)
                            m_objStreamWriter.WriteLine("FileName = " + strLine);
                    }
                }
            }

            // searchdest is replaced only when lines were read, so an empty file leaves the /dest
            // list as it was.
            if (iOldSize != destList.Count)
                searchdest = destList.ToArray();

            destList = null;
        }
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // With no arguments, or with /? or -?, the help text is shown and the process
                // exits with code 0.
                if (args.Length == 0 || (args[0] == "/?" || args[0] == "-?"))
                {
                    Usage();
                    Environment.Exit(0);
                    return;
                }

                ProcessArgs(args);

                bool bSDKInstalled = true;
                StringCollection fileList = null;
                // bSDKInstalled ends as false, which decides every branch below that tests it.
                bSDKInstalled = false;

                // check if we should add or remove custom index locations and then exit
                if (strDirToIndex.Length != 0 || strDirIndexToRemove.Length != 0)
                {
                    // With bSDKInstalled false, the index switches only close the log and exit
                    // with code 0.
                    if (bSDKInstalled == false)
                    {
                        if (bWriteLog)
                        {
                            m_objStreamWriter.WriteLine("end  static void Main !bSDKInstalled = true");
                            m_objStreamWriter.Close();
                        }

                        Environment.Exit(0);
                        return;
                    }
                    else
                    {
                        AddOrRemoveDirIndex();

                        if (bWriteLog)
                        {
                            m_objStreamWriter.WriteLine("end  static void Main !bSDKInstalled = false");
                            m_objStreamWriter.Close();
                        }

                        Environment.Exit(1);
                        return;
                    }
                }

                // Must follow ProcessArgs, which sets outputFile and searchdest.
                ReadAllFileName();
                fileList = new StringCollection();

                int destLength = searchdest.Length;
                Dictionary<string, object> destListLowerCase = new Dictionary<string, object>();
                // Index 0 is the working directory and is left out. A name listed twice, in any
                // letter case, makes Add throw, which ends the run through the handler below.
                for (int i = 1; i < destLength; i++)
                {
                    destListLowerCase.Add(searchdest[i].ToLower(), null);
                }

                bool bSearchForeach = false;
                // Reduces to fDisplayContents || regSearch || !bSDKInstalled, which is true while
                // bSDKInstalled is false.
                if (fDisplayContents || (!fDisplayContents && (regSearch || !bSDKInstalled)))
                {
                    bSearchForeach = true;
                }

                if (!bSDKInstalled || regSearch)
                {
                    // The file list is searchdest without its first entry, the working directory.
                    fileList.AddRange(searchdest);
                    fileList.RemoveAt(0);
                }

                int count = fileList.Count;
                // Walks backwards so that RemoveAt does not shift entries not yet visited. Each
                // kept file gets a FileMatchResult; bMatched starts true only when bSDKInstalled
                // is set and /reg is not, and otherwise the search must set it.
                for (int cnt = count - 1; cnt >= 0; cnt--)
                {
                    //build match results for all files
                    FileMatchResult fmr = new FileMatchResult();

                    fmr.fileName = fileList[cnt];

                    string strLowerCase = fmr.fileName.ToLower();
                    if (destListLowerCase.ContainsKey(strLowerCase))
                    {
                        if (bSDKInstalled && !regSearch)
                        {
                            fmr.bMatched = true;
                        }

                        dictMatchedResult.Add(strLowerCase, fmr);
                    }
                    else
                    {
                        fileList.RemoveAt(cnt);
                    }
                }

                if (count != fileList.Count || regSearch)
                {
                    // Rewrites the output file with the remaining names, the /dest ones among
                    // them, which findstr's /F then reads.
                    WriteFileList(fileList);
                }

                // No search runs for an empty list, and the output then holds only a count of 0.
                if (bSearchForeach && fileList.Count != 0)
                {
                    if (regSearch)
                    {
                        DisplayRegSearchMatchingLines(fileList);
                    }
                    else
                    {
                        DisplayMatchingLines(fileList);
                    }
                }

                if (bWriteLog)            
                    m_objStreamWriter.WriteLine("Search finished. Begin Write to output.");
                

                // Output layout: the number of matched files, then for each matched file
                // "name:count", such as "C:\a.txt:2", followed by one "[num]content" line per
                // recorded line. Files whose bMatched stays false are left out.
                StringBuilder sb = new StringBuilder();
                int nMatchFileAmount = 0;
                foreach (KeyValuePair<string, FileMatchResult> kvp in dictMatchedResult)
                {
                    if (kvp.Key != null && kvp.Value != null)
                    {
                        FileMatchResult fmr = kvp.Value;
                        if (fmr.bMatched)
                        {
                            sb.AppendLine(string.Format("{0}:{1}", fmr.fileName, fmr.listLineInfo.Count));
                            bool bDisplayLastLine = false;

                            int LineCount = fmr.listLineInfo.Count;
                            // When the last recorded line has a lower number than the first, as
                            // with a set-aside line appended after the regular ones, it is written
                            // first and skipped at the end. Numbers 5, 9, 2 are written as [2],
                            // [5], [9], while 5, 2, 9 stay in that order.
                            if (LineCount >= 2)
                            {
                                LineInfo liLast = fmr.listLineInfo[LineCount - 1];
                                LineInfo liFirst = fmr.listLineInfo[0];
                                if (liLast.num < liFirst.num)
                                {
                                    sb.AppendLine(string.Format("[{0}]{1}", liLast.num, liLast.content));
                                    bDisplayLastLine = true;
                                }
                            }

                            for (int i = 0; i < LineCount; i++)
                            {
                                if (bDisplayLastLine && i == LineCount - 1)
                                {
                                    break;
                                }

                                LineInfo li = fmr.listLineInfo[i];
                                sb.AppendLine(string.Format("[{0}]{1}", li.num, li.content));
                            }

                            nMatchFileAmount++;
                        }
                    }
                }

                // The count and the file blocks are joined with \r\n, and the whole text is
                // written as UTF-8 bytes without a byte order mark, replacing the file list in the
                // output file.
                string strContent = string.Format("{0}\r\n{1}\r\n",
                                                  nMatchFileAmount,
                                                  sb.ToString());

                if (bWriteLog)                
                    m_objStreamWriter.WriteLine(strContent);                

                File.WriteAllBytes(outputFile, fileNameEncoding.GetBytes(strContent));
            }
            catch (Exception e)
            {
                // On any failure the message goes to the console and, where it can be written,
                // also replaces the output file's contents, so the file holds the message instead
                // of results.
                Console.WriteLine(e.Message);
                try 
                {
                    File.WriteAllBytes(outputFile, fileNameEncoding.GetBytes(e.Message));
                }
                catch{}

                if (bWriteLog)
                {
                    m_objStreamWriter.WriteLine("end static void Main Exception:" + e.Message);
                    m_objStreamWriter.Close();
                }

                //Something is wrong here, will cause VC++ and XmlLite.DLL cross-platform error and crash the whole program. In order to avoid these problems, we exit immediately.
                Environment.Exit(0);
            }

            if (bWriteLog)
            {
                m_objStreamWriter.WriteLine("end static void Main");
                m_objStreamWriter.Close();
            }
            // A normal run ends with exit code 1.
            Environment.Exit(1);
        }

        /// <summary>
        /// Overwrites the output file with one name per line, using Environment.NewLine endings, as
        /// UTF-8 without a byte order mark; this is the format that findstr's /F and
        /// ReadAllFileName read.
        /// </summary>
        static private void WriteFileList(StringCollection fileList)
        {
            StringBuilder sb = new StringBuilder();

            foreach (string fileName in fileList)
            {
                sb.AppendLine(fileName);
            }

            File.WriteAllBytes(outputFile, fileNameEncoding.GetBytes(sb.ToString()));
        }
    }
}
