/*
 * xUnit tests that run Splitter and Merger end to end inside a temporary folder created in the
 * constructor and deleted in Dispose. Helpers start an operation, subscribe to its done or error
 * event and wait on a ManualResetEvent with a 10-second limit. m_Progress is updated by progress
 * handlers so tests can check the last reported value. The tests cover part naming and sizes,
 * byte-exact round trips, error reporting for empty, missing or blocked paths, and removal of
 * output after an abort.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
namespace FileSplitter
{
    public class SplitMergeTests : IDisposable//分割与合并的测试
    {
        /// <summary>
        /// xUnit constructs a new instance for each test, so each test gets a fresh random folder.
        /// </summary>
        private string m_Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());//每个测试自己的临时文件夹
        private int m_Progress = -1;//最后一次进度事件时的进度

        public SplitMergeTests()
        {
            Directory.CreateDirectory(m_Dir);
        }

        public void Dispose()
        {
            Directory.Delete(m_Dir, true);
        }

        private string MakeFile(int size)//生成随机内容的输入文件
        {
            byte[] data = new byte[size];
            // Seeding with the size makes the contents repeatable for a given length.
            new Random(size).NextBytes(data);
            // The fixed name means split output lands in out/data.bin and merged output in
            // out/data.bin/data.bin.
            string file = Path.Combine(m_Dir, "data.bin");
            File.WriteAllBytes(file, data);
            return file;
        }

        private static bool WaitFor(Func<bool> condition)//在有限时间内等待条件成立
        {
            // Polls up to 200 times at 50 ms, about 10 seconds, then evaluates once more so the
            // returned value reflects the final state.
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        private string Split(string file, uint partSize)//分割并等待完成 返回分割文件所在的文件夹
        {
            ManualResetEvent done = new ManualResetEvent(false);
            // With a 600-byte cache and 1000-byte parts, reads cross part boundaries, for example
            // the first part takes 600 bytes and then 400 of the next 600.
            Splitter splitter = new Splitter(file, Path.Combine(m_Dir, "out"), 600, partSize);//缓冲区大小不是分割大小的整数倍
            splitter.partialSplitDone += delegate { m_Progress = splitter.Progress; };
            splitter.SplitDone += delegate { done.Set(); };
            splitter.BeginSplit();
            Assert.True(done.WaitOne(10000));
            // The test expects the parts in a folder named after the source file under the
            // destination.
            return Path.Combine(m_Dir, "out", "data.bin");
        }

        [Fact]
        public void SplitWritesNumberedPartsWithProgress()
        {
            string parts = Split(MakeFile(2500), 1000);
            // GetFiles gives no guaranteed order, so names are sorted; 2500 bytes at 1000 per part
            // gives three three-digit-numbered parts.
            Assert.Equal(new[] { "data000.txt", "data001.txt", "data002.txt" }, Directory.GetFiles(parts).Select(Path.GetFileName).OrderBy(n => n));
            // The last part holds the remainder: 2500 − 2 × 1000 = 500.
            Assert.Equal(new long[] { 1000, 1000, 500 }, Directory.GetFiles(parts).OrderBy(n => n).Select(f => new FileInfo(f).Length));
            Assert.Equal(100, m_Progress);
        }

        [Fact]
        public void MergeRestoresTheOriginalBytes()
        {
            string file = MakeFile(2500);
            Merger merger = new Merger(Split(file, 1000), 0);
            ManualResetEvent done = new ManualResetEvent(false);
            // Split already left m_Progress at 100, so it is reset to prove the merge itself
            // reports 100.
            m_Progress = -1;
            merger.partialMergeDone += delegate { m_Progress = merger.Progress; };
            merger.MergeDone += delegate { done.Set(); };
            merger.BeginMerge();
            Assert.True(done.WaitOne(10000));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(m_Dir, "out", "data.bin", "data.bin")));
            Assert.Equal(100, m_Progress);
        }

        private static string MergeError(string folder)//合并并等待错误事件 返回错误信息
        {
            Merger merger = new Merger(folder, 0);
            ManualResetEvent failed = new ManualResetEvent(false);
            merger.MergeError += delegate { failed.Set(); };
            merger.BeginMerge();
            Assert.True(failed.WaitOne(10000));
            return merger.MergeErrorMessage;
        }

        [Fact]
        public void MergeOfAFolderWithoutPartsReportsAnError()
        {
            string empty = Path.Combine(m_Dir, "empty");
            Directory.CreateDirectory(empty);
            Assert.Equal("No Files Found!!!", MergeError(empty));
            // After the error, no output file named after the folder may be left inside it.
            Assert.True(WaitFor(() => !File.Exists(Path.Combine(empty, "empty"))));
            Assert.Equal("No Files Found!!!", MergeError(Path.Combine(m_Dir, "missing")));
            string parts = Split(MakeFile(2500), 1000);
            // A directory occupying the merged file's path makes creating the output fail; only
            // the presence of a message is checked.
            Directory.CreateDirectory(Path.Combine(parts, "data.bin"));//合并的输出文件无法创建
            Assert.NotNull(MergeError(parts));
        }

        private string SplitError(string file)//分割并等待错误事件 返回错误信息
        {
            Splitter splitter = new Splitter(file, Path.Combine(m_Dir, "out"), 0, 1000);
            ManualResetEvent failed = new ManualResetEvent(false);
            splitter.SplitError += delegate { failed.Set(); };
            splitter.BeginSplit();
            Assert.True(failed.WaitOne(10000));
            return splitter.SplitErrorMessage;
        }

        [Fact]
        public void SplitReportsAnErrorWhenItCannotReadOrWrite()
        {
            string file = MakeFile(2500);
            // A file sitting where the destination folder should be.
            File.WriteAllText(Path.Combine(m_Dir, "out"), "");//目的文件夹的位置是一个文件
            Assert.NotNull(SplitError(file));
            File.Delete(Path.Combine(m_Dir, "out"));
            File.Delete(file);//源文件不见了
            Assert.NotNull(SplitError(file));
        }

        [Fact]
        public void AbortSplitRemovesThePartsFolder()
        {
            // A 4 MiB file with 1 MiB parts and a 4096-byte cache raises many progress events, and
            // the 1 ms sleep in the handler slows the split so the abort arrives mid-way.
            Splitter splitter = new Splitter(MakeFile(4 << 20), Path.Combine(m_Dir, "out"), 4096, 1 << 20);
            ManualResetEvent started = new ManualResetEvent(false), failed = new ManualResetEvent(false);
            splitter.partialSplitDone += delegate { started.Set(); Thread.Sleep(1); };
            splitter.SplitError += delegate { failed.Set(); };
            splitter.BeginSplit();
            Assert.True(started.WaitOne(10000));
            splitter.AbortSplit();
            Assert.True(failed.WaitOne(10000));
            // Polled because removal of the parts folder may finish after the error event.
            Assert.True(WaitFor(() => !Directory.Exists(Path.Combine(m_Dir, "out", "data.bin"))));
        }

        [Fact]
        public void AbortMergeRemovesTheMergedFile()
        {
            Merger merger = new Merger(Split(MakeFile(4 << 20), 1 << 20), 4096);
            ManualResetEvent started = new ManualResetEvent(false), failed = new ManualResetEvent(false);
            merger.partialMergeDone += delegate { started.Set(); Thread.Sleep(1); };
            merger.MergeError += delegate { failed.Set(); };
            merger.BeginMerge();
            Assert.True(started.WaitOne(10000));
            merger.AbortMerge();
            Assert.True(failed.WaitOne(10000));
            // Polled because deletion of the partial merged file may finish after the error event.
            Assert.True(WaitFor(() => !File.Exists(merger.FileName)));
        }
    }
}
