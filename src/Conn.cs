using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using PCLStorage;
using Xamarin.Forms;

namespace SelroRo {
	class Conn {
	/// <summary>
	/// Cleared at the start of each testConn(string) call and set to the exception message when a
	/// non-relay request fails; a timeout leaves it empty.
	/// </summary>
	public static string error = "";
        private static int cRel = 0;

        /// <summary>
        /// Selects the getUrl variant that testUser calls; the default 0 means the configured URL
        /// and port.
        /// </summary>
        public static int Rel {
            get { return Conn.cRel; }
            set { Conn.cRel = value; }
        }

		internal static String getUrl(int relI = 0) {
			String url = "";
			int iPort = 0;
			int.TryParse(Konf.Port, out iPort);

            if (relI == 1) {
                // The licence number is padded to five digits and the first character dropped, so
                // 123 gives "00123" and then "0123".
                url = "https://app" + Konf.Liznr.ToString("00000").Substring(1) + ".relayhost.example:8081";
            } else if (relI == 2) {
                url = "https://www.relayhost.example/app" + Konf.Liznr.ToString("00000").Substring(1);
            } else if (relI == 3) {
                url = "https://www.relayhost.example/relay/app" + Konf.Liznr.ToString("00000").Substring(1);
            } else if (relI == 4) {
                url = "https://www.webhost.example/app" + Konf.Liznr.ToString("00000").Substring(1);
            } else if (Konf.URL.StartsWith("https://")) {
                url = Konf.URL;
                // The port is appended only if it parses as a positive integer, so "0" or "abc"
                // leave the URL without a port.
                if (Konf.Port != "" && iPort > 0) {
                    url = url + ":" + Konf.Port;
                }
            } else {
                url = "http://" + Konf.URL;
                if (Konf.Port != "" && iPort > 0) {
                    url = url + ":" + Konf.Port;
                }
            }

			return url;
		}

        public static async Task<bool> testConnR1() {
            return await testConn(getUrl(1));
        }
        public static async Task<bool> testConnR2() {
            return await testConn(getUrl(2));
        }
        public static async Task<bool> testConnR3() {
            return await testConn(getUrl(3));
        }
        public static async Task<bool> testConnR4() {
            return await testConn(getUrl(4));
        }

        public static async Task<bool> testConn() {
            return await testConn(Konf.URL, Konf.Port);
        }

        public static async Task<bool> testConn(string urlP, string port) {
            string url = "";
            int iPort = 0;
            int.TryParse(port, out iPort);
            if (urlP.StartsWith("https://")) {
                url = urlP;
                if (port != "" && iPort > 0) {
                    url = url + ":" + port;
                }
            } else {
                url = "http://" + urlP;
                if (port != "" && iPort > 0) {
                    url = url + ":" + port;
                }
            }
            return await testConn(url);
        }

        public static async Task<bool> testConn(string url) {
            url = url + "/Account/TestConn";
            error = "";
            string result = "";
            try {
                // A timeout surfaces as TaskCanceledException, which is caught on its own so that
                // error is not set.
                var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
                result = await httpClient.GetStringAsync(url);
            }
            catch (TaskCanceledException) {
                result = "false";
            }
            catch (Exception ex) {
                // Failures against the "/relay/" host pattern (getUrl(3)) do not change error.
                if (!url.Contains("/relay/")) {
                    error = ex.Message;
                }
                result = "false";
            }
            return result == "true";
        }

        public static async Task<bool> testUser() {
            String url = getUrl(Rel);
            url = url + "/Account/TestUser";
            // The user name is URL-encoded and the password is sent as its MD5 hash in the query
            // string.
            url = url + "?Username=" + WebUtility.UrlEncode(Konf.UserName) + "&Password=" + md5.ComputeMD5(Konf.Password);
            string result = "";
            try {
                var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                result = await httpClient.GetStringAsync(url);
            }
            catch (Exception) {
                result = "false";
            }
            return result == "true";
        }
     }

    class md5
    {
        /// <summary>
        /// Assigning Value to an MD5.MD5 instance and then reading FingerPrint returns the hash of
        /// the string.
        /// </summary>
        public static string ComputeMD5(string s)
        {
            MD5.MD5 md5 = new MD5.MD5();
            md5.Value = s;            // the string to obtain the MD5-value from
            return md5.FingerPrint;   // the resulting MD5-value
        }
    }
}
