using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace SkyDrive
{
    /// <summary>
    /// 命令经真实的窗口发给后端
    /// </summary>
    public class JobTests
    {
        static string answer;
        static Regist regist = new Regist();
        static MessageReceiver frontEnd = new MessageReceiver(Send.SKYDRIVE_DLL_CLASS, Send.SKYDRIVE_DLL_NAME);

        static JobTests()
        {
            string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            Process server = Process.Start("python3", "../../../../stubs/server.py " + root + " 18321");
            AppDomain.CurrentDomain.DomainUnload += delegate { server.Kill(); };
            Environment.CurrentDirectory = root;
            Environment.SetEnvironmentVariable("SKYDRIVE_API_URL", "http://127.0.0.1:18321/v5.0/");
            regist.RegistFormMessage();
            frontEnd.WndProc += delegate(object sender, MessageEventArgs e)
            {
                Receive.COPYDATASTRUCT cds = Marshal.PtrToStructure<Receive.COPYDATASTRUCT>(e.lParam);
                answer = cds.dwData.ToString("x") + " " + cds.lpData;
            };
            Directory.CreateDirectory("browse/sub");
            Directory.CreateDirectory("to");
            foreach (string name in new string[] { "browse/file", "move", "rename", "delete" })
            {
                File.WriteAllText(name, "abc");
            }
            Thread.Sleep(1000);
        }

        static string Call(int command, string text)
        {
            answer = null;
            Send.COPYDATASTRUCT cds = new Send.COPYDATASTRUCT { dwData = (IntPtr)command, cbData = text.Length * 2 + 2, lpData = text };
            Send.SendMessage(Send.FindWindow(Regist.SKYDRIVE_EXE_CLASS, Regist.SKYDRIVE_EXE_NAME), Send.WM_COPYDATA, IntPtr.Zero, ref cds);
            SpinWait.SpinUntil(() => answer != null, 10000);
            return answer;
        }

        // 回复合 expected，之后 path 存在（文件为 "abc"）与否合 exists
        [Theory]
        [InlineData(0x7001, "folder.browse", "^9001 {\"info\":\\[{\"FileName\":\"file\",\"FileID\":\"file.browse:file\",\"FileSize\":\"3\",\"FileType\":\"file\".*\"Size\":2,\"StatusCode\":200}$", "browse/file", true)]
        [InlineData(0x7002, "file.browse:file|downloaded", "9002 200", "downloaded", true)]
        [InlineData(0x7003, "folder.to|browse/file", "9003 201", "to/file", true)]
        [InlineData(0x8004, "file.delete", "9004 204", "delete", false)]
        [InlineData(0x7005, "file.move|folder.to", "9005 201", "to/move", true)]
        [InlineData(0x7006, "me/skydrive|new", "9006 201", "new", true)]
        [InlineData(0x7007, "file.rename|renamed", "9007 200", "renamed", true)]
        [InlineData(0x7001, "folder.00", "^9001 {\"info\":\\[],\"Size\":0,\"StatusCode\":404}$", "folder.00", false)]
        public void Job(int command, string text, string expected, string path, bool exists)
        {
            Assert.Matches(expected, Call(command, text));
            Assert.Equal(exists, File.Exists(path) ? File.ReadAllText(path) == "abc" : Directory.Exists(path));
        }
    }
}
