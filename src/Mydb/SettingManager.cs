/*
 * Exposes setting.ini from the program's startup folder as read-only string properties, grouped by
 * the DB, Api and Path sections. Each getter calls iniFile.GetValue, which rereads the file every
 * time. An edit therefore shows up on the next read without a restart, and a missing file or key
 * reads as an empty string rather than null.
 */
using System.Windows.Forms;
using ZHWYKJ.Tool;

namespace Mydb
{
    /// <summary>
    /// setting.ini 中的设置，没有的键为""
    /// </summary>
    public class SettingManager
    {
        /// <summary>
        /// The path is built with a backslash; iniFile swaps it for the platform's separator.
        /// </summary>
        iniFile ini = new iniFile(Application.StartupPath + @"\setting.ini");

        // 数据库
        public string ServerIP { get { return ini.GetValue("DB", "ServerIP"); } }
        public string ServerName { get { return ini.GetValue("DB", "ServerName"); } }
        public string UserName { get { return ini.GetValue("DB", "UserName"); } }
        public string UserPass { get { return ini.GetValue("DB", "UserPass"); } }

        // 微信接口、物流查询接口
        public string WeChatApiHost { get { return ini.GetValue("Api", "WeChatApiHost"); } }
        /// <summary>
        /// DataManagerService appends "/cgi-bin/..." directly to WeChatApiHost, so a trailing slash
        /// in that value gives a doubled slash in the URL.
        /// </summary>
        public string TranApiHost { get { return ini.GetValue("Api", "TranApiHost"); } }

        // 缩略图：视频目录及已截图的时间
        public string FfmpegPath { get { return ini.GetValue("Path", "FfmpegPath"); } }
        /// <summary>
        /// Each File...Path key pairs with the MaxTime key after it in the Path section; both come
        /// back as raw strings, so callers do any parsing.
        /// </summary>
        public string FileBranchPath { get { return ini.GetValue("Path", "FileBranchPath"); } }
        public string MaxTimeBranch { get { return ini.GetValue("Path", "MaxTimeBranch"); } }
        public string FileChanpinPath { get { return ini.GetValue("Path", "FileChanpinPath"); } }
        public string MaxTimeChanPin { get { return ini.GetValue("Path", "MaxTimeChanPin"); } }
        public string FileAllInfoPath { get { return ini.GetValue("Path", "FileAllInfoPath"); } }
        public string MaxTimeAllInfo { get { return ini.GetValue("Path", "MaxTimeAllInfo"); } }
        public string FileGardenPath { get { return ini.GetValue("Path", "FileGardenPath"); } }
        public string MaxTimeGarden { get { return ini.GetValue("Path", "MaxTimeGarden"); } }
        public string FileProductPath { get { return ini.GetValue("Path", "FileProductPath"); } }
        public string MaxTimeProduct { get { return ini.GetValue("Path", "MaxTimeProduct"); } }
        public string FileSPPath { get { return ini.GetValue("Path", "FileSPPath"); } }
        public string MaxTimeSP { get { return ini.GetValue("Path", "MaxTimeSP"); } }
        public string FileSPEvaluatePath { get { return ini.GetValue("Path", "FileSPEvaluatePath"); } }
        public string MaxTimeSPEvaluate { get { return ini.GetValue("Path", "MaxTimeSPEvaluate"); } }
        public string FileSPEvaluateAddPath { get { return ini.GetValue("Path", "FileSPEvaluateAddPath"); } }
        public string MaxTimeSPEvaluateAdd { get { return ini.GetValue("Path", "MaxTimeSPEvaluateAdd"); } }
        public string FileZJVideoPath { get { return ini.GetValue("Path", "FileZJVideoPath"); } }
        public string MaxTimeZJVideo { get { return ini.GetValue("Path", "MaxTimeZJVideo"); } }
    }
}
