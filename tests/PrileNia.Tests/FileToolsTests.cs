/*
 * Exercises FileTailReader as the hex editor uses it: a sliding window over a file on disk with a
 * byte-sum checksum. It also tests RecentFilesManager's recent-file list. Each test works on its
 * own randomly named temporary file or folder and removes it in finally, and the recent-file test
 * also restores the static FilePath.
 */
using System.IO;
using Buffering;
using PrileNia.Resources;
using Xunit;

namespace PrileNia.Tests
{
    /// <summary>
    /// The hex editor's file window (HexLabel.Window), driven the way HexEditPage and
    /// HexEditControl drive it: open, show a window, save an edit, checksum.
    /// </summary>
    public class FileToolsTests
    {
        private static string MakeFile(byte[] data)
        {
            string path = Path.Combine(Path.GetTempPath(), "filetools_" + Path.GetRandomFileName());
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void WindowShowsFileAndSavedByteReachesDiskAndChecksum()
        {
            byte[] data = new byte[100];
            for (int i = 0; i < data.Length; i++) data[i] = (byte)i;
            string path = MakeFile(data);
            var window = new FileTailReader();
            try
            {
                Assert.True(window.OpenFile(path));
                Assert.True(window.IsBinFile(path));
                // The checksum is the byte sum: 0 + 1 + … + 99 = 4950.
                Assert.Equal(4950u, window.GetChecksum());
                Assert.Equal(100, window.GetFileLength());

                window.SetWindowSize(32);
                window.SetPosition(90);
                byte[] view = new byte[3200];
                // From position 90 only ten bytes remain in the 100-byte file, so CopyWindow
                // returns 10 and GetWindowEnd gives the last index, 99.
                Assert.Equal(10u, window.CopyWindow(ref view));
                Assert.Equal(new byte[] { 90, 91, 92 }, view[..3]);
                Assert.Equal(99u, window.GetWindowEnd());

                // HexEditControl.SaveModify's sequence for one pending edit at 95.
                window.PauseReading();
                window.Seek(95, SeekOrigin.Begin);
                window.WriteByte(0xF0);
                window.Flush();
                window.ResumeReading();
                // UpdateChecksum and FillBuffer run after the write so that the checksum and the
                // cached window both reflect byte 95's new value.
                window.UpdateChecksum();
                window.FillBuffer();

                Assert.Equal(0xF0, File.ReadAllBytes(path)[95]);
                // Byte 95 changes from 95 to 240, so the sum becomes 4950 - 95 + 240 = 5095.
                Assert.Equal(4950u - 95 + 0xF0, window.GetChecksum());
                window.CopyWindow(ref view);
                // The window starts at 90, so offset 95 sits at view[5].
                Assert.Equal(0xF0, view[5]);
            }
            finally
            {
                window.CloseFile();
                File.Delete(path);
            }
        }

        [Fact]
        public void RecentFilesKeepTheNewestTenWithoutRepeats()
        {
            string list = Path.Combine(Path.GetTempPath(), "filetools_" + Path.GetRandomFileName(), "recent.txt");
            string saved = RecentFilesManager.FilePath;
            RecentFilesManager.FilePath = list;
            try
            {
                Assert.Empty(RecentFilesManager.LoadRecentFiles());
                // Twelve adds keep f11 down to f2. Adding C:\F5.bin then drops c:\f5.bin, so names
                // match without regard to case, and puts the new entry first. That leaves F5, f11,
                // f10, f9, f8, f7, f6, f4, f3, f2.
                for (int i = 0; i < 12; i++)
                    RecentFilesManager.AddRecentFile($"c:\\f{i}.bin");
                RecentFilesManager.AddRecentFile("C:\\F5.bin");

                var files = RecentFilesManager.LoadRecentFiles();
                Assert.Equal(10, files.Count);
                Assert.Equal(new[] { "C:\\F5.bin", "c:\\f11.bin", "c:\\f10.bin" }, files.GetRange(0, 3));
                Assert.DoesNotContain("c:\\f5.bin", files);
                Assert.DoesNotContain("c:\\f1.bin", files);
            }
            finally
            {
                RecentFilesManager.FilePath = saved;
                Directory.Delete(Path.GetDirectoryName(list), true);
            }
        }

        [Fact]
        public void FailedOpenLeavesNoFileOpen()
        {
            string path = MakeFile(new byte[] { 1, 2, 3 });
            var window = new FileTailReader();
            try
            {
                Assert.True(window.OpenFile(path));
                // A failed open also drops the file opened before it: length 0, an empty Path, and
                // IsBinFile false even for that first path.
                Assert.False(window.OpenFile(path + ".missing"));
                Assert.Equal(0, window.GetFileLength());
                Assert.Equal("", window.Path);
                Assert.False(window.IsBinFile(path));
            }
            finally
            {
                window.CloseFile();
                File.Delete(path);
            }
        }
    }
}
