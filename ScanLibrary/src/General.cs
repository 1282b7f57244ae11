/*
 * Helpers for preparing a source file. ResetArchive clears the Archive attribute on a file and
 * logs any failure to the backup log. ContainsUnicodeCharacter and ReplacedUnicodeFilename apply
 * one shared test to each character of a name: a code above 255, or one of \ / : * ? " < > |. The
 * first reports whether any such character occurs; the second returns a same-length copy with each
 * one turned into an underscore, so a name the first passes comes back unchanged.
 */
using System;
using System.Windows.Forms;
using System.IO;



namespace ScanLibrary
{
    public class General
    {
        ///<summary>
        ///String - Property: Last error code for this class
        ///</summary>
        private string strLastError;
        ///<summary>
        ///String - Property: Last error code for this class
        ///</summary>
        public string LastError
        {
            get { return strLastError; }
            set { strLastError = value; }
        }
        /// <summary>
        /// These are log-type numbers for clsLog.WriteLog: 0 selects the session log and 1 the
        /// backup log.
        /// </summary>
        const int SESSION_LOG = 0;
        const int BACKUP_LOG = 1;

        /// <summary>
        /// remove the archive bit after prep and other actions are taken for this source item
        /// </summary>
        /// <param name="Filename"></param>
        /// <returns></returns>
        public bool ResetArchive(string Filename)
        {
            try
            {
                FileInfo MyArchivefile = new FileInfo(Filename);
                // A missing file is not an error; the method still returns true without touching
                // anything.
                if (MyArchivefile.Exists)
                {
                    // AND-NOT clears only the Archive flag, so every other attribute, such as
                    // ReadOnly or Hidden, keeps its value.
                    FileAttributes attributes = MyArchivefile.Attributes & ~FileAttributes.Archive; //remove the archive bit 
                    MyArchivefile.Attributes = attributes;
                }
                return true;
            }
            catch (Exception e)
            {
                clsLog.WriteLog("Excp(ResetArchive()): " + e.Message, 0, BACKUP_LOG);
                return false;
            }
        }

        /// <summary>
        /// Methods to manage Unicode in Filenames
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        /// 

        public bool ContainsUnicodeCharacter(string input)
        {
            foreach (char ch in input.ToCharArray())
            {
                // A char above 255 lies outside the Latin-1 range; e.g. "Ω" (U+03A9) returns true
                // here, as "a:b" does at the colon below.
                if (ch > 255)
                    return true;
                if ((ch == '\\') | (ch == '/') | (ch == ':') | (ch == '*') | (ch == '?') | (ch == '\"') | (ch == '<') | (ch == '>') | (ch == '|'))
                    return true;
            }
            return false;
        }

        public string ReplacedUnicodeFilename(string input)
        {
            try
            {
                int iInputLen = Microsoft.VisualBasic.Strings.Len(input);
                int iCount = 0;
                // The array is sized from the input and filled one slot per character, so output
                // length equals input length; e.g. "C:\a?b" becomes "C__a_b".
                char[] carrFileName = new char[iInputLen];
                char cReplace = Convert.ToChar("_");
                foreach (char ch in input.ToCharArray())
                {
                    if (ch > 255)
                    {
                        carrFileName[iCount] = cReplace;
                        iCount++;
                    }
                    else if (((ch == '\\') | (ch == '/') | (ch == ':') | (ch == '*') | (ch == '?') | (ch == '\"') | (ch == '<') | (ch == '>') | (ch == '|')))
                    {
                        carrFileName[iCount] = cReplace;
                        iCount++;
                    }
                    else
                    {
                        carrFileName[iCount] = ch;
                        iCount++;
                    }
                }

                return new string(carrFileName);
            }
            catch (Exception)
            {
                // Any exception, a null input included, yields an empty string rather than
                // propagating.
                return "";
            }
        }
        
    }
}
