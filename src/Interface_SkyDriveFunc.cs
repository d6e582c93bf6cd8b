using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SkyDrive
{
    /// <summary>
    /// 网盘的各项操作，结果发回外部程序
    /// </summary>
    class Interface_SkyDriveFunc
    {
        private const string LOGIN_URL = "https://login.live.com/oauth20_authorize.srf?scope=wl.skydrive_update&response_type=token"
            + "&redirect_uri=https://login.live.com/oauth20_desktop.srf&client_id=";

        // 登录得到的令牌
        private static string accessToken;

        private JavaScriptSerializer serializer = new JavaScriptSerializer();

        public void Login()
        {
            Form form = new Form();
            WebBrowser browser = new WebBrowser { Dock = DockStyle.Fill, Parent = form };
            browser.Navigated += delegate(object sender, WebBrowserNavigatedEventArgs e)
            {
                if (e.Url.AbsolutePath == "/oauth20_desktop.srf")
                {
                    accessToken = HttpUtility.ParseQueryString(e.Url.Fragment.TrimStart('#'))["access_token"];
                    form.Close();
                }
            };
            browser.Navigate(LOGIN_URL + Environment.GetEnvironmentVariable("SKYDRIVE_CLIENT_ID"));
            form.ShowDialog();
        }

        public void Browse(string strmsg)
        {
            RequestInfo request = NewRequest("GET", strmsg + "/files", null);
            FileInfo fileInfo = new FileInfo { StatusCode = GetResponse(request), info = new Info[0] };
            if (fileInfo.StatusCode == 200)
            {
                string json = Encoding.UTF8.GetString(request.dataStream.ToArray());
                fileInfo.info = Array.ConvertAll(serializer.Deserialize<BrowseJsonInfo>(json).data, item => new Info { FileName = item.name, FileID = item.id,
                    FileSize = item.size.ToString(), FileType = item.type, FileModifiedTime = item.updated_time });
            }
            fileInfo.Size = fileInfo.info.Length;
            new Send().SendCopyData(Send.CALLBACK_SKYDRIVE_BROWSE, serializer.Serialize(fileInfo));
        }

        public void Download(string strmsg)
        {
            string[] args = strmsg.Split('|');
            RequestInfo request = NewRequest("GET", args[0] + "/content", null);
            int statusCode = GetResponse(request);
            if (statusCode == 200)
            {
                File.WriteAllBytes(args[1], request.dataStream.ToArray());
            }
            new Send().SendCopyData(Send.CALLBACK_SKYDRIVE_DOWNLOAD, statusCode.ToString());
        }

        public void Upload(string strmsg)
        {
            string[] args = strmsg.Split('|');
            Answer(Send.CALLBACK_SKYDRIVE_UPLOAD, "PUT", args[0] + "/files/" + Uri.EscapeDataString(Path.GetFileName(args[1])), File.ReadAllBytes(args[1]));
        }

        public void Delete(string strmsg)
        {
            Answer(Send.CALLBACK_SKYDRIVE_DELETE, "DELETE", strmsg, null);
        }

        public void Move(string strmsg)
        {
            string[] args = strmsg.Split('|');
            Answer(Send.CALLBACK_SKYDRIVE_MOVE, "MOVE", args[0], new { destination = args[1] });
        }

        public void CreateNewFolder(string strmsg)
        {
            string[] args = strmsg.Split('|');
            Answer(Send.CALLBACK_SKYDRIVE_CREATE, "POST", args[0], new { name = args[1] });
        }

        public void Rename(string strmsg)
        {
            string[] args = strmsg.Split('|');
            Answer(Send.CALLBACK_SKYDRIVE_RENAME, "PUT", args[0], new { name = args[1] });
        }

        private void Answer(int messageID, string method, string path, object body)
        {
            new Send().SendCopyData(messageID, GetResponse(NewRequest(method, path, body)).ToString());
        }

        // body 是字节时原样发送，否则作为 JSON
        private RequestInfo NewRequest(string method, string path, object body)
        {
            return new RequestInfo
            {
                Method = method,
                Url = (Environment.GetEnvironmentVariable("SKYDRIVE_API_URL") ?? "https://apis.live.net/v5.0/") + path,
                HeaderSize = 1,
                HeaderTitle = new[] { "Authorization" },
                HeaderContent = new[] { "Bearer " + accessToken },
                IsDownload = method == "GET",
                dataStream = new MemoryStream(),
                ContentType = body is byte[] ? "application/octet-stream" : "application/json",
                bodyBytes = body == null ? null : body as byte[] ?? Encoding.UTF8.GetBytes(serializer.Serialize(body))
            };
        }

        // 返回 HTTP 状态码，没有回复时为 0
        private int GetResponse(RequestInfo info)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(info.Url);
            request.Method = info.Method;
            for (int i = 0; i < info.HeaderSize; i++)
            {
                request.Headers.Add(info.HeaderTitle[i], info.HeaderContent[i]);
            }
            if (info.bodyBytes != null)
            {
                request.ContentType = info.ContentType;
                request.ContentLength = info.ContentLength = info.bodyBytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(info.bodyBytes, 0, info.ContentLength);
                }
            }
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (info.IsDownload)
                    {
                        response.GetResponseStream().CopyTo(info.dataStream);
                    }
                    return (int)response.StatusCode;
                }
            }
            catch (WebException e)
            {
                return e.Response == null ? 0 : (int)((HttpWebResponse)e.Response).StatusCode;
            }
        }
    }
}
