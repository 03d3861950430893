using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace geonamesThreads {

  /// <summary>
  /// Maps a whole file read-only into memory. A missing or empty file throws from the constructor.
  /// </summary>
  public unsafe class FileMm : IDisposable {

    private MemoryMappedFile _mappedFile;
    private MemoryMappedViewAccessor _view;
    private byte* _pIn;
    private UInt64 _fileSize;

    public FileMm(string path) {
      _mappedFile = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
      _fileSize = (UInt64) new FileInfo(path).Length;
      _view = _mappedFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
      _view.SafeMemoryMappedViewHandle.AcquirePointer(ref _pIn);
      // The view may begin before the file's first byte.
      _pIn += _view.PointerOffset;
    }

    public byte* pIn { get { return _pIn; } }
    public UInt64 FileSize { get { return _fileSize; } }

    public void Dispose() {
      _view.SafeMemoryMappedViewHandle.ReleasePointer();
      _view.Dispose();
      _mappedFile.Dispose();
    }
  }
}
