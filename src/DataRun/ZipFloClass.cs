/*
 * Packs every file under a directory tree into a Deflate zip with UTF-8 entry names, and tests
 * whether a file can be opened for read-write through the Win32 _lopen call. Zips drives
 * ZipRecursion, which descends into subdirectories first and then adds the current directory's
 * files under a slash-separated prefix. The whole archive is built in memory and written in one
 * SaveTo call. Success or failure of either job is reported as a bool.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;// 枚举常量
using SharpCompress.Writers;

namespace DataRun
{
    public class ZipFloClass
    {
         // CloseHandle()函数的参数
         [DllImport("kernel32.dll")]
         public static extern bool CloseHandle( IntPtr hObject);// 句柄值

         // _lopen()函数的参数
         [DllImport("kernel32.dll")]
         public static extern IntPtr _lopen(string lpPathName, int iReadWrite);           


         public const int OF_READWRITE = 2;
         /// <summary>
         /// IsFileOccupied ORs this with OF_READWRITE, so 2 | 0x40 = 0x42 asks for read-write
         /// access without blocking other processes from sharing the file.
         /// </summary>
         public const int OF_SHARE_DENY_NONE = 0x40;
         public static readonly IntPtr HFILE_ERROR = new IntPtr(-1);//HFILE_ERROR是Win32 API中定义的一个常量,该常量的含义是向函数传递非法的句柄值



         /// <summary>
         /// Any exception gives false, including a missing source directory or an unwritable zip
         /// path. Because FileMode.Create runs before SaveTo, the target file may already have been
         /// created or truncated when that happens.
         /// </summary>
         public static bool Zips(string targetFile, string zipFile)
         {
             try
             {
                 using (var archive = ZipArchive.Create())//创建压缩文件
                 {
                     ////压缩文件名防止中文乱码
                     var enc = new ArchiveEncoding();
                     enc.Default = Encoding.GetEncoding("utf-8");
                     var options = new WriterOptions(CompressionType.Deflate)
                     {
                         ArchiveEncoding = enc
                     };

                     // Every entry must be added before SaveTo writes the archive to the stream.
                     ZipRecursion(targetFile, archive);
                     using (FileStream fs = new FileStream(zipFile, FileMode.Create, FileAccess.Write))
                     {
                         archive.SaveTo(fs, options);
                     }

                     archive.Entries.Clear();// 清除压缩的缓
                     GC.Collect();// (垃圾回收)，强制系统清除文件缓存
                 }
             }
             catch (Exception ex)
             {
                 return false;
             }
             return true;
         }
          /// <summary>
         /// 压缩目标文件夹中的所有文件夹与文件
         /// </summary>
         /// <param name="fullName">目录地址</param>
         /// <param name="archive">压缩包地址</param>
         /// <param name="entryPath">包内的上级目录</param>
         public static void ZipRecursion(string fullName, ZipArchive archive, string entryPath = "")//文件夹地址，最后生成的压缩包路径
         {
             DirectoryInfo dinfo = new DirectoryInfo(fullName);//  实例化文件夹        
             DirectoryInfo[] dfs = dinfo.GetDirectories();
             foreach (DirectoryInfo dr in dfs)
             {
                 if (Directory.Exists(dr.FullName))
                 {
                     // With entryPath "" and subfolder "a", the prefix becomes "a/", so a file
                     // b.txt inside it is stored as "a/b.txt". Empty folders add no entry, since
                     // only files are added.
                     ZipRecursion(dr.FullName, archive, entryPath + dr.Name + "/");
                 }
             }

             DirectoryInfo dir = new DirectoryInfo(fullName);
             FileInfo[] cfs = dir.GetFiles();

             foreach (FileInfo fi in cfs)
             {
                 // Each opened stream stays open until the archive is disposed, so a large tree
                 // holds one handle per file at once.
                 archive.AddEntry(entryPath + fi.Name, fi.OpenRead(), true); //通过addentry实现往压缩文件中添加文件，压缩包释放时关闭文件
             }
         }


        /// <summary> 
        /// _lOpen( LPCSTR pszFileName, int nMode); -> 要用到kernel32.dll的_lopen()函数
        /// 参数： szFileName 或 pszFileName，指向要打开的文件名(包含路径)字符串(var*)
        /// 参数： nbMode，文件打开方式及访问属性
        /// 返回值：为  -1 :操作失败;     若操作成功则返回一个句柄值         
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool IsFileOccupied(string filePath) //传入的文件名包含路径
        {

            //hFile为待测文件的句柄值
            //OF_SHARE_DENY_NONE 该文件不禁止其它进程进行读写操作，但并没有说不禁止其他进程将它作为目录名。
            IntPtr hFile = _lopen(filePath, OF_READWRITE | OF_SHARE_DENY_NONE);

            //关闭文件
            CloseHandle(hFile);

            // Any open failure returns true, whether the file is locked, missing or access is
            // denied.
            if (hFile == HFILE_ERROR)
            {
                return true;//表明文件被占用
            }
            return false;

        }
    }
}
