/*
 * Updates a program installed in the working directory and then launches it. Main takes the
 * current version from the arguments and checks it. IsNetOK confirms the server answers, then
 * posts an encrypted request and reads the server's version and MD5 from the reply. When the
 * server version is newer, UpdateNew backs up the working files into BrivoBex0, downloads and
 * unpacks BrivoBex.zip, and checks its hash. NewProg then copies the unpacked files over the
 * working directory and starts BrivoBex.exe. Any failure goes to RecoverProg, which starts the
 * installed executable and deletes the temporary folders and the zip.
 */
using System;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Globalization;

namespace updater
{
    public class Program
    {
        /// <summary>
        /// Set once at the start of Main from the current directory; every path below is built from
        /// it.
        /// </summary>
        private static string SysDirectory = "";

        /// <summary>
        /// Base URL for the reachability probe, the version query and the package download.
        /// </summary>
        private static string U_Address = "http://update-server.example:803/UMServer";

        /* Constant array */
        private static short[] k1 = new short[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

        /* Constant array */
        private static short[] k2 = new short[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

        /// <summary>
        /// Four round subkeys built by Tools_setkey, each holding four 16-bit fields at bit offsets
        /// 0, 16, 32 and 48.
        /// </summary>
        private static long[] pu32_2k1 = new long[4];

        /* The 128 bits subkeys */
        private static long[] pu32_2k2 = new long[4];

        /* 64 bits output */
        private static long[] pu32_1 = new long[2];

        /// <summary>
        /// Scratch for Tools_enCrypt and MUL_64: [0] and [1] are the left and right halves of the
        /// block, and [2] and [3] receive the low and high words of each product.
        /// </summary>
        private static long[] tempu32 = new long[4];

        /// <summary>
        /// Carry count that add_32 raises and MUL_64 folds into the high word.
        /// </summary>
        private static short incnum = 0;
        /// <summary>
        /// Scratch for MUL_64: [0] to [3] hold 16-bit halves, [4] the cross-product sum, and [5]
        /// and [6] the cross products.
        /// </summary>
        private static long[] tempint = new long[8];

        /// <summary>
        /// Version string from the server, parsed in IsNetOK.
        /// </summary>
        private static string version1 = "";

        /// <summary>
        /// Current version, joined from the command-line arguments.
        /// </summary>
        public static string thisVersion = "";

        /// <summary>
        /// Advanced on each GenerateCheckCode call so that calls within the same clock tick get
        /// different seeds.
        /// </summary>
        private static int rep = 0;

        /// <summary>
        /// Joins all arguments with single spaces, then trims the result. For example, {"1.005"}
        /// gives "1.005", which matches the pattern, while "1.5" or {"1", ".005"} ("1 .005") fails
        /// it and goes to RecoverProg.
        /// </summary>
        static void Main(string[] args)
        {
            SysDirectory = Directory.GetCurrentDirectory();
            if (args != null && args.Length >= 1)
            {
                foreach (string str in args)
                {
                    thisVersion += str;
                    thisVersion += " ";
                }
                thisVersion = thisVersion.Trim();
                // Requires one or more digits, a dot, and exactly three digits, so CompareVersion
                // always gets a decimal it can parse for the current version.
                string sPattern = @"^\d+\.\d{3}$";
                Regex re1 = new Regex(sPattern);
                if (re1.IsMatch(thisVersion))
                {
                    Console.WriteLine("Start the program update...");
                    // IsNetOK itself runs the whole download and verification, so true here means
                    // a checked package is already unpacked.
                    if (IsNetOK())
                    {
                        NewProg();
                    }
                    else
                    {
                        RecoverProg();
                        return;
                    }
                }
                else
                {
                    Console.WriteLine("Wrong version: " + thisVersion);
                    RecoverProg();
                }
            }
            else
            {
                Console.WriteLine("No version...");
                RecoverProg();
                return;
            }
        }

        /// <summary>
        /// Installs the package that UpdateNew unpacked by copying BrivoBex's top-level files over
        /// the working directory. It uses the BrivoBex0 backup to roll back if that copy fails.
        /// </summary>
        private static void NewProg()
        {
	        string destinationDir;
	
	        try {
                destinationDir = SysDirectory + @"\BrivoBex";
                // A failed copy may leave some files already replaced, so the backup is copied
                // back before falling back to RecoverProg.
                if (!CopyFilesToDestination(destinationDir, SysDirectory))
                {
                    CopyFilesToDestination(SysDirectory + @"\BrivoBex0", SysDirectory);
                    RecoverProg();
                    return;
                }

                if (File.Exists(SysDirectory + @"\BrivoBex.exe"))
                {
                    Process p = new Process();
                    p.StartInfo.FileName = SysDirectory + @"\BrivoBex.exe";
                    // Process.Start returns false when no new process was started.
                    if (!p.Start())
                    {
                        p.Kill();
                        destinationDir = SysDirectory + @"\BrivoBex0";
                        if (CopyFilesToDestination(destinationDir, SysDirectory))
                        {
                            RecoverProg();
                            return;
                        }
                        Console.WriteLine("The program update failed! Please re-download the installation package from the official website and install it again.");
                    }
                    else
                    {
                        Console.WriteLine("Program update success!");
                    }
                }

                // The temporary folders and the zip are deleted only after the launch attempt, so
                // the backup is still there for the rollback above.
                if (Directory.Exists(SysDirectory + @"\BrivoBex"))
                {
                    Directory.Delete(SysDirectory + @"\BrivoBex", true);
                }
                if (Directory.Exists(SysDirectory + @"\BrivoBex0"))
                {
                    Directory.Delete(SysDirectory + @"\BrivoBex0", true);
                }
                if (File.Exists(SysDirectory + @"\BrivoBex.zip"))
                {
                    File.Delete(SysDirectory + @"\BrivoBex.zip");
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message.ToString());
            }
            Console.WriteLine("Press any key to exit...");
            Console.ReadKey();
        }

        /// <summary>
        /// Fallback path: starts whatever BrivoBex.exe is present, then removes the update folders
        /// and zip. The finally block makes the cleanup run even if the launch throws.
        /// </summary>
        private static void RecoverProg()
        {
            try
            {
                if (File.Exists(SysDirectory + @"\BrivoBex.exe"))
                {
                    Process p = new Process();
                    p.StartInfo.FileName = SysDirectory + @"\BrivoBex.exe";
                    if (!p.Start())
                    {
                        p.Kill();
                    }
                    else
                    {
                        Console.WriteLine("Program update failure!");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message.ToString());
            }
            finally
            {
                if (Directory.Exists(SysDirectory + @"\BrivoBex"))
                {
                    Directory.Delete(SysDirectory + @"\BrivoBex", true);
                }
                if (Directory.Exists(SysDirectory + @"\BrivoBex0"))
                {
                    Directory.Delete(SysDirectory + @"\BrivoBex0", true);
                }
                if (File.Exists(SysDirectory + @"\BrivoBex.zip"))
                {
                    File.Delete(SysDirectory + @"\BrivoBex.zip");
                }
            }
            
            Console.WriteLine("Press any key to exit...");
            Console.ReadKey();
        }

        /// <summary>
        /// Takes the expected MD5 as an uppercase hex string in obj and returns true only if the
        /// whole sequence succeeds: backup, download, unpack, hash match, and the executable found
        /// inside the unpacked folder.
        /// </summary>
        private static bool UpdateNew(object obj)
        {
            try
            {
                String destinationDir = SysDirectory + @"\BrivoBex0";
                try
                {
                    if (!Directory.Exists(destinationDir))
                    {
                        Directory.CreateDirectory(destinationDir);
                    }
                    // If the backup cannot be made, nothing is downloaded, so a rollback copy
                    // always exists before any working file changes.
                    if (!CopyFilesToDestination(SysDirectory, destinationDir))
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message.ToString());
                    return false;
                }

                WebClient MyWebClient;//Creat WebClient Instance
                MyWebClient = new WebClient();
                // The relative file name resolves against the current directory, which Main stored
                // as SysDirectory, so it matches fileP below.
                MyWebClient.DownloadFile(U_Address + "/getgrogramfile?programname=BrivoBex.zip", "BrivoBex.zip");
                MyWebClient = null;
                string fileP = SysDirectory + @"\BrivoBex.zip";
                string folderP = SysDirectory + @"\BrivoBex";
                if (File.Exists(fileP))
                {
                    try {
                        // The zip is unpacked into the working directory and is expected to hold a
                        // BrivoBex folder. With this two-argument overload an existing file makes
                        // the call throw, and the catch turns that into a false result.
                        ZipFile.ExtractToDirectory(fileP, SysDirectory);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message.ToString());
                        return false;
                    }

                    BinaryReader br = new BinaryReader(File.Open(fileP, FileMode.Open,
                    FileAccess.Read));
                    long len = br.BaseStream.Length;
                    byte[] byteData = new byte[len];
                    // The whole archive is read into memory in one call, and the cast to int
                    // limits it to int.MaxValue bytes.
                    int hasReadLen = br.Read(byteData, 0, (int)len);
                    br.Close();
                    if (hasReadLen != len)
                    {
                        return false;
                    }
                    MD5 md5 = MD5.Create();
                    byte[] hashValue = md5.ComputeHash(byteData);
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hashValue.Length; i++)
                    {
                        // "X2" gives two uppercase hex digits per byte, so the 16-byte hash
                        // becomes 32 characters. The comparison below is case-sensitive, so the
                        // server must send uppercase hex.
                        sb.Append(hashValue[i].ToString("X2"));
                    }
                    String md5Code = sb.ToString();
                    if (md5Code != (String)obj)
                    {
                        return false;
                    }

                    String exeP = folderP + @"\BrivoBex.exe";
                    if (File.Exists(exeP))
                    {
                        Console.WriteLine("Download complete!");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message.ToString());
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the server is reachable, reports a newer version, supplies an
        /// MD5, and UpdateNew succeeds. Every other outcome, including a thrown exception, returns
        /// false.
        /// </summary>
        private static bool IsNetOK()
        {
            if (ServerConnect() == 1)
            {
                try
                {
                    // One 32-character random code both keys the encryption of the two fields and
                    // is sent as randomc alongside them.
                    string authChar = GenerateCheckCode(32);

                    string umid = enCryptString("BrivoBex.zip", authChar);
                    string type = enCryptString("2", authChar);
                    string para = "type=" + type +"&umid=" + umid + "&randomc=" + authChar;
                    string data = PostData(U_Address + "/version", para, cookieC);
                    if (data == "")
                    {
                        return false;
                    }
                    string md5Code = "";

                    int i = data.IndexOf("version1");

                    if (i == -1)
                    {
                        return false;
                    }

                    // Skips the key name plus three characters. In text shaped like
                    // "version1":"1.010", those three are the closing quote, the colon and the
                    // opening quote, and the value then runs up to the next quote.
                    version1 = data.Substring(i + "version1".Length + 3);
                    int j = 0;
                    string pattern = "\"";

                    j = version1.IndexOf(pattern);
                    if (j == -1)
                    {
                        version1 = "";
                        return false;
                    }
                    else
                    {
                        version1 = version1.Substring(0, j);

                        // Continues only when the server version is strictly greater, so an equal
                        // version counts as an error.
                        if (CompareVersion(version1, thisVersion) > 0)
                        {
                            i = data.IndexOf("md5program");

                            if (i == -1)
                            {
                                return false;
                            }

                            // Parsed the same way as version1: the key name plus three characters
                            // is skipped, then the value runs up to the next quote.
                            md5Code = data.Substring(i + "md5program".Length + 3);
                            j = 0;
                            pattern = "\"";

                            j = md5Code.IndexOf(pattern);
                            if (j == -1)
                            {
                                return false;
                            }
                            else
                            {
                                md5Code = md5Code.Substring(0, j);

                                return UpdateNew(md5Code);
                            }
                        }
                        else
                        {
                            Console.WriteLine("Error! New---" + version1 + ", Old---" + thisVersion);
                            return false;
                        }
                    }
                }
                catch(Exception ex)
                {
                    Console.WriteLine(ex.Message.ToString());
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the strings as decimals when both parse with the invariant culture. For
        /// example, "1.010" vs "1.009" gives 1. If either string fails to parse, it falls back to a
        /// culture-sensitive string comparison.
        /// </summary>
        private static int CompareVersion(string a, string b)
        {
            decimal da, db;
            if (decimal.TryParse(a, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out da)
                && decimal.TryParse(b, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out db))
            {
                return da.CompareTo(db);
            }
            return String.Compare(a, b);
        }

        /// <summary>
        /// Packs four 16-bit chars into two words, low char first. For example, chars 'A' (0x41)
        /// and 'B' (0x42) give pu32_1[0] = 0x00420041.
        /// </summary>
        private static void ini(char[] data)
        {
            short i;
            short j;
            for (i = 0; i < 2; i++)
            {
                pu32_1[i] = 0;

                for (j = 0; j < 2; j++)
                {
                    pu32_1[i] += ((long)(data[(i << 1) + j] & 0xffff) << (j << 4));
                }
            }

        }

        /// <summary>
        /// Adds d1 and d2, storing the sum in tempint[4] when tt is 1 or in tempu32[2] when tt is
        /// 2. It raises incnum on a carry out of bit 31. If both top bits are set, there is always
        /// a carry. If exactly one is set, there is a carry only when the sum's bit 31 is clear:
        /// 0x80000001 + 0x7FFFFFFF gives 0x100000000, whose bit 31 is clear, so it carries.
        /// </summary>
        private static void add_32(int tt, long d1, long d2)
        {
            short tag = 0;
            long tempAdd = 0;
            if (((d1 & 0x80000000) != 0) & ((d2 & 0x80000000) != 0))
                incnum++;
            else if ((d1 & 0x80000000) != 0)
                tag = 1;
            else if ((d2 & 0x80000000) != 0)
                tag = 1;
            else tag = 0;

            if (tt == 1)
            {
                tempint[4] = d1 + d2;
                tempAdd = tempint[4];
            }
            if (tt == 2)
            {
                tempu32[2] = d1 + d2;
                tempAdd = tempu32[2];
            }
            if (((tempAdd & 0x80000000) == 0) && tag == 1)
                incnum++;
        }

        /// <summary>
        /// Multiplies the low 32 bits of d1 and d2 as four 16x16 partial products. The low word
        /// goes to tempu32[2] and the high word to tempu32[3]. The cross products are added to the
        /// low word through add_32, and their carries and upper halves go into the high word.
        /// </summary>
        private static void MUL_64(long d1, long d2)
        {
            incnum = 0;
            tempint[0] = (d1) & 0xffff;
            tempint[1] = (d1 >> 16) & 0xffff;
            tempint[2] = (d2) & 0xffff;
            tempint[3] = (d2 >> 16) & 0xffff;
            tempu32[2] = tempint[0] * tempint[2];
            tempint[5] = tempint[0] * tempint[3];
            tempint[6] = tempint[1] * tempint[2];
            tempu32[3] = tempint[1] * tempint[3];

            add_32(1, (tempint[5] & 0xffff) << 16, (tempint[6] & 0xffff) << 16);
            add_32(2, tempint[4], tempu32[2]);

            tempu32[3] += incnum + ((tempint[5] >> 16) & 0xffff) + ((tempint[6] >> 16) & 0xffff);

        }

        /// <summary>
        /// Encrypts one 4-char block into 16 uppercase hex characters. The two 32-bit halves are
        /// XORed with subkeys 1 and 2, then go through four rounds. Each round multiplies the right
        /// half by subkey i, adds the product's high word to its low word, XORs the result into the
        /// left half, and swaps the halves. Tools_setkey must have run first.
        /// </summary>
        private static string Tools_enCrypt(char[] jiAry)
        {
            char[] jiuAry = new char[25];
            char[] sData = jiAry;
            short i = 0;
            short j = 0;
            short k = 0;
            ini(sData);
            tempu32[0] = (pu32_1[0]) ^ (pu32_2k1[1]);
            tempu32[1] = (pu32_1[1]) ^ (pu32_2k1[2]);
            for (i = 0; i < 4; i++)
            {
                MUL_64(tempu32[1], pu32_2k1[i]);
                tempu32[2] += tempu32[3];
                tempu32[2] = tempu32[0] ^ tempu32[2];
                tempu32[0] = tempu32[1];
                tempu32[1] = tempu32[2];
            }

            // The halves are written back in swapped order after the last round.
            pu32_1[0] = tempu32[1];
            pu32_1[1] = tempu32[0];

            for (i = 0; i < 2; i++)
            {
                for (j = 0; j < 4; j++)
                {
                    // Bytes are taken low byte first. Each byte gives its high nibble, then its
                    // low nibble; 48 is '0', and the extra 7 moves values 10 to 15 onto 'A' to
                    // 'F'. For example, byte 0x3C gives "3C".
                    char temp = (char)((pu32_1[i] >> (j << 3)) & 0xff);
                    for (k = 0; k < 2; k++)
                    {
                        char andT = (char)((((temp >> (1 - k) * 4) & 0x0f) + 48));
                        if (andT > '9') andT += (char)7;
                        jiuAry[i * 8 + j * 2 + k] = (char)andT;
                    }
                }
            }
            string strEncrpt = "";
            for (i = 0; i < 16; i++)
            {
                strEncrpt += jiuAry[i].ToString();
            }
            return strEncrpt;
        }

        /// <summary>
        /// Encrypts str with a 32-character key code. The key's character pairs are turned into 16
        /// key values, and str is then encrypted in 4-char blocks, each giving 16 hex characters.
        /// For example, the 12-character "BrivoBex.zip" gives 48 characters. An empty str or key
        /// returns "".
        /// </summary>
        private static string enCryptString(string str, string androm)
        {
            string strReturn = "";
            int len2 = 0;
            char[] tempk = new char[32];
            char t1;

            String sKey = androm.Substring(0, 32);
            int i, j;
            if (str == null || str == "")
                return strReturn;
            if (androm == null || androm == "")
                return strReturn;
            tempk = androm.ToCharArray();

            for (i = 0; i < 16; i++)
            {
                // Each character maps as char - '0', minus 7 more above '9', so 'A' to 'F' give 10
                // to 15. A pair combines as (first << 4) + second, for example "3F" gives 63. The
                // result overwrites tempk[i], which is safe because index i is never smaller than
                // the 2i and 2i+1 it reads from.
                t1 = tempk[i << 1];
                j = (int)t1 - '0';
                if (j > 9) j -= 7;
                tempk[i] = (char)j;
                t1 = tempk[(i << 1) + 1];
                int t3 = (int)t1 - '0';
                if (t3 > 9) t3 -= 7;
                j = (j << 4) + t3;
                tempk[i] = (char)j;
            }


            Tools_setkey(tempk);
            int len = str.Length;
            char[] jiAryin = new char[len];
            jiAryin = str.ToCharArray();
            char[] k = new char[4];
            for (i = 0; i < len; i += 4)
            {
                string strEncrpt = "";
                len2 = len - i;
                // A short final block is padded with '\0'. For example, a 5-character string gives
                // a second block of one character plus three '\0'.
                if (len2 < 4)
                {
                    for (j = i; j < len; j++)
                    {
                        k[j - i] = jiAryin[j];

                    }
                    for (j = len2; j < 4; j++)
                    {
                        k[j] = '\0';
                    }
                }
                else
                {
                    for (j = i; j < i + 4; j++)
                    {
                        k[j - i] = jiAryin[j];
                    }
                }
                strEncrpt = Tools_enCrypt(k);

                strReturn += strEncrpt;
            }
            return strReturn;
        }

        static CookieContainer cookieC;
        /// <summary>
        /// Posts a form-encoded body and returns the response text, or "" on any exception. When cc
        /// is null, the response cookies are saved in the static cookieC for later calls to pass
        /// in.
        /// </summary>
        private static string PostData(string myUrl, string tempstr, CookieContainer cc)
        {
            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;
            try
            {
                httpWebRequest = (HttpWebRequest)System.Net.WebRequest.Create(myUrl);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.CookieContainer = new CookieContainer();
                if (cc != null)
                {
                    httpWebRequest.CookieContainer = cc;
                }

                byte[] data1 = System.Text.Encoding.UTF8.GetBytes(tempstr);
                httpWebRequest.ContentLength = data1.Length;
                Stream newStream = httpWebRequest.GetRequestStream();
                newStream.Write(data1, 0, data1.Length);
                newStream.Flush();
                newStream.Close();

                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                if (httpWebResponse == null)
                {
                    httpWebResponse.Close();
                    httpWebRequest.Abort();
                    return "";
                }

                StreamReader sr = new StreamReader(httpWebResponse.GetResponseStream());
                string strResult = sr.ReadToEnd();
                if (cc == null)
                {
                    cookieC = new CookieContainer();
                    foreach (Cookie cook in httpWebResponse.Cookies)
                    {
                        cookieC.Add(cook);
                    }
                }
                httpWebResponse.Close();
                httpWebRequest.Abort();
                return strResult;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Copies only the top-level files of sourceDir and overwrites existing targets. It skips
        /// any file whose name contains "updater". It stops at the first failed copy, returns
        /// false, and leaves the earlier copies in place.
        /// </summary>
        private static bool CopyFilesToDestination(string sourceDir, string destinationDir)
        {
            string[] files = Directory.GetFiles(sourceDir);
            foreach (var file in files)
            {
                string fileName = Path.GetFileName(file);
                if (fileName.Contains("updater"))
                {
                    continue;
                }
                string destFile = Path.Combine(destinationDir, fileName);
                try
                {
                    File.Copy(file, destFile, true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message.ToString());
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the four subkeys from 16 key values. Value 4i+j is XORed with k1 (or k2) at the
        /// same index and placed at bit 16j of subkey i.
        /// </summary>
        private static void Tools_setkey(char[] jiAry)
        {
            char[] jiuAry = jiAry;
            int i;

            for (i = 0; i < 4; i++)
            {
                pu32_2k1[i] = 0;
                pu32_2k2[i] = 0;

                for (int j = 0; j < 4; j++) {
                    int const1 = (i << 2) + j;
                    pu32_2k1[i] = (long)(jiuAry[const1] ^ k1[const1]) << (j << 4) | pu32_2k1[i];
                    pu32_2k2[i] = (long)(jiuAry[const1] ^ k2[const1]) << (j << 4) | pu32_2k2[i];
                }

            }
        }

        /// <summary>
        /// Builds a code of codeCount characters. The parity of the seed time is checked once for
        /// the whole code, so it is either all digits 0 to 9 or all uppercase letters A to Z (0x1a
        /// is 26). The seed mixes the clock ticks with rep.
        /// </summary>
        private static string GenerateCheckCode(int codeCount)
        {

            string str = string.Empty;
            long time = DateTime.Now.Ticks + rep;
            rep++;
            Random random = new Random((int)(time & 0xffffffff) | (int)(time >> rep));
            for (int i = 0; i < codeCount; i++)
            {
                char ch;
                int num = random.Next();
                if (time % 2 == 0)
                {
                    ch = (char)(0x30 + (ushort)(num % 10));
                }
                else
                {
                    ch = (char)(0x41 + (ushort)(num % 0x1a));
                }
                str = str + ch.ToString();
            }
            return str;
        }

        /// <summary>
        /// Returns 1 if a plain request to the base URL gets any response within 5000 ms, and 0
        /// otherwise. GetResponse throws on error status codes, so those also give 0.
        /// </summary>
        private static int ServerConnect()
        {
            int result;
            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;
            try
            {
                httpWebRequest = (HttpWebRequest)WebRequest.Create(U_Address);
                httpWebRequest.Timeout = 5000;
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            }
            catch
            {
                result = 0;
            }
            finally
            {
                if (httpWebResponse == null)
                {
                    result = 0;
                }
                else
                {
                    httpWebResponse.Close();
                    result = 1;
                }
                httpWebRequest.Abort();
            }
            return result;
        }
    }
}
