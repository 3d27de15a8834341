/*
 * Holds one file open for reading and writing, keeps a 64 KiB copy of it starting at bufferStart,
 * and exposes a window of windowSize bytes at position within that copy. OpenFile opens the
 * stream, fills the buffer from offset 0, points a FileSystemWatcher at the file and raises
 * fileOpened. When the watcher reports a change, the buffer is refilled and a byte-sum checksum is
 * recomputed before fileChanged fires. SetPosition, Watcher_Changed and CopyWindow share the
 * buffer fields under syncRoot, and pausing blocks both position moves and refills. Seek, Read,
 * WriteByte and Flush act on the stream directly.
 */
using System;
using System.IO;

namespace Buffering
{
  internal class FileTailReader
  {
    private string filePath;
    private uint checksum;
    /// <summary>
    /// FillBuffer reads at most this many bytes per refill, since GetBufferCapacity returns this
    /// array's length.
    /// </summary>
    private byte[] readBuffer = new byte[65536];
    private FileStream stream;
    /// <summary>
    /// Count of valid bytes from the last FillBuffer; it can be less than the capacity near end of
    /// file.
    /// </summary>
    private int bytesInBuffer;
    /// <summary>
    /// File offset of readBuffer[0].
    /// </summary>
    private uint bufferStart;
    private uint position;
    private uint windowSize;
    private bool paused;
    private FileSystemWatcher watcher = new FileSystemWatcher();
    private readonly object syncRoot = new object();
    private int GetBufferCapacity()
    {
      return this.readBuffer.Length;
    }
    private uint GetBufferEnd()
    {
      // Offset of the last valid byte; e.g. bufferStart 100 with 50 bytes gives 149. With no bytes
      // loaded it is bufferStart - 1, which wraps to uint.MaxValue when bufferStart is 0.
      return this.bufferStart + (uint) this.bytesInBuffer - 1U;
    }

    public string Path
    {
      get => this.filePath;
    }

    public uint GetChecksum() => this.checksum;

    public int GetFileLength()
    {
      return this.stream != null ? (int) this.stream.Length : 0;
    }
    private FileTailReader.PositionChangedHandler positionChanged;

    public void AddPositionChanged(FileTailReader.PositionChangedHandler handler)
    {
      // Lock-free add: combine onto a snapshot and publish it with CompareExchange, retrying if
      // another thread changed the field in between, so no concurrent subscription is lost.
      FileTailReader.PositionChangedHandler current = this.positionChanged;
      FileTailReader.PositionChangedHandler comparand;
      do
      {
        comparand = current;
        FileTailReader.PositionChangedHandler updated = (FileTailReader.PositionChangedHandler) System.Delegate.Combine(comparand, handler);
        current = System.Threading.Interlocked.CompareExchange<FileTailReader.PositionChangedHandler>(ref this.positionChanged, updated, comparand);
      }
      while (current != comparand);
    }

    public void RemovePositionChanged(FileTailReader.PositionChangedHandler handler)
    {
      // Same compare-and-swap retry as the add, using Delegate.Remove; removing a handler that is
      // not subscribed leaves the list unchanged.
      FileTailReader.PositionChangedHandler current = this.positionChanged;
      FileTailReader.PositionChangedHandler comparand;
      do
      {
        comparand = current;
        FileTailReader.PositionChangedHandler updated = (FileTailReader.PositionChangedHandler) System.Delegate.Remove(comparand, handler);
        current = System.Threading.Interlocked.CompareExchange<FileTailReader.PositionChangedHandler>(ref this.positionChanged, updated, comparand);
      }
      while (current != comparand);
    }
    private FileTailReader.FileChangedHandler fileChanged;

    public void AddFileChanged(FileTailReader.FileChangedHandler handler)
    {
      FileTailReader.FileChangedHandler current = this.fileChanged;
      FileTailReader.FileChangedHandler comparand;
      do
      {
        comparand = current;
        FileTailReader.FileChangedHandler updated = (FileTailReader.FileChangedHandler) System.Delegate.Combine(comparand, handler);
        current = System.Threading.Interlocked.CompareExchange<FileTailReader.FileChangedHandler>(ref this.fileChanged, updated, comparand);
      }
      while (current != comparand);
    }

    public void RemoveFileChanged(FileTailReader.FileChangedHandler handler)
    {
      FileTailReader.FileChangedHandler current = this.fileChanged;
      FileTailReader.FileChangedHandler comparand;
      do
      {
        comparand = current;
        FileTailReader.FileChangedHandler updated = (FileTailReader.FileChangedHandler) System.Delegate.Remove(comparand, handler);
        current = System.Threading.Interlocked.CompareExchange<FileTailReader.FileChangedHandler>(ref this.fileChanged, updated, comparand);
      }
      while (current != comparand);
    }
    private FileTailReader.FileOpenedHandler fileOpened;

    public void AddFileOpened(FileTailReader.FileOpenedHandler handler)
    {
      FileTailReader.FileOpenedHandler current = this.fileOpened;
      FileTailReader.FileOpenedHandler comparand;
      do
      {
        comparand = current;
        FileTailReader.FileOpenedHandler updated = (FileTailReader.FileOpenedHandler) System.Delegate.Combine(comparand, handler);
        current = System.Threading.Interlocked.CompareExchange<FileTailReader.FileOpenedHandler>(ref this.fileOpened, updated, comparand);
      }
      while (current != comparand);
    }

    public void RemoveFileOpened(FileTailReader.FileOpenedHandler handler)
    {
      FileTailReader.FileOpenedHandler current = this.fileOpened;
      FileTailReader.FileOpenedHandler comparand;
      do
      {
        comparand = current;
        FileTailReader.FileOpenedHandler updated = (FileTailReader.FileOpenedHandler) System.Delegate.Remove(comparand, handler);
        current = System.Threading.Interlocked.CompareExchange<FileTailReader.FileOpenedHandler>(ref this.fileOpened, updated, comparand);
      }
      while (current != comparand);
    }

    public uint GetPosition() => this.position;

    public void SetPosition(uint value)
    {
      lock (this.syncRoot)
      {
        // The call is ignored with no open file, while paused, or when the offset is at or past
        // end of file; e.g. a 1000-byte file accepts 0 to 999.
        if (this.stream == null || value >= this.GetFileLength() || this.paused)
          return;
        this.position = value;
        // Moving before the loaded range restarts the buffer at the new position.
        if (this.position < this.bufferStart)
        {
          this.bufferStart = this.position;
          this.FillBuffer();
        }
        else if (this.position + this.GetWindowSize() > bufferStart + bytesInBuffer)
        {
          // A window larger than the buffer makes the buffer start at the position itself.
          if (this.GetWindowSize() > readBuffer.Length)
            this.bufferStart = this.position;
          else if ((this.bufferStart = this.position + this.GetWindowSize()) > (uint) this.readBuffer.Length)
            this.bufferStart -= (uint) this.readBuffer.Length;
          else
            this.bufferStart = 0U;
          this.FillBuffer();
        }
      }
      // Raised only after an accepted position, and outside the lock.
      if (this.positionChanged == null)
        return;
      this.positionChanged();
    }

    public uint GetWindowSize() => this.windowSize;

    public void SetWindowSize(uint size) => this.windowSize = size;

    public uint GetWindowEnd()
    {
      // Clamped to the last loaded byte; e.g. position 10, window 20 and a buffer holding 0 to 24
      // give 24 instead of 29.
      uint end = this.position + this.windowSize - 1U;
      if (end > this.GetBufferEnd())
        end = this.GetBufferEnd();
      return end;
    }

    public FileTailReader()
    {
      this.ResetState();
      this.InitWatcher();
    }

    /// <summary>
    /// Closes the stream and disposes the watcher only if a file is still open.
    /// </summary>
    ~FileTailReader()
    {
      if (this.stream == null)
        return;
      this.CloseFile();
      this.watcher.Dispose();
    }

    internal bool PauseReading()
    {
      if (this.stream == null)
        return false;
      this.paused = true;
      return true;
    }

    internal bool ResumeReading()
    {
      if (this.stream == null)
        return false;
      this.paused = false;
      return true;
    }

    /// <summary>
    /// The watcher starts with an empty path, so StartWatching does nothing until SetWatchPath
    /// assigns one; size and last-write changes raise Changed, and deletions raise Deleted.
    /// </summary>
    private void InitWatcher()
    {
      this.watcher.Path = "";
      this.watcher.IncludeSubdirectories = false;
      this.watcher.NotifyFilter = System.IO.NotifyFilters.Size | System.IO.NotifyFilters.LastWrite;
      this.watcher.Changed += new FileSystemEventHandler(this.Watcher_Changed);
      this.watcher.Deleted += new FileSystemEventHandler(this.Watcher_Deleted);
    }

    private void StartWatching()
    {
      if (this.watcher.Path.Length <= 0)
        return;
      this.watcher.EnableRaisingEvents = true;
    }

    private void StopWatching() => this.watcher.EnableRaisingEvents = false;

    /// <summary>
    /// Splits the path at the last occurrence of the string returned by LoadString: everything up
    /// to and including it becomes the watched directory and the rest becomes the filter. If it is
    /// absent, the index is -1, giving an empty directory and the whole path as filter. Exceptions
    /// are swallowed.
    /// </summary>
    private void SetWatchPath(string path)
    {
      try
      {
        int length = path.LastIndexOf(Localization.ResourceDecryptor.LoadString(-47029932 ^ -47026806));
        this.watcher.Path = path.Substring(0, length + 1);
        this.watcher.Filter = path.Substring(length + 1, path.Length - length - 1);
      }
      catch (Exception ex)
      {
      }
    }

    private void Watcher_Changed(object sender, System.IO.FileSystemEventArgs e)
    {
      lock (this.syncRoot)
      {
        // Events arriving while paused or with no file open are dropped, so the buffer and
        // checksum keep their old values.
        if (this.stream == null || this.paused)
          return;
        // If the file shrank to or below bufferStart, refill from offset 0 instead of seeking past
        // the end.
        if (bufferStart >= this.GetFileLength())
          this.bufferStart = 0U;
        this.FillBuffer();
        this.UpdateChecksum();
      }
      if (this.fileChanged == null)
        return;
      // fileChanged is raised after the lock is released.
      this.fileChanged();
    }

    private void Watcher_Deleted(object sender, System.IO.FileSystemEventArgs e)
    {
      // Closing clears the path and stream, so the UpdateChecksum below sets checksum to 0.
      this.CloseFile();
      if (this.fileChanged != null)
        this.fileChanged();
      this.UpdateChecksum();
    }

    /// <summary>
    /// Resets the path and offsets but not the stream, watcher or checksum; CloseFile closes the
    /// stream before calling this.
    /// </summary>
    private void ResetState()
    {
      this.filePath = "";
      this.bufferStart = 0U;
      this.bytesInBuffer = 0;
      this.position = 0U;
      this.windowSize = 0U;
      this.paused = false;
    }

    /// <summary>
    /// Reloads up to the buffer capacity from bufferStart; a failed seek or read is swallowed and
    /// leaves bytesInBuffer unchanged.
    /// </summary>
    internal void FillBuffer()
    {
      if (this.stream == null)
        return;
      try
      {
        this.stream.Seek(bufferStart, SeekOrigin.Begin);
        // A single Read call, which can return fewer bytes than requested, e.g. near end of file.
        this.bytesInBuffer = this.stream.Read(this.readBuffer, 0, this.GetBufferCapacity());
      }
      catch (Exception ex)
      {
      }
    }

    internal void CloseFile()
    {
      this.StopWatching();
      if (this.stream != null)
        this.stream.Close();
      this.stream = null;
      this.ResetState();
    }

    /// <summary>
    /// Sums every byte of the file into a uint, wrapping on overflow, reading 4096-byte chunks
    /// through a separate handle that shares read and write access with the open stream. E.g. bytes
    /// 1, 2 and 255 give 258. The loop stops early if a read returns 0, as when the file shrinks
    /// during the loop.
    /// </summary>
    internal uint ComputeChecksum(string path)
    {
      uint num1 = 0;
      using (FileStream fileStream = System.IO.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      {
        byte[] buffer = new byte[4096 /*0x1000*/];
        long num2;
        long length;
        long num3 = 0L;
        for (length = fileStream.Length; num3 < length; num3 += num2)
        {
          num2 = buffer.Length;
          if (num2 + num3 > length)
            num2 = length - num3;
          num2 = fileStream.Read(buffer, 0, (int)num2);
          if (num2 <= 0L)
            break;
          for (int index = 0; index < num2; ++index)
            num1 += buffer[index];
        }
        fileStream.Close();
      }
      return num1;
    }

    /// <summary>
    /// True when path is the file open in this window.
    /// </summary>
    internal bool IsBinFile(string path)
    {
      // Full paths are compared with ordinal case-insensitive matching; the result is false when
      // nothing is open or path is null or empty.
      return this.stream != null && !string.IsNullOrEmpty(path) && string.Equals(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(this.filePath), StringComparison.OrdinalIgnoreCase);
    }

    internal void UpdateChecksum()
    {
      this.checksum = 0U;
      // The checksum stays 0 when no file is open or the path is empty.
      if (this.Path == null || this.Path.Length <= 0 || this.stream == null)
        return;
      this.checksum = this.ComputeChecksum(this.Path);
    }

    /// <summary>
    /// Always closes the current file first, so a failed open leaves nothing open and returns
    /// false. After a successful open, watching starts and fileOpened fires, and only then is the
    /// checksum computed.
    /// </summary>
    internal bool OpenFile(string path)
    {
      bool flag = false;
      this.CloseFile();
      if (System.IO.File.Exists(path))
      {
        try
        {
          this.stream = System.IO.File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
          this.bufferStart = 0U;
          this.FillBuffer();
          flag = true;
        }
        catch (Exception ex)
        {
          this.CloseFile();
        }
      }
      if (!flag)
        return false;
      this.filePath = path;
      this.SetWatchPath(this.filePath);
      this.StartWatching();
      if (this.fileOpened != null)
        this.fileOpened();
      this.UpdateChecksum();
      return true;
    }

    /// <summary>
    /// Copies the window at position into destination and returns the byte count, trimmed to the
    /// loaded bytes and to destination's length. E.g. bufferStart 0, 150 bytes loaded, position 100
    /// and window 64 copy 50 bytes starting at readBuffer[100].
    /// </summary>
    internal uint CopyWindow(ref byte[] destination)
    {
      lock (this.syncRoot)
      {
        if (this.stream == null)
          return 0;
        uint num = this.GetWindowSize();
        if (this.position + this.windowSize >= this.GetBufferEnd() + 1U)
          num = this.GetBufferEnd() + 1U - this.GetPosition();
        if (num > destination.Length)
          num = (uint) destination.Length;
        Array.Copy(readBuffer, this.GetPosition() - this.bufferStart, destination, 0L, num);
        return num;
      }
    }

    internal long Rewind()
    {
      return this.Seek(0L, SeekOrigin.Begin);
    }

    /// <summary>
    /// Moves the stream without touching bufferStart or bytesInBuffer; returns the new offset, or
    /// -1 when nothing is open or the seek throws.
    /// </summary>
    internal long Seek(long offset, SeekOrigin origin)
    {
      if (this.stream != null)
      {
        try
        {
          return this.stream.Seek(offset, origin);
        }
        catch (Exception ex)
        {
        }
      }
      return -1;
    }

    /// <summary>
    /// Reads into destination from index 0 at the stream's current offset. Returns -1 when nothing
    /// is open or on error, and 0 at end of file.
    /// </summary>
    internal long Read(byte[] destination, int count)
    {
      int num = -1;
      if (this.stream != null)
      {
        try
        {
          num = this.stream.Read(destination, 0, count);
        }
        catch (Exception ex)
        {
        }
      }
      return num;
    }

    /// <summary>
    /// Writes one byte at the stream's current offset without updating readBuffer; errors are
    /// swallowed.
    /// </summary>
    internal void WriteByte(byte value)
    {
      if (this.stream == null)
        return;
      try
      {
        byte[] buffer = new byte[1];
        buffer[0] = value;
        this.stream.Write(buffer, 0, 1);
      }
      catch (Exception ex)
      {
      }
    }

    /// <summary>
    /// Pushes writes buffered in the FileStream out to the file; does nothing without an open file.
    /// </summary>
    internal void Flush()
    {
      if (this.stream == null)
        return;
      try
      {
        this.stream.Flush();
      }
      catch (Exception ex)
      {
      }
    }

    public delegate void PositionChangedHandler();

    public delegate void FileOpenedHandler();

    public delegate void FileChangedHandler();
  }
}
