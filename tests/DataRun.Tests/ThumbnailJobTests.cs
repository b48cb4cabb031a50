/*
 * Exercises the CatchImage thumbnail job on short videos made with ffmpeg, along with the
 * ExecuteCommand and Zips helpers. The constructor points every upload path in setting.ini at a
 * fresh temp root and sets each MaxTime key to the first of the current month, so only videos
 * dated later count as new. Videos go under AddVideo in year/month or month folders. Thumbnails
 * are expected under SuoLueImg in the same folders with a .jpg name, and full frames under
 * UploadCut. Tests read the ini back to see how far the job got.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using SharpCompress.Archives.Zip;
using Xunit;
using ZHWYKJ.Tool;

namespace DataRun.Tests
{
    public class ThumbnailJobTests : JobTest
    {
        private static readonly string[] Uploads = { "Branch", "Chanpin", "AllInfo", "Garden", "Product", "SP", "SPEvaluate", "SPEvaluateAdd", "ZJVideo" };
        /// <summary>
        /// A new GUID folder for each test instance keeps the files of different tests apart.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "DataRunTests", Guid.NewGuid().ToString("N"));
        private readonly string today = DateTime.Now.ToString("yyyyMMdd");
        private readonly string month = DateTime.Now.ToString("yyyyMM");
        /// <summary>
        /// The job reads this ini and writes its MaxTime progress back, which the tests check after
        /// Run.
        /// </summary>
        private readonly iniFile ini = new iniFile(Path.Combine(Dir, "setting.ini"));

        public ThumbnailJobTests()
        {
            foreach (string upload in Uploads)
            {
                ini.SetValue("Path", "File" + upload + "Path", Path.Combine(root, "Upload", upload) + "/");
                // AddDays(1 - Day) gives the first of the month: on the 17th it adds -16.
                ini.SetValue("Path", "MaxTime" + upload, DateTime.Today.AddDays(1 - DateTime.Today.Day).ToString("yyyy-MM-dd 00:00:00"));
            }
        }

        private string Video(string folder, string name)
        {
            string path = Path.Combine(root, "Upload", "Branch", "AddVideo", folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // This makes a one-second 320x240 test pattern at 5 fps, and WaitForExit ensures the
            // file is complete before the job runs.
            Process.Start("ffmpeg", "-v error -f lavfi -i testsrc=duration=1:size=320x240:rate=5 -pix_fmt yuv420p \"" + path + "\"").WaitForExit();
            return path;
        }

        // shot in portrait, as phones write it: coded 320x240 (left half white, right half black) with a display matrix
        // of -90 degrees, so that shown upright it is 240x320 with white on top
        private void PortraitVideo(string folder, string name)
        {
            string coded = Path.Combine(root, "coded.mp4");
            // Two 160x240 colours side by side give the 320x240 coded frame.
            Process.Start("ffmpeg", "-v error -f lavfi -i color=white:size=160x240:rate=5:duration=1 -f lavfi -i color=black:size=160x240:rate=5:duration=1 -filter_complex hstack -pix_fmt yuv420p \"" + coded + "\"").WaitForExit();
            string path = Path.Combine(root, "Upload", "Branch", "AddVideo", folder, name);
            // The stream copy only adds the rotation tag, leaving the coded frame as it was.
            Process.Start("ffmpeg", "-v error -i \"" + coded + "\" -c copy -metadata:s:v:0 rotate=270 \"" + path + "\"").WaitForExit();
        }

        private string Thumbnail(string folder, string name)
        {
            return Path.Combine(root, "Upload", "Branch", "SuoLueImg", folder, name);
        }

        [Fact]
        public void CatchImageMakesThumbnailsOfNewVideos()
        {
            // Both folder layouts, year/month and month alone, must be found.
            Video(DateTime.Now.Year + "/" + month, today + "_a.mp4");
            Video(month, today + "_b.mp4");
            PortraitVideo(month, today + "_p.mp4");

            Run("CatchImage");

            foreach (string thumbnail in new[] { Thumbnail(DateTime.Now.Year + "/" + month, today + "_a.jpg"), Thumbnail(month, today + "_b.jpg") })
            {
                using (Image image = Image.FromFile(thumbnail))
                {
                    // Thumbnails are 300x300 whatever the size of the 320x240 source.
                    Assert.Equal(new Size(300, 300), image.Size);
                }
            }
            // The UploadCut frame is stored upright at 240x320, not as coded.
            using (Image frame = Image.FromFile(Thumbnail(month, today + "_p.jpg").Replace("Upload", "UploadCut")))
            {
                Assert.Equal(new Size(240, 320), frame.Size);
            }
            using (Bitmap thumbnail = new Bitmap(Thumbnail(month, today + "_p.jpg")))
            {
                // This averages the brightness of one row across all 300 pixels. White on top and
                // black at the bottom proves the rotation was applied.
                Func<int, double> row = y => Enumerable.Range(0, 300).Average(x => thumbnail.GetPixel(x, y).GetBrightness());
                Assert.True(row(10) > 0.9 && row(290) < 0.1, "white on top, black at the bottom");
            }
            // The watermark moves to today's midnight once today's videos are done.
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd 00:00:00"), ini.GetValue("Path", "MaxTimeBranch"));
        }

        [Fact]
        public void CatchImageGoesOnFromTheLastVideoItDid()
        {
            // a run stopped after the video of the 1st of last month, before the one of the 2nd
            DateTime first = DateTime.Today.AddDays(1 - DateTime.Today.Day).AddMonths(-1);
            // The watermark is set to the first of last month, which is the date of video _a.
            ini.SetValue("Path", "MaxTimeBranch", first.ToString("yyyy-MM-dd 00:00:00"));
            Video(first.ToString("yyyyMM"), first.ToString("yyyyMMdd") + "_a.mp4");
            Run("CatchImage");
            Video(first.ToString("yyyyMM"), first.AddDays(1).ToString("yyyyMMdd") + "_b.mp4");

            // The second run must reach video _b, dated one day after the watermark, and move the
            // watermark to that day.
            Run("CatchImage");

            Assert.True(File.Exists(Thumbnail(first.ToString("yyyyMM"), first.AddDays(1).ToString("yyyyMMdd") + "_b.jpg")));
            Assert.Equal(first.AddDays(1).ToString("yyyy-MM-dd 00:00:00"), ini.GetValue("Path", "MaxTimeBranch"));
        }

        [Fact]
        public void CatchImageSkipsThumbnailedAndUnreadableVideos()
        {
            Video(month, today + "_done.mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(Thumbnail(month, "x")));
            // An existing thumbnail with text content marks _done as already handled, and the job
            // must leave it as it is.
            File.WriteAllText(Thumbnail(month, today + "_done.jpg"), "earlier");
            // A text file with a video name cannot be decoded.
            File.WriteAllText(Path.Combine(root, "Upload", "Branch", "AddVideo", month, today + "_bad.mp4"), "not a video");

            Run("CatchImage");

            Assert.Equal("earlier", File.ReadAllText(Thumbnail(month, today + "_done.jpg")));
            Assert.False(File.Exists(Thumbnail(month, today + "_bad.jpg")));
            // No UploadCut frame for _done shows that the job skipped it before extracting
            // anything.
            Assert.False(File.Exists(Thumbnail(month, today + "_done.jpg").Replace("Upload", "UploadCut")));
        }

        [Fact]
        public void ExecuteCommandGivesTheProgramsOutputAndError()
        {
            string script = Path.Combine(root, "both.sh");
            Directory.CreateDirectory(root);
            // The script writes to both streams, so each out parameter can be checked separately.
            File.WriteAllText(script, "#!/bin/sh\necho 输出\necho error >&2\n");
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();

            new WxPayManager().ExecuteCommand(script, out string output, out string error);

            Assert.Equal("输出\n", output);
            Assert.Equal("error\n", error);

            // a program that cannot be started says why
            new WxPayManager().ExecuteCommand(Path.Combine(root, "missing.sh"), out output, out error);
            Assert.Null(output);
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public void ZipsZipsTheFolderAndItsSubfolders()
        {
            Directory.CreateDirectory(Path.Combine(root, "in", "sub"));
            File.WriteAllText(Path.Combine(root, "in", "a.txt"), "甲");
            File.WriteAllText(Path.Combine(root, "in", "sub", "b.txt"), "乙");
            File.WriteAllText(Path.Combine(root, "in", "sub", "a.txt"), "丙");
            // The target already holds 100000 zero bytes, so the archive read below works only if
            // Zips replaced that content.
            File.WriteAllBytes(Path.Combine(root, "out.zip"), new byte[100000]);

            Assert.True(ZipFloClass.Zips(Path.Combine(root, "in"), Path.Combine(root, "out.zip")));
            // Changing a file after zipping must not change the archive: b.txt keeps its first
            // content.
            File.AppendAllText(Path.Combine(root, "in", "sub", "b.txt"), "丁");

            using (ZipArchive zip = ZipArchive.Open(Path.Combine(root, "out.zip")))
            {
                // Entries use forward-slash paths relative to the input folder, so the two a.txt
                // files are kept apart.
                Assert.Equal(new[] { "a.txt:甲", "sub/a.txt:丙", "sub/b.txt:乙" }, zip.Entries.Select(e => e.Key + ":" + new StreamReader(e.OpenEntryStream()).ReadToEnd()).OrderBy(s => s));
            }
        }
    }
}
