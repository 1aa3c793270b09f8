using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Phone;
using SelroRo;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelroRo.Tests
{
    /// <summary>
    /// Each test gets its own settings folder and temporary folder; the phone runs as its own
    /// process, as start.sh runs it, with the stand-in server that test.sh started.
    /// </summary>
    public abstract class AppTest : IDisposable
    {
        protected readonly string Folder = Directory.CreateTempSubdirectory("selroro-test-").FullName;
        protected readonly string Photo;

        /// <summary>
        /// Grants every right on Start, enters the password on the User page and presses Starten.
        /// </summary>
        protected static readonly string[] LogIn = { "2", "j", "j", "j", "j", "3", "3 geheim", "5", "6", "1" };

        protected AppTest()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
            Directory.CreateDirectory(Path.Combine(Folder, "tmp"));
            Photo = Path.Combine(Folder, "bild.jpg");
            File.WriteAllBytes(Photo, Guid.NewGuid().ToByteArray());
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        protected static void Store(string url, string port, string user, string password, int liznr = 0)
        {
            Konf.URL = url;
            Konf.Port = port;
            Konf.UserName = user;
            Konf.Password = password;
            Konf.Liznr = liznr;
            Konf.lScreen = 0;
            Konf.altCam = "0";
            Assert.True(Konf.saveKonfig().Result);
        }

        /// <summary>
        /// Runs the phone ("android 13", "ios", ...) with the lines as the person's input; returns what it showed.
        /// </summary>
        protected string RunPhone(string platform, params string[] lines)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Phone.dll"));
            platform.Split(' ').ToList().ForEach(start.ArgumentList.Add);
            start.Environment["TMPDIR"] = Path.Combine(Folder, "tmp");
            using (var phone = Process.Start(start))
            {
                phone.StandardInput.Write(string.Join("\n", lines) + "\n");
                phone.StandardInput.Close();
                var output = phone.StandardOutput.ReadToEndAsync();
                if (!phone.WaitForExit(90000))
                    phone.Kill();
                Assert.Equal(0, phone.ExitCode);
                return output.Result;
            }
        }

        /// <summary>
        /// Starts the app on android in the test process, as the phone does, and runs it until its
        /// input ends; what it shows goes to the returned writer.
        /// </summary>
        protected static (App app, StringWriter output) StartApp()
        {
            Program.Start("android");
            var app = new App();
            Application.Current = app;
            app.SendStart();
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(""));
            Screen.Run();
            return (app, output);
        }

        /// <summary>
        /// The files left in the phone's temporary folder.
        /// </summary>
        protected string[] TempFiles()
        {
            return Directory.GetFiles(Path.Combine(Folder, "tmp"), "*", SearchOption.AllDirectories);
        }

        /// <summary>
        /// What the phone showed before its first command ([0]) and after each command.
        /// </summary>
        protected static string[] Screens(string output)
        {
            return output.Split("\n> ");
        }

        /// <summary>
        /// The last page the phone showed before the end of input.
        /// </summary>
        protected static string LastPage(string output)
        {
            return output.Substring(output.LastIndexOf("=== "));
        }
    }
}
