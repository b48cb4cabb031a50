/*
 * Posts a subscribe-message JSON body to the WeChat API host from setting.ini, with the token in
 * the query string, and returns the response body.
 */
using System.IO;
using System.Net;
using System.Text;
using Mydb;

namespace DataRun
{
    public static class DataManagerService
    {
        /// <summary>
        /// 发送订阅消息，返回微信的应答
        /// </summary>
        public static string SubscribeMessage(string accessToken, string templateInfo)
        {
            string url = new SettingManager().WeChatApiHost + "/cgi-bin/message/subscribe/send?access_token=" + accessToken;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            byte[] data = Encoding.UTF8.GetBytes(templateInfo);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            // GetResponse throws WebException on an HTTP error status; a 2xx reply is returned as
            // text even when it carries an errcode, so the caller must check it.
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
