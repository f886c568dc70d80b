/*
 * Cuts one input file into numbered .txt parts of at most a set size, in a folder named after the
 * file. The constructor clamps the read size and the part limit against each other and against the
 * file size. split runs on a worker thread: it recreates the output folder, then fills each part
 * with reads that never pass the limit. Progress, completion and failure are raised as events. On
 * failure, abort closes the streams and removes the parts and the folder. The part names use the
 * same base-plus-three-digit pattern that Merger opens.
 */
using System;
using System.IO;
using System.Threading;
namespace FileSplitter
{
    public class Splitter//分割器
    {
        public event EventHandler partialSplitDone;//分部分割完成事件
        public event EventHandler SplitDone;//分割完成事件
        public event EventHandler SplitError;//分割失败事件
        #region 字段定义

        private string m_FileName;//需要分割文件的路径以及文件名
        private string m_DestinationFolder;//目的文件夹
        private string m_OutDir;//输出文件的目录
        /// <summary>
        /// Used when the constructor receives zero, then lowered so it never exceeds the part
        /// limit.
        /// </summary>
        private uint m_CacheSize=7340032;//缓冲区大小
        private string m_SplitErrorMessage;//分割错误信息
        /// <summary>
        /// Maximum bytes per part; lowered to the file size when the file is smaller.
        /// </summary>
        private uint m_SizeLimit;//每个分割文件的大小限制
        private long m_FileSize;//文件的总大小
        private long m_Written;//已写入的大小
        private uint m_Progress;//进度
        private DateTime m_TimeStart;//开始时间
        private TimeSpan m_SpanTime;//已完成时所用的时间

        private Thread m_tdSplitter;//分割线程

        private FileStream m_fsIn;//输入的文件流
        private FileStream m_fsOut;//输出的文件流
        private BinaryReader m_bReader;//二进制读取器
        private BinaryWriter m_bWriter;//二进制写入器

        #endregion

        #region //属性定义

        public long FileSize//获取文件大小
        {
            get { return m_FileSize; }
        }

        public uint CacheSize//获取缓冲区的大小
        {
            get { return m_CacheSize; }
        }

        public long TotalBytesWritten//输出文件中已写入的大小
        {
            get { return m_Written; }
        }

        public int Progress//获取分隔进度
        {
            get { return (int)m_Progress; }
        }

        public string SplitErrorMessage//获取分割错误信息
        {
            get { return m_SplitErrorMessage; }
        }

        public float Speed//获取分割速度
        {
            get
            {
                m_SpanTime = DateTime.Now.Subtract(m_TimeStart);//当前的时间减去开始的时间就是分割所用的时间
                return (float)((m_Written / 1024 / 1024) / m_SpanTime.TotalSeconds);
            }
        }

        #endregion

        #region //方法定义

        /// <summary>
        /// Example: a 10,000,000-byte file with limit 4,000,000 and cache 0 takes the default
        /// cache, which is clamped to 4,000,000. That yields parts of 4,000,000, 4,000,000 and
        /// 2,000,000 bytes.
        /// </summary>
        public Splitter(string FileName,//构造函数
            string DestinationFolder, 
            uint CacheSize, 
            uint SizeLimit)//四个参数分别代表需要分割的文件名 目的文件夹 缓冲区大小 和要保存文件的大小
        {
            m_FileName = FileName;

            m_DestinationFolder = DestinationFolder;
            m_SizeLimit = SizeLimit;
            if (CacheSize != 0)
                m_CacheSize = CacheSize;
            if (m_CacheSize > m_SizeLimit)
                m_CacheSize = m_SizeLimit;
            m_FileSize = GetSize();

            // A 1,000,000-byte file with limit 4,000,000 drops the limit to 1,000,000. The cache
            // was already clamped earlier, so split clamps it again.
            if (m_FileSize < m_SizeLimit)
                m_SizeLimit = (uint)m_FileSize;//如果需要分割的文件小于要读取的大小则实际读取的为文件的大小
            // "C:\in\data.bin" split into "D:\out" writes its parts to "D:\out\data.bin". That is
            // the folder Merger takes as its source.
            m_OutDir= m_DestinationFolder + Path.DirectorySeparatorChar + Path.GetFileName(m_FileName);
        }
        public void BeginSplit()//开始分割
        {
            m_TimeStart = DateTime.Now;
            // BeginSplit returns at once; handlers run on the split thread.
            m_tdSplitter = new Thread(new ThreadStart(split));//在分割线程中分割
            m_tdSplitter.Start();
        }
        public void AbortSplit()//终止分割
        {
            m_tdSplitter.Abort();
        }
        #endregion

        #region //分割的异常处理

        private void abort()//这是在有分割异常的时候调用
        {                       //关闭所有打开流 //删除所有刚输出了一半的文件
            try
            {

                if (m_tdSplitter != null)
                    m_tdSplitter.Abort();

            }
            catch (Exception) { Thread.Sleep(250); }
            finally
            {
                if (m_fsIn != null)
                    m_fsIn.Close();
                // A non-null output stream means at least one part was created, so only then is
                // there a folder to clean up.
                if (m_fsOut != null)//已经开始写分割文件才删除
                {
                    m_fsOut.Close();
                    string[] PartFiles = Directory.GetFiles(m_OutDir, "*.txt");

                    foreach (string f in PartFiles)
                    {
                        File.Delete(f);
                    }
                    // The delete is non-recursive, so it relies on the loop above having emptied
                    // the folder of parts.
                    Directory.Delete(m_OutDir, false);
                }
            }
        }

        #endregion
        private void split()//分割用的方法
        {
            byte[] buffer;
            // Repeats the constructor's clamp because the limit may have been lowered to the file
            // size after it.
            if (m_CacheSize>m_SizeLimit)
                m_CacheSize = m_SizeLimit;
            buffer = new byte[m_CacheSize];
            int Index=0;
            int readed=0;
            try
            {
                m_fsIn = new FileStream(m_FileName, FileMode.Open, FileAccess.Read);
                m_bReader = new BinaryReader(m_fsIn);
                if (!Directory.Exists(m_OutDir))
                    Directory.CreateDirectory(m_OutDir);
                else
                {
                    // An existing output folder is deleted with all its contents and recreated, so
                    // no stale parts from earlier runs remain.
                    Directory.Delete(m_OutDir, true);
                    Directory.CreateDirectory(m_OutDir);
                }
                do
                {
                    // The padding gives three digits up to index 999: 3 becomes "data003.txt", 12
                    // becomes "data012.txt" and 123 becomes "data123.txt".
                    if (Index <= 9)
                        m_fsOut = new FileStream(m_OutDir + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(m_FileName) + "00" + Index.ToString() + ".txt", FileMode.Create);
                    else if (Index <= 99)
                        m_fsOut = new FileStream(m_OutDir + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(m_FileName) + "0" + Index.ToString() + ".txt", FileMode.Create);
                    else
                        m_fsOut = new FileStream(m_OutDir + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(m_FileName) + Index.ToString() + ".txt", FileMode.Create);//创建对应的文件
                    do//在文件没到大小之前将其读进去
                    {
                        // The buffer shrinks to the remaining input length and keeps that size for
                        // the rest of the run.
                        if (m_fsIn.Length - m_fsIn.Position < buffer.Length)//剩下的比缓冲区的小,就是文件的最后一部分
                            buffer = new byte[m_fsIn.Length - m_fsIn.Position];//最后一个缓冲区大小就是剩下的大小
                        // The count is capped at the room left in the part. With limit 4,000,000
                        // and buffer 3,000,000, the reads are 3,000,000 and then 1,000,000.
                        readed = m_bReader.Read(buffer, 0, (int)Math.Min(buffer.Length, m_SizeLimit - m_fsOut.Position));//读缓存区的大小 但不超过这个文件剩下的大小
                        // A new writer wraps the same part stream on each pass; closing its
                        // BaseStream after the loop closes the part file.
                        m_bWriter = new BinaryWriter(m_fsOut);
                        m_bWriter.Write(buffer, 0, readed);//写入相应缓存大小的数据
                        m_Written += readed;//这个文件每写入一次就增加写入的值
                        m_Progress = (uint)((m_Written * 100.0f) / m_FileSize);
                        OnPartialSplitDone(EventArgs.Empty);//有一部分行完毕就发事件
                    } while (m_fsOut.Position < m_SizeLimit && m_fsIn.Position < m_FileSize);
                    //当文件到达文件大小或则把文件读完与退出
                    m_bWriter.BaseStream.Close();//文件完毕就关闭
                    // Resets the count to the bytes actually consumed from the input, then
                    // recomputes progress from it.
                    m_Written = m_fsIn.Position;//因为有可能文件最后的长度比缓冲区小所以就要特殊对待
                    Index++;//当前是第几个文件
                    m_Progress = (uint)((m_Written * 100.0f) / m_FileSize);//这里用来对付那些小于缓存的文件用的
                    OnPartialSplitDone(EventArgs.Empty);//发送分割部分完成了的事件
                } while (m_fsIn.Position < m_fsIn.Length);//当文件流的位置小于文件流的长度时
                m_bReader.BaseStream.Close();
                OnSplitDone(EventArgs.Empty);//所有分割完成就会触发
            }
            catch (Exception ex)
            {
                m_SplitErrorMessage = ex.Message;
                OnError(EventArgs.Empty);
                abort();
            }
            GC.Collect();
        }

        /// <summary>
        /// Returns -1 when the file is absent; split then fails to open it and goes through the
        /// error path.
        /// </summary>
        private long GetSize()//获取文件大小
        {
            if (File.Exists(m_FileName))
            {
                FileInfo f = new FileInfo(m_FileName);
                return f.Length;
            }
            return -1;

        }


        #region //声明的几个事件.....
        protected virtual void OnSplitDone(EventArgs e)
        {
            m_SpanTime = DateTime.Now.Subtract(m_TimeStart);
           

            if (SplitDone != null)
                SplitDone(this, e);
        }

        protected virtual void OnPartialSplitDone(EventArgs e)//有一部分完成就触发
        {

            if (partialSplitDone != null)
                partialSplitDone(this, e);
        }
        protected virtual void OnError(EventArgs e)//分割发生错误时触发
        {
            if (SplitError != null)
                SplitError(this, e);
        }
        #endregion
    }
}
