/*
 * Collects a process's redirected standard output and error as two strings, appending each
 * received line with a trailing newline.
 */
using System.Diagnostics;

namespace DataRun
{
    /// <summary>
    /// 收集进程的标准输出与错误输出
    /// </summary>
    public class ProcessOutputCollector
    {
        public string outputData = string.Empty;

        public string errorData = string.Empty;

        public void OnOutputReceived(object sender, DataReceivedEventArgs e)
        {
            // Data is null when the stream ends, so that event adds nothing.
            if (e.Data != null)
            {
                outputData += e.Data + "\n";
            }
        }

        public void OnErrorReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                errorData += e.Data + "\n";
            }
        }
    }
}
