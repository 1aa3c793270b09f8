/*
 * Keeps connection settings in static properties shared across the app, loads and saves them in
 * SFK/server.sfi in local storage, and appends timestamped messages to a per-day log file. The
 * settings file is plain text, one value per line in the order URL, port, user name, password,
 * altCam, Liznr, lScreen; saveKonfig writes exactly that layout and holKonfig reads it back by
 * line index. The password is stored encoded (reverse, XOR with 21, Base64) and decoded on load by
 * the inverse steps in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PCLStorage;

namespace SelroRo
{
    class Konf
    {
        /// <summary>
        /// Static backing fields, so every caller shares one settings instance for the app's
        /// lifetime.
        /// </summary>
        static int cLiznr, cScreen;
        static string cUserName;
        static string cPassword;
        static string cURL;
        static string cPort;
        static string cAlt;

        public static string Password { get => cPassword; set => cPassword = value; }
        public static string UserName { get => cUserName; set => cUserName = value; }
        public static int Liznr { get => cLiznr; set => cLiznr = value; }
        public static int lScreen { get => cScreen; set  => cScreen = value; }
        public static string URL { get => cURL; set => cURL = value; }
        public static string Port { get => cPort; set => cPort = value; }

        /// <summary>
        /// Kept as a string; load and save both fall back to "0" when it is missing.
        /// </summary>
        public static string altCam { get => cAlt; set => cAlt = value; }

        /// <summary>
        /// Fills the static properties from the settings file. OpenIfExists creates an empty file
        /// on first run, and a file with no newline leaves every property untouched. Any exception
        /// is swallowed, so a bad file can leave the properties partly updated.
        /// </summary>
        public async static Task holKonfig()
        {
            try
            {
                var folder = await PCLStorage.FileSystem.Current.LocalStorage.CreateFolderAsync("SFK", CreationCollisionOption.OpenIfExists);

                var file = await folder.CreateFileAsync("server.sfi", CreationCollisionOption.OpenIfExists);

                var s = await file.ReadAllTextAsync();

                if (s.IndexOf("\n") > -1)
                {
                    var a = s.Split('\n');
                    Konf.URL = a[0];
                    Konf.Port = a[1];
                    Konf.UserName = a[2];
                    Konf.Password = a[3];
                    
                    Konf.cAlt = "0";
                    if (a.GetLength(0) > 4)
                    {
                        Konf.cAlt = a[4];
                    };

                    // Undoes saveKonfig's encoding: for "ab", saving gives reverse "ba", XOR 21
                    // "wt", Base64 "d3Q="; here "d3Q=" becomes "wt", then "ba", then "ab".
                    byte[] data = Convert.FromBase64String(Konf.Password);
                    Konf.Password = Encoding.UTF8.GetString(data, 0, data.Length);
                    Konf.Password = XorEncrypt(Konf.Password, 21);
                    Konf.Password = Reverse(Konf.Password);

                    Konf.Liznr = 0;
                    string s2 = "";
                    if (a.GetLength(0) > 5)
                    {
                        s2 = a[5];
                    };
                    if (!string.IsNullOrWhiteSpace(s2))
                    {
                        Konf.Liznr = Convert.ToInt32(s2);
                    };

                    Konf.lScreen = 0;
                    s2 = "";
                    if (a.GetLength(0) > 6)
                    {
                        s2 = a[6];
                    };
                    if (!string.IsNullOrWhiteSpace(s2))
                    {
                        Konf.lScreen = Convert.ToInt32(s2);
                    };
                }
            }
            catch (Exception ex)
            {
                
            }
        }
        /// <summary>
        /// Fire-and-forget: async void means callers cannot await it and errors are dropped. The
        /// whole day's file is read, the new "HH:mm: text" line appended and the full text written
        /// back.
        /// </summary>
        public async static void setFailure(string txt)
        {
            try
            {
                var file = await FileSystem.Current.LocalStorage.CreateFileAsync("Log" + DateTime.Now.ToString("yyyyMMdd") + ".sfl", CreationCollisionOption.OpenIfExists);
                string s = await file.ReadAllTextAsync();
                s += DateTime.Now.ToString("HH:mm") + ": " + txt + "\n";
                await file.WriteAllTextAsync(s);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns today's log text, an empty string if the file was just created, or "" on any
        /// error.
        /// </summary>
        public async static Task<string> GetFailure(string txt)
        {
            try
            {
                var file = await FileSystem.Current.LocalStorage.CreateFileAsync("Log" + DateTime.Now.ToString("yyyyMMdd") + ".sfl", CreationCollisionOption.OpenIfExists);
                var s = await file.ReadAllTextAsync();
                return s;
            }
            catch
            {
                return "";
            }
        }


        /// <summary>
        /// Writes all seven lines in the order holKonfig expects, so the result always contains a
        /// newline and is parsed on the next load. Returns false on any exception.
        /// </summary>
        public async static Task<bool> saveKonfig()
        {
            try
            {
                var folder = await PCLStorage.FileSystem.Current.LocalStorage.CreateFolderAsync("SFK", CreationCollisionOption.OpenIfExists);

                var file = await folder.CreateFileAsync("server.sfi", CreationCollisionOption.OpenIfExists);

                var a = new List<string>();
                if (!string.IsNullOrWhiteSpace(Konf.URL))
                {
                    a.Add(Konf.URL);
                } else
                {
                    a.Add("");
                };
                if (!string.IsNullOrWhiteSpace(Konf.Port))
                {
                    a.Add(Konf.Port);
                }
                else
                {
                    a.Add("");
                };
                if (!string.IsNullOrWhiteSpace(Konf.UserName))
                {
                    a.Add(Konf.UserName);
                }
                else
                {
                    a.Add("");
                };
                // Encoding failure stores an empty password rather than aborting the save.
                if (!string.IsNullOrWhiteSpace(Konf.Password))
                {
                    try
                    {
                        string s3 = Konf.Reverse(Konf.Password);
                        s3 = Konf.XorEncrypt(s3, 21);
                        s3 = Convert.ToBase64String(Encoding.UTF8.GetBytes(s3));
                        a.Add(s3);
                    }
                    catch
                    {
                        a.Add("");
                    }
                } else
                {
                    a.Add("");
                };
                if (!string.IsNullOrWhiteSpace(Konf.altCam))
                {
                    a.Add(Konf.altCam);
                } else
                {
                    a.Add("0");
                };
                string s = "";
                // Zero or negative values are saved as an empty line and therefore read back as 0.
                if (Konf.Liznr > 0)
                {
                    s = Konf.Liznr.ToString();
                }
                a.Add(s);

                s = "";
                if (Konf.lScreen > 0)
                {
                    s = Konf.lScreen.ToString();
                };
                a.Add(s);

                var s2 = string.Join("\n", a.ToArray());
                await file.WriteAllTextAsync(s2);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// XORs each UTF-16 code unit with the key; XOR is its own inverse, so a second call with
        /// the same key restores the text. Char.ConvertFromUtf32 throws for results in the
        /// surrogate range.
        /// </summary>
        static string XorEncrypt(string text, int key)
        {
            string output = "";
            for (int i = 0; i < text.Length; i++)
            {
                int iLetter = Convert.ToInt32(text[i]);
                iLetter = iLetter ^ key;
                output += Char.ConvertFromUtf32(iLetter);
            }
            return output;
        }

        /// <summary>
        /// Builds the string back to front one char at a time.
        /// </summary>
        static public string Reverse(string text)
        {
            char[] rta = text.ToCharArray();
            string reversa = string.Empty;
            for (int i = rta.Length - 1; i > -1; i--)
            {
                reversa += rta[i];
            };

            return reversa;
        }
    }
}
