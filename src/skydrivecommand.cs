/*
 * Passes commands between this program and another windowed program through WM_COPYDATA messages,
 * and defines plain data holders for file listings and HTTP requests. Send looks up the peer
 * window by a fixed class and title, then sends a message ID in dwData with a Unicode string
 * payload. Regist creates a MessageReceiver window under its own class and title, hooks
 * Receive.ExeProc to its WndProc event, and lets WM_COPYDATA through the message filter, so
 * RegistFormMessage must run before any command can arrive. ExeProc runs IDs 0x7001–0x7008 on the
 * calling thread and passes every other ID to a new STA thread, where ThreadProc handles
 * 0x8001–0x8008 and ignores the rest.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SkyDrive
{
    /// <summary>
    /// 向外部程序发送消息
    /// </summary>
    class Send
    {
        /// <summary>
        /// FindWindow needs both the class and the window name to match before Send can find the
        /// receiving window.
        /// </summary>
        public const string SKYDRIVE_DLL_CLASS = "SkyDriveDllClass";
        public const string SKYDRIVE_DLL_NAME = "SkyDriveDllName";
        public const int WM_COPYDATA = 0x4A;

        /// <summary>
        /// These values travel in dwData; each callback code has the same low byte as the matching
        /// execute code in Receive, for example 0x9001 and 0x7001.
        /// </summary>
        public const int CALLBACK_SKYDRIVE_BROWSE = 0x9001;
        public const int CALLBACK_SKYDRIVE_DOWNLOAD = 0x9002;
        public const int CALLBACK_SKYDRIVE_UPLOAD = 0x9003;
        public const int CALLBACK_SKYDRIVE_DELETE = 0x9004;
        public const int CALLBACK_SKYDRIVE_MOVE = 0x9005;
        public const int CALLBACK_SKYDRIVE_CREATE = 0x9006;
        public const int CALLBACK_SKYDRIVE_RENAME = 0x9007;

        #region 向外部软件发送消息
        /// <summary>
        /// CharSet.Unicode makes the marshaller pass lpData as a UTF-16 pointer, which is why
        /// cbData is measured with Encoding.Unicode.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        /// <summary>
        /// Sequential layout keeps the Win32 field order of dwData, cbData and lpData, which the
        /// receiving side reads at fixed offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public string lpData;
        }

        [DllImport("User32.dll")]
        public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr ChangeWindowMessageFilter(uint message, uint dwFlag);
        #endregion

        /// <summary>
        /// Returns IntPtr.Zero when no window has both names, and SendCopyData then sends nothing.
        /// </summary>
        private IntPtr GetDllWindow()
        {
            //根据类名和窗体名获取句柄
            return FindWindow(SKYDRIVE_DLL_CLASS, SKYDRIVE_DLL_NAME);
        }

        //传递数据
        public void SendCopyData(int messageID, string strMsg)
        {
            //init
            IntPtr ptrFrm = GetDllWindow();

            //转化数据
            COPYDATASTRUCT cds;
            // dwData holds the numeric message ID itself, not a pointer.
            cds.dwData = (IntPtr)messageID;
            cds.lpData = strMsg;
            // The count includes the terminating null, so "abc" becomes four UTF-16 units and
            // cbData is 8 bytes.
            cds.cbData = Encoding.Unicode.GetBytes(strMsg + "\0").Length;

            //发送消息
            if (ptrFrm != IntPtr.Zero)
            {
                // SendMessage blocks until the target's window procedure returns, so cds and its
                // marshalled string stay valid while the receiver reads them; the result is not
                // checked.
                SendMessage(ptrFrm, WM_COPYDATA, IntPtr.Zero, ref cds);
            }
        }

    }

    /// <summary>
    /// 接收外部消息
    /// </summary>
    class Receive
    {
        //传递数据
        private const int WM_COPYDATA = 0x4A;

        /// <summary>
        /// IDs that ExeProc handles directly on the thread that delivered the message.
        /// </summary>
        private const int EXECUTE_SKYDRIVE_BROWSE = 0x7001;
        private const int EXECUTE_SKYDRIVE_DOWNLOAD = 0x7002;
        private const int EXECUTE_SKYDRIVE_UPLOAD = 0x7003;
        private const int EXECUTE_SKYDRIVE_DELETE = 0x7004;
        private const int EXECUTE_SKYDRIVE_MOVE = 0x7005;
        private const int EXECUTE_SKYDRIVE_CREATE = 0x7006;
        private const int EXECUTE_SKYDRIVE_RENAME = 0x7007;
        private const int EXECUTE_SKYDRIVE_LOGIN = 0x7008;
        

        /// <summary>
        /// IDs that are reached only through ThreadProc, after ExeProc sends them to its default
        /// branch.
        /// </summary>
        private const int SKYDRIVE_BROWSE = 0x8001;
        private const int SKYDRIVE_DOWNLOAD = 0x8002;
        private const int SKYDRIVE_UPLOAD = 0x8003;
        private const int SKYDRIVE_DELETE = 0x8004;
        private const int SKYDRIVE_MOVE = 0x8005;
        private const int SKYDRIVE_CREATE = 0x8006;
        private const int SKYDRIVE_RENAME = 0x8007;
        private const int SKYDRIVE_LOGIN = 0x8008;

        private const string SKYDRIVE_EXE_CLASS = "SkyDriveExeClass";
        private const string SKYDRIVE_EXE_NAME = "SkyDriveExeName";

        // 消息结构体
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public string lpData;
        }

        /// <summary>
        /// obj must be a boxed COPYDATASTRUCT, or the cast throws; this method runs on the thread
        /// started by ExeProc.
        /// </summary>
        public void ThreadProc(object obj)
        {
            COPYDATASTRUCT cpdata = (COPYDATASTRUCT)obj;

            //transmit data
            Interface_SkyDriveFunc interfaceSkyDriveFunc = new Interface_SkyDriveFunc();

            string strmsg = string.Empty;
            // On a 64-bit process ToInt32 throws OverflowException if dwData does not fit in 32
            // bits.
            int iType = cpdata.dwData.ToInt32();

            switch (iType)
            {
                // Login takes no argument, so the payload is read but not used.
                case SKYDRIVE_LOGIN:
                    strmsg = cpdata.lpData.ToString();
                    interfaceSkyDriveFunc.Login();
                    break;
                case SKYDRIVE_BROWSE:
                    strmsg = cpdata.lpData.ToString();
                    interfaceSkyDriveFunc.Browse(strmsg);
                    break;
                case SKYDRIVE_DOWNLOAD:
                    strmsg = cpdata.lpData.ToString();
                    interfaceSkyDriveFunc.Download(strmsg);
                    break;
                case SKYDRIVE_UPLOAD:
                    strmsg = cpdata.lpData.ToString();
                    interfaceSkyDriveFunc.Upload(strmsg);
                    break;
                case SKYDRIVE_DELETE:
                    strmsg = cpdata.lpData.ToString();
                    interfaceSkyDriveFunc.Delete(strmsg);
                    break;
                case SKYDRIVE_MOVE:
                    strmsg = cpdata.lpData.ToString();
                    interfaceSkyDriveFunc.Move(strmsg);
                    break;
                case SKYDRIVE_CREATE:
                    strmsg = cpdata.lpData.ToString();
                    interfaceSkyDriveFunc.CreateNewFolder(strmsg);
                    break;
                case SKYDRIVE_RENAME:
                    strmsg = cpdata.lpData.ToString();
                    interfaceSkyDriveFunc.Rename(strmsg);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// MessageReceiver raises this handler for every message, and only WM_COPYDATA is handled.
        /// </summary>
        public void ExeProc(object sender, MessageEventArgs msg)
        {
            if (msg.Message == WM_COPYDATA)
            {

                // lParam points to the sender's structure, which is valid only during this call;
                // PtrToStructure copies the fields and turns lpData into a managed string, so the
                // copy can be passed to another thread.
                COPYDATASTRUCT cpdata = (COPYDATASTRUCT)Marshal.PtrToStructure(msg.lParam, typeof(COPYDATASTRUCT));

                //transmit data
                Interface_SkyDriveFunc interfaceSkyDriveFunc = new Interface_SkyDriveFunc();

                string strmsg = string.Empty;
                int iType = cpdata.dwData.ToInt32();

                switch (iType)
                {
                    case EXECUTE_SKYDRIVE_LOGIN:
                        strmsg = cpdata.lpData.ToString();
                        interfaceSkyDriveFunc.Login();
                        break;
                    case EXECUTE_SKYDRIVE_BROWSE:
                        strmsg = cpdata.lpData.ToString();
                        interfaceSkyDriveFunc.Browse(strmsg);
                        break;
                    case EXECUTE_SKYDRIVE_DOWNLOAD:
                        strmsg = cpdata.lpData.ToString();
                        interfaceSkyDriveFunc.Download(strmsg);
                        break;
                    case EXECUTE_SKYDRIVE_UPLOAD:
                        strmsg = cpdata.lpData.ToString();
                        interfaceSkyDriveFunc.Upload(strmsg);
                        break;
                    case EXECUTE_SKYDRIVE_DELETE:
                        strmsg = cpdata.lpData.ToString();
                        interfaceSkyDriveFunc.Delete(strmsg);
                        break;
                    case EXECUTE_SKYDRIVE_MOVE:
                        strmsg = cpdata.lpData.ToString();
                        interfaceSkyDriveFunc.Move(strmsg);
                        break;
                    case EXECUTE_SKYDRIVE_CREATE:
                        strmsg = cpdata.lpData.ToString();
                        interfaceSkyDriveFunc.CreateNewFolder(strmsg);
                        break;
                    case EXECUTE_SKYDRIVE_RENAME:
                        strmsg = cpdata.lpData.ToString();
                        interfaceSkyDriveFunc.Rename(strmsg);
                        break;
                    default:
                        // Every ID not listed above, including 0x8001–0x8008, runs on a new
                        // thread, so the window procedure returns at once; the apartment state has
                        // to be set before Start.
                        Thread myThread = new Thread(ThreadProc);
                        myThread.SetApartmentState(ApartmentState.STA);
                        myThread.Start(cpdata);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Carries the message number and both parameters of one window message from MessageReceiver to
    /// its subscribers.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public UInt32 Message { get; set; }
        public IntPtr wParam { get; set; }
        public IntPtr lParam { get; set; }

        public MessageEventArgs(UInt32 message, IntPtr wparam, IntPtr lparam)
        {
            this.Message = message;
            this.wParam = wparam;
            this.lParam = lparam;
        }
    }

    class Regist
    {
        /// <summary>
        /// Class and title of the receiving window; a sender finds it by these names, as Send does
        /// with its own pair.
        /// </summary>
        public const string SKYDRIVE_EXE_CLASS = "SkyDriveExeClass";
        public const string SKYDRIVE_EXE_NAME = "SkyDriveExeName";
        public const int WM_COPYDATA = 0x4A;

        /// <summary>
        /// Both the receiver window and the handler object are kept as fields, so they stay
        /// reachable for as long as this Regist instance lives.
        /// </summary>
        private MessageReceiver receiver;
        private Receive msg;

        #region 
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr ChangeWindowMessageFilter(uint message, uint dwFlag);
        #endregion

        public void RegistFormMessage()
        {
            receiver = new MessageReceiver(SKYDRIVE_EXE_CLASS, SKYDRIVE_EXE_NAME);
            msg = new Receive();
            receiver.WndProc += new EventHandler<MessageEventArgs>(msg.ExeProc);
            // Flag 1 adds WM_COPYDATA to the process message filter, so senders at a lower
            // integrity level are not blocked; the return value is ignored.
            ChangeWindowMessageFilter(WM_COPYDATA,1);

        }
    }

    /// <summary>
    /// One file entry; every field, including size and time, is kept as a string.
    /// </summary>
    class Info
    {
        public string FileName { set; get; }
        public string FileID { set; get; }
        public string FileSize { set; get; }
        public string FileType { set; get; }
        public string FileModifiedTime { set; get; }
    }

    /// <summary>
    /// Size and StatusCode are stored separately from the info array and are not derived from it.
    /// </summary>
    class FileInfo
    {
        public int Size { set; get; }
        public int StatusCode { set; get; }
        public Info[] info;
    }

    /// <summary>
    /// Settings for one HTTP request; bodyBytes and dataStream are separate fields for the outgoing
    /// body and the incoming data.
    /// </summary>
    class RequestInfo
    {
        public string Method { set; get; }
        public string ContentType { set; get; }
        public int ContentLength { set; get; }
        public byte[] bodyBytes { set; get; }
        public string[] HeaderTitle;
        public string[] HeaderContent;
        public MemoryStream dataStream;

        public int HeaderSize { set; get; }
        public int Timeout { set; get; }
        public string Url { set; get; }

        public bool IsDownload { set; get; }
    }

    /// <summary>
    /// JavaScriptSerializer matches JSON keys to member names, so this property must stay named
    /// data.
    /// </summary>
    class BrowseJsonInfo
    {
        public JsonData[] data { set; get; }
    }

    class JsonData
    {
        /// <summary>
        /// Lowercase public fields let keys such as updated_time map directly; size is a long,
        /// unlike FileInfo.Size, so values past int range still fit.
        /// </summary>
        public string id, name, type, updated_time;
        public long size;
    }
}
