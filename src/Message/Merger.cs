/*
 * Joins the numbered .txt parts in one folder into a single file on a background thread. The
 * constructor fixes the folder, the read size and the output path. merge adds up the lengths of
 * every *.txt file in the folder as the progress total. It then opens the parts by rebuilt names
 * (base name plus a three-digit index) in index order and copies each one into the output.
 * Progress, completion and failure are reported through the three events. On failure it records
 * the message, closes the open streams and deletes the partly written output.
 */
using System;
using System.IO;
using System.Threading;
namespace FileSplitter
{
    public class Merger//文件合并
    {
        /// <summary>
        /// All three events are raised synchronously on the merge thread, not on the thread that
        /// called BeginMerge, so handlers that touch thread-bound objects must marshal the call
        /// themselves.
        /// </summary>
        public event EventHandler partialMergeDone;
        public event EventHandler MergeDone;
        public event EventHandler MergeError;
        #region //字段定义

        private string m_SourceFolder;//源文件文件夹
        private string m_MergeErrorMessage;//合并错误时的错误消息
        private string m_FileName;//输出文件名
        /// <summary>
        /// Bytes requested per read. A zero passed to the constructor becomes a fixed default, and
        /// merge lowers this field in place when a part is shorter, so later parts are read with
        /// the smaller size.
        /// </summary>
        private uint m_CacheSize;//文件缓冲区大小
        private long m_FileSize;//文件大小
        /// <summary>
        /// Running byte count across all parts; both Progress and Speed are computed from it.
        /// </summary>
        private long m_Written;//写入的大小
        private uint m_Progress = 0;//当前的进度
        private DateTime m_TimeStart;//时间开始
        private TimeSpan m_SpanTime;//已完成所用的时间

        private Thread m_tdMerger;//线程
        private FileStream m_FSIn;//输入的文件流
        private FileStream m_FSout;//输出的文件
        private BinaryReader m_bReaderFSIn;//输入文件流二进制读取器
        private BinaryWriter m_bWriterFSOut;//输出文件流二进制写入器

        #endregion

        #region //属性定义

        public long TotalBytesWritten//写入的文件大小
        {
            get { return m_Written; }
        }

        public string FileName//获取合并文件名
        {
            get { return m_FileName; }
        }

        public long FileSize//文件大小
        {
            get
            {
                return m_FileSize;
            }
        }

        public int Progress//进度
        {
            get
            {
                return (int)m_Progress;
            }
        }

        public float Speed//合并速度
        {
            get
            {
                m_SpanTime = DateTime.Now.Subtract(m_TimeStart);
                // The long division keeps only whole mebibytes before dividing by seconds:
                // 5,500,000 bytes becomes 5, so after 2 seconds the result is 2.5.
                return (float)((m_Written / 1024 / 1024) / m_SpanTime.TotalSeconds);
            }
        }

        public string MergeErrorMessage//获取合并错误消息
        {
            get { return m_MergeErrorMessage; }
        }

        #endregion

        #region //方法定义

        public Merger(string SourceFolder,uint CacheSize)//构造函数 第一个为源文件目录
        {
            m_SourceFolder = SourceFolder;
            m_CacheSize = CacheSize;
            // The output goes inside the source folder and takes the folder's own name:
            // "D:\out\data.bin" gives "D:\out\data.bin\data.bin".
            m_FileName = SourceFolder + Path.DirectorySeparatorChar + Path.GetFileName(SourceFolder);
            if (CacheSize == 0)
                m_CacheSize = 7340032;
        }

        public void BeginMerge()//开始合并
        {
            m_TimeStart = DateTime.Now;
            // BeginMerge returns at once; results arrive only through the events.
            m_tdMerger = new Thread(new ThreadStart(merge));//在合并线程中合并
            m_tdMerger.Start();
        }
        public void AbortMerge()//终止合并
        {
            m_tdMerger.Abort();
        }

        private void merge()//合并用的方法
        {
            DirectoryInfo dir = new DirectoryInfo(m_SourceFolder);//获取文件夹
            // A missing folder is treated like an empty one, so it ends in the "No Files Found"
            // error path.
            FileInfo[] Files = dir.Exists ? dir.GetFiles("*.txt") : new FileInfo[0];//建立文件信息集合 获取文件数组 文件夹不存在就是没有文件

            // The total counts every *.txt file in the folder, including any that do not follow
            // the part naming; it is the denominator for Progress.
            m_FileSize = 0;
            foreach (FileInfo f in Files)
            {
                m_FileSize += f.Length;//计算总长度比如就是一个个文件计算  加起来
            }
            if (Files.Length == 0)
            {
                m_MergeErrorMessage = "No Files Found!!!";
                OnError(EventArgs.Empty);
                abort();
            }
            else
            {
                int readed = 0;
                try
                {
                    // FileMode.Create truncates an output file left by an earlier run.
                    m_FSout = new FileStream(m_FileName, FileMode.Create);//输出文件名
                    m_bWriterFSOut = new BinaryWriter(m_FSout);
                    for (int i = 0; i < Files.Length; i++)
                    {
                        // Parts are opened by index, not taken from Files: base "data" and i = 3
                        // give "data003.txt". A missing name throws and goes to the catch block.
                        m_FSIn = new FileStream(m_SourceFolder + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(m_FileName) + i.ToString("000") + ".txt", FileMode.Open, FileAccess.Read);//对每个txt进行操作
                        m_bReaderFSIn = new BinaryReader(m_FSIn);
                        // If the part holds fewer bytes than the cache, the shared field is
                        // lowered to that remaining length.
                        if (m_CacheSize > m_FSIn.Length - m_FSIn.Position)
                            m_CacheSize = (uint)(m_FSIn.Length - m_FSIn.Position);
                        byte[] data = new byte[m_CacheSize];
                        while (m_FSIn.Position < m_FSIn.Length)//直到文件的结束
                        {
                            readed = m_bReaderFSIn.Read(data, 0, (int)m_CacheSize);
                            m_bWriterFSOut.Write(data, 0, readed);
                            m_Written += readed;
                            // Example: 30 of 120 total bytes written gives 25.
                            m_Progress = (uint)((m_Written * 100.0f) / m_FileSize);
                            OnPartialMergeDone(EventArgs.Empty);
                        }
                        // A second notification fires after each part, so even an empty part
                        // produces one.
                        OnPartialMergeDone(EventArgs.Empty);
                        m_bReaderFSIn.Close();
                        m_FSIn.Close();//当前子文件合并完了 关闭这个子文件的流 弄下一个子文件
                    }
                    m_bWriterFSOut.Close();
                    m_FSout.Close();//所有子文件合并过了
                    // Set to the summed size before MergeDone fires, so handlers read the full
                    // total.
                    m_Written = m_FileSize;
                    OnMergeDone(EventArgs.Empty);//触发合并完成事件 
                }
                catch (Exception ex)
                {
                    // The stream is closed and the output deleted only after error handlers have
                    // run.
                    m_MergeErrorMessage = ex.Message;//记录并返回错误信息
                    OnError(EventArgs.Empty);//触发错误信息事件
                    abort();
                    return;
                }
                // Reached only on success, because the catch block returns first.
                GC.Collect();
            }
        }
        private void abort()//合并中出现错误就终止线程 
        {
            try
            {
                // Any exception from Abort is caught and followed by a 250 ms pause; the finally
                // block runs either way.
                if (m_tdMerger != null)
                    m_tdMerger.Abort();
               
            }
            catch (Exception) { Thread.Sleep(250); }
            finally
            {

                // Only the file streams are closed here; the reader and writer that wrap them are
                // not closed separately.
                if (m_FSIn != null)
                    m_FSIn.Close();
                if (m_FSout != null)
                    m_FSout.Close();
                // Deletes any output at the path, including a file left by an earlier run when no
                // parts were found.
                if (File.Exists(m_FileName))
                    File.Delete(m_FileName);//出现错误时删除没合并完成的文件
            }
        }
        #endregion

        #region  定义三个事件

        protected virtual void OnMergeDone(EventArgs e)
        {
            // Records the elapsed time; Speed recomputes its own value on each read.
            m_SpanTime = DateTime.Now.Subtract(m_TimeStart);
          

            if (MergeDone != null)
                MergeDone(this, e);
        }
        protected virtual void OnPartialMergeDone(EventArgs e)//合并过程中每写入一部分时触发
        {

            if (partialMergeDone != null)
                partialMergeDone(this, e);
        }
        protected virtual void OnError(EventArgs e)
        {
            if (MergeError != null)
                MergeError(this, e);
        }
        #endregion
    }
}
