/*
 * Parses the command line to pick split or merge, wires console output to the chosen Splitter or
 * Merger's progress, done and error events, and starts the operation. Main then blocks on
 * m_Finished until a done, error or Ctrl+C handler calls Finish, which stores the outcome and
 * releases it. Exit code 2 means bad usage, 1 means a missing file, an error or cancellation, and
 * 0 means success.
 */
using System;
using System.Threading;
namespace FileSplitter
{
    class Program//命令行入口
    {
        private static ManualResetEvent m_Finished = new ManualResetEvent(false);//完成或出错时置位
        private static bool m_Failed = true;//没有完成就算失败

        static int Main(string[] args)
        {
            // cache stays 0 when the optional cache argument is omitted.
            uint partSize = 0, cache = 0;
            bool isSplit = args.Length > 0 && args[0] == "split";
            // count is both the number of required arguments and the index of the optional cache
            // size: split needs verb, file, folder and size (4), merge needs verb and folder (2);
            // for example "merge parts 4096" has length 3, so args[2] is parsed as cache.
            int count = isSplit ? 4 : 2;//必需的参数个数
            // Short-circuiting matters: args[3] is only read after the length check has guaranteed
            // at least 4 arguments for split, and a part size of 0 is rejected.
            if ((!isSplit && (args.Length == 0 || args[0] != "merge")) || args.Length < count || args.Length > count + 1
                || (isSplit && (!uint.TryParse(args[3], out partSize) || partSize == 0))
                || (args.Length > count && !uint.TryParse(args[count], out cache)))
            {
                Console.Error.WriteLine("usage: FileSplitter split <file> <destination folder> <part size in bytes> [cache size in bytes]");
                Console.Error.WriteLine("       FileSplitter merge <parts folder> [cache size in bytes]");
                return 2;
            }
            if (isSplit)
            {
                Splitter splitter = new Splitter(args[1], args[2], cache, partSize);
                // Checked before any handler is attached or the split is started.
                if (splitter.FileSize == -1)//文件不存在
                {
                    Console.Error.WriteLine("File not found: " + args[1]);
                    return 1;
                }
                splitter.partialSplitDone += delegate { Console.WriteLine("{0}% {1} of {2} bytes", splitter.Progress, splitter.TotalBytesWritten, splitter.FileSize); };
                splitter.SplitDone += delegate { Console.WriteLine("Split done, {0} MB/s", splitter.Speed); Finish(false); };
                splitter.SplitError += delegate { Console.Error.WriteLine("Split error: " + splitter.SplitErrorMessage); Finish(true); };
                splitter.BeginSplit();
                // Setting e.Cancel keeps the process alive so Main can still return exit code 1
                // through WaitOne.
                Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e) { e.Cancel = true; splitter.AbortSplit(); Finish(true); };//Ctrl+C终止分割
            }
            else
            {
                Merger merger = new Merger(args[1], cache);
                merger.partialMergeDone += delegate { Console.WriteLine("{0}% {1} of {2} bytes", merger.Progress, merger.TotalBytesWritten, merger.FileSize); };
                merger.MergeDone += delegate { Console.WriteLine("Merge done, {0} MB/s: {1}", merger.Speed, merger.FileName); Finish(false); };
                merger.MergeError += delegate { Console.Error.WriteLine("Merge error: " + merger.MergeErrorMessage); Finish(true); };
                merger.BeginMerge();
                Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e) { e.Cancel = true; merger.AbortMerge(); Finish(true); };//Ctrl+C终止合并
            }
            // Only Finish sets this event, so Main cannot return before a handler has reported.
            m_Finished.WaitOne();//等待完成或出错
            return m_Failed ? 1 : 0;
        }

        private static void Finish(bool failed)//记录结果并让Main继续
        {
            // Written before Set so Main, once woken, reads the outcome of this call.
            m_Failed = failed;
            m_Finished.Set();
        }
    }
}
