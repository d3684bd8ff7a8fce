/*
 * Copies sections and single keys between Windows INI files, lists section names and reads or
 * writes single values, all through the ANSI kernel32 private-profile functions. It also holds a
 * small phone-book record that builds a display name. CopySection, GetSectionsList and CopyKey all
 * decode NUL-separated byte buffers with the default ANSI encoding. Errors go to Log;
 * GetSectionsList and GetKeyValue then rethrow, while the other methods return false or simply
 * return. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using LoggerNet;

namespace BackupAndRestoreDb
{
    public class PhoneBookObj
    {
        public string FName;
        public string LName;
        public string PhoneNo;
        public string FullName;
        public string Email;

        /// <summary>
        /// eMail must not be null, since Trim is called on it; the other three values are stored
        /// exactly as given.
        /// </summary>
        public PhoneBookObj(string fName, string lName, string phoneNo, string eMail)
        {
            FName = fName;
            LName = lName;
            PhoneNo = phoneNo;
            Email = eMail.Trim();

            // The space is added only when both names are non-empty, so ("Ann", "") gives "Ann"
            // and ("Ann", "Lee") gives "Ann Lee".
            if (FName != string.Empty && LName != string.Empty)
            {
                FullName = string.Format("{0} {1}", FName, LName);
            }
            else
            {
                FullName = string.Format("{0}{1}", FName, LName);
            }

        }
    }

    public class Inifiles
    {

       /// <summary>
       /// These "A" entry points take ANSI strings, which matches the default ANSI marshalling of
       /// DllImport, and the count-returning ones give characters copied without the final NUL.
       /// </summary>
       [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileSectionA")]
        public static extern int GetPrivateProfileSection(string lpAppName, byte[] lpReturnedString, int nSize, string filePath);
        [DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileSectionA")]
        public static extern bool WritePrivateProfileSection(string lpAppName, byte[] lpString, string filePath);
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileSectionNamesA")]
        static extern int GetPrivateProfileSectionNames(byte[] lpszReturnBuffer, int nSize, string filePath);
        [DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileStringA")]
        static extern bool WritePrivateProfileString(string lpAppName, string keyName, string str, string filePath);
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileStringA")]
        static extern int GetPrivateProfileString(string lpAppName, string keyName, string def, byte[] lpReturnedString, int size, string filePath);
        /// <summary>
        /// Binds the same native GetPrivateProfileStringA again, this time taking a StringBuilder,
        /// for GetKeyValue.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileStringA")]
        static extern int GetKeyValueA(string strSection, string strKeyName, string strNull, StringBuilder RetVal, int nSize, string strFileName);

        /// <summary>
        /// With copySect true, the raw buffer is written in one call, which replaces the
        /// destination section. Otherwise each key is written on its own, so keys already in the
        /// destination section and not in the source are kept. Any exception makes the method
        /// return false.
        /// </summary>
        public static bool CopySection(string srcFilePath, string destFilePath, string sectionName, bool copySect)
        {
            bool retVal = false;
            byte[] buffer = new byte[2000];
            try
            {
                // The section comes back as "key=value" entries each ending in a NUL, with a
                // double NUL at the end; a section cut to fit the buffer (length - 2 returned) is
                // read again into one twice as big.
                while (GetPrivateProfileSection(sectionName, buffer, buffer.Length, srcFilePath) == buffer.Length - 2)
                    buffer = new byte[buffer.Length * 2];
                if (copySect)
                {
                    retVal = WritePrivateProfileSection(sectionName, buffer, destFilePath);
                }
                else
                {
                    // The whole buffer is decoded, so the unused trailing zeros split into empty
                    // strings, and those are skipped below.
                    string tempStr = System.Text.Encoding.Default.GetString(buffer);
                    string[] sectsArr = tempStr.Split(new char[] { '\0' });
                    string[] parts;
                    foreach (string str in sectsArr)
                    {
                        if (str != "")
                        {
                            // The entry is split only at the first '=', so "a=b=c" writes key "a"
                            // with value "b=c". An entry with no '=' makes parts[1] throw, which
                            // the catch logs before returning false.
                            parts = str.Split(new char[] { '=' }, 2);
                            WritePrivateProfileString(sectionName, parts[0], parts[1], destFilePath);
                        }
                    }
                    // True here means the loop ran to its end; the results of the single writes
                    // are not checked.
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in CopySection ");
                Log.Exception(ex);
                retVal = false;
            }
            return retVal;
        }

        public static List<string> GetSectionsList(string filePath)
        {
            // Unlike CopySection, this buffer is never grown, so only the section names that fit
            // in 2000 bytes are returned.
            byte[] allSectionBytes = new byte[2000];
            List<string> sectionsList = new List<string>();
            try
            {
                GetPrivateProfileSectionNames(allSectionBytes, allSectionBytes.Length, filePath);
                string tempStr = System.Text.Encoding.Default.GetString(allSectionBytes);
                string[] sectsArr = tempStr.Split(new char[] { '\0' });
                foreach (string str in sectsArr)
                {
                    if (str != "")
                    {
                        // Names are lowercased, so callers must compare them in lowercase.
                        sectionsList.Add(str.ToLower());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in GetSectionsList ");
                Log.Exception(ex);
                throw ex;
            }
            return sectionsList;
        }

        public static void CopyKey(string srcFile, string destFile, string keyName, string sectName)
        {
            byte[] buffer = new byte[256];
            try
            {
                // A missing key falls back to the empty default. Such a key, or one whose value is
                // empty, is therefore not copied at all.
                GetPrivateProfileString(sectName, keyName, string.Empty, buffer, buffer.Length, srcFile);
                string tempStr = System.Text.Encoding.Default.GetString(buffer);
                string[] tmpArr = tempStr.Split(new char[] { '\0' });
                if (tmpArr[0] != string.Empty)
                {
                    WritePrivateProfileString(sectName, keyName, tmpArr[0], destFile);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in CopyKey ");
                Log.Exception(ex);
            }
        }

        public static string GetKeyValue(string Section, string KeyName, string FileName)
        {
            try
            {                
                StringBuilder temp = new StringBuilder(255);
                // A value is read into at most 255 characters, and a missing key or file yields
                // "".
                GetKeyValueA(Section, KeyName, string.Empty, temp, 255, FileName);
                return temp.ToString();
            }
            catch (Exception ex)
            {
                Log.Error("Error in GetKeyValue ");
                Log.Exception(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the native result, or false if the call threw.
        /// </summary>
        public static bool WritePrivateProfileStr(string sectName, string keyName, string value, string filePath)
        {
            bool wroteOut = false;
            try
            {
                wroteOut = WritePrivateProfileString(sectName, keyName, value, filePath);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("The following error appeared while writing the key {0} in section {1} from file {2}", keyName, sectName, filePath));
                Log.Exception(ex);
            }
            return wroteOut;
        }
    }
}
