using System;
using System.Linq;
using System.Collections.Generic;

  public static class Extensions {
    public static void ForAll<T>(this IEnumerable<T> sequence, Action<T> action) {
      foreach (T item in sequence) {
        action(item);
      }
    }
  }

namespace geonamesThreads {

  public class GeonamesSearch {

    const int MAX_NUMBER_COLUMNS = 30;
    const byte lf = (byte)'\n', tab = (byte)'\t', zero = (byte)'0';

    const int nameColumn = 1;
    const int countryColumn = 8;
    const int elevationColumn = 15;
    const int targetElevation = 8000;

    /// <summary>
    /// Worker body for one partition. A line belongs to the thread whose byte range holds its first
    /// character, so each line is parsed exactly once even when it straddles a partition boundary.
    /// </summary>
    private static unsafe void ReadAndFilter(object geonamesArgObject) {
      geonamesArg FileInfo = geonamesArgObject as geonamesArg;
      if (FileInfo == null) {
        Console.Error.WriteLine("Error. ReadAndFilter thread function. Argument object is not a geonamesArg.");
        return;
      }
      uint threadNum = FileInfo.threadNumber;
      ulong fileSize = FileInfo.fileSize;
      ulong partitionSize = FileInfo.partitionSize;
      ulong offset = 0;
      byte* pInShifted = FileInfo.pFile;
      FilteredElevations qualifyingElevations = FileInfo.Elevations;
      try {
        // With fileSize 10 and 3 threads, partitionSize is 4, giving starts 0, 4 and 8 before each
        // is moved to the first line that starts at or after it.
        ulong partitionStart = partitionSize * threadNum;
        /* every partition except the first starts after newline */
        if (partitionStart > 0) {
          // Scans from the byte before, so a line that starts exactly at partitionStart is kept.
          partitionStart -= 1;
          while ((partitionStart < fileSize) && (pInShifted[partitionStart] != lf)) partitionStart++;
          // Skips the newline itself; if none was found this moves past fileSize and the loop
          // below does not run.
          partitionStart += 1;
        }
        // fast forward over lines that start within the assigned partition
        while (partitionStart < fileSize && qualifyingElevations.NumberFound < qualifyingElevations.MaxSize &&
               partitionStart < partitionSize * (threadNum + 1))
        {

          /* get locations of  the tab-delimited data columns. At the end of the while loop,
             the beginning of the next line has been found. */
          ulong[] ColumnStart = new ulong[MAX_NUMBER_COLUMNS + 1];
          // parse a line
          ulong pos = partitionStart;
          // Holds up to MAX_NUMBER_COLUMNS + 1 starts; a line with more tab-separated fields than
          // that overruns the array.
          long columnLocated = 0;
          while (pos < fileSize && (pInShifted[pos] != lf)) {
            ColumnStart[columnLocated++] = pos;
            while (pos < fileSize && pInShifted[pos] != tab && pInShifted[pos] != lf)
              pos++;
            // Steps over the tab so the next field starts after it. A trailing tab before the
            // newline adds no further column.
            if (pos < fileSize && pInShifted[pos] == tab)
              pos++;
          }
          // Points at the newline, or at fileSize on a final line without one.
          ulong endNext = pos;

          // is the elevation the column elevationColumn?
          if (columnLocated > elevationColumn) {

            // The elevation field ends one byte before the next column's start (the tab). When it
            // is the last column found, it ends at endNext.
            ulong elevationEnd = columnLocated == elevationColumn + 1 ? endNext : ColumnStart[elevationColumn+1] - 1;
            int elevationNumber = 0;
            // Digits only: an empty field gives 0 and any non-digit byte yields a meaningless
            // value, so only well-formed numbers are compared.
            for (offset = ColumnStart[elevationColumn]; offset < elevationEnd; offset++)
              elevationNumber = elevationNumber * 10 + (pInShifted[offset] - zero);

            if (elevationNumber >= targetElevation) {
              // Results beyond MaxSize are not stored; the outer loop stops this partition once
              // the store is full.
              int i = qualifyingElevations.NumberFound;
              QualifyingLocation QL = new QualifyingLocation(elevationNumber, ColumnStart);
              qualifyingElevations.SetQualifyingLocation(i, QL);
              qualifyingElevations.NumberFound = qualifyingElevations.NumberFound + 1;
            }
          }
          // Moves past the newline to the first byte of the next line.
          pos += 1;
          partitionStart = pos;
        } /* end of while not finished with partition partitionStart, etc. */
      }
      catch (Exception e) {
        // Rethrows with only the message, so the inner stack trace is lost.
        throw new Exception("ReadAndFilter access exception. " + e.Message);
      }
    }

    /// <summary>
    /// Memory-maps the file, searches it with nThreads workers, then merges, sorts and optionally
    /// prints the matches. Returns the match count, or 0 after an error.
    /// </summary>
    public static unsafe long geonamesSearch(string inFile, uint nThreads, bool threadPool, bool display) {
      long count=0;
      FileMm fileMm = null;
      try {
        // memory map the "database" file, and get pointers to manipulate it
        fileMm = new FileMm(inFile);
        byte* pIn = fileMm.pIn; // pointer to memory mapped input file
        UInt64 fileLength = fileMm.FileSize;

        /* Thread which reads and filters the file is given required information in its constructor
           geonamesArg type. Call it geonamesArg(pInFile, iThread, nThreads, fileSize); */

        geonamesArg[] geonamesArgs = Enumerable
          .Range(0, (int) nThreads)
          .Select(n => new geonamesArg(pIn, (uint) n, nThreads, fileLength))
          .ToArray();

        if (threadPool) {
          // Use Threadpooling
          // Make a ManualResetEvent that will be set when the last callback is invoked, or at once
          // when there are no callbacks.
          System.Threading.ManualResetEvent finishedEvent = new System.Threading.ManualResetEvent(nThreads == 0);
          // Each callback decrements this; the one reaching 0 sets the event, so the wait returns
          // only after every partition is done.
          int remainingCallbacks = (int) nThreads;

          // Create a callback for each geonamesArg in geonamesArgs
          geonamesArgs.ForAll(ga => {
            System.Threading.ThreadPool.QueueUserWorkItem(state => { // the Thread execution function is passed geonamesArg
              ReadAndFilter(ga);
              if (System.Threading.Interlocked.Decrement(ref remainingCallbacks) == 0) {
                finishedEvent.Set();
              }
            });
          }
          );
          // Join all threads here by waiting until all thread pool task callbacks are executed. Do not use Join.
          finishedEvent.WaitOne();
          finishedEvent.Dispose();
        }
        else { // create simple threads
          /* Fork threads. Thread execution function ReadAndFilter(object o)
             is passed geonamesArg type argument. */

          /* Create an array of N threads, each to be passed a geonamesArg */
          System.Threading.Thread[] geonamesThread = Enumerable
            .Range(0, (int) nThreads)
            .Select(   n => new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(ReadAndFilter))   )
            .ToArray();

          /* Fork threads. Thread execution function ReadAndFilter(object geonamesArgObject) is passed a geonamesArg as the object. */

          geonamesArgs.ForAll(ga => geonamesThread[ga.threadNumber].Start(ga));
          // Wait until all of the threads reach here. Use Join here.
          geonamesArgs.ForAll(ga => geonamesThread[ga.threadNumber].Join());
        }
        // Results are merged only after every worker has finished, so no worker list is read while
        // it is still being filled.
        List<QualifyingLocation> ql = new List<QualifyingLocation>();
        geonamesArgs.ForAll(ga => { 
          for (int j = 0; j < ga.NumberLocations(); j++) {
            ql.Add(ga.GetLocation(j));
        }
        }
        );
        // Sort the qualifying locations by descending elevation. Note that the elements are of type QualifyingLocation.
        LocationComparer LocCompare = new LocationComparer();
        // List.Sort is not stable, so places with equal elevation may print in any order.
        ql.Sort(LocCompare);
        // Assign the count.
        count = ql.Count();// NumberFound across all threads

        // show results, sorted by elevation for convenient display to user
        System.Text.Encoding utf8 = System.Text.Encoding.UTF8;
        if (display) foreach (QualifyingLocation Q in ql) { // list sorted by elevation
            // Sized from the name column's start to the tab before the next column's start.
            byte[] nameBytes = new byte[Q.ColumnStart[nameColumn + 1] - Q.ColumnStart[nameColumn] - 1];
            int j=0;
            // The name and country are read up to the next tab, so both columns must be followed
            // by another column.
            for (ulong name = Q.ColumnStart[nameColumn]; pIn[name] != tab; name++) nameBytes[j++] = pIn[name];
            Console.Write("{0} ({1}m) - located in ", utf8.GetString(nameBytes), Q.Elevation);
            for (ulong country = Q.ColumnStart[countryColumn]; pIn[country] != tab; country++)
              Console.Write("{0}", (char)(pIn[country]));
            Console.WriteLine();
          }
      }
      catch (Exception e) {
        Console.Error.WriteLine("Error. geonamesMT. {0}.", e.Message);
        return 0;
      }
      finally {
        // Runs after the merge and printing, because results hold offsets into the mapped file.
        if (fileMm != null) fileMm.Dispose();
      }
      return count;
    }

    /* Argument structure for passing to each thread function ReadAndFilter. Include information
       about the memory mapped file, and the thread identity. */

    class geonamesArg {

      /// <summary>
      /// Caps the results each thread keeps, so the total is at most 64 times the thread count.
      /// </summary>
      private const int MAX_FILTERED_ELEVATION = 64;

      private uint _threadNum;
      private uint _nThreads;
      private ulong _fileSize;
      private unsafe byte* _pFile;
      private ulong _partitionSize;

      private FilteredElevations _filteredElevations;

      public unsafe geonamesArg(byte* pFile, uint iThread, uint nThreads, ulong fileSize) {
        _threadNum = iThread;
        _nThreads = nThreads;
        _fileSize = fileSize;
        _pFile = pFile;
        // Ceiling division, so the partitions together cover the whole file: 10 bytes over 3
        // threads gives 4 each. nThreads of 0 divides by zero.
        _partitionSize = (fileSize + (nThreads - 1u)) / nThreads;
        _filteredElevations = new FilteredElevations(MAX_FILTERED_ELEVATION);
      }
      public ulong fileSize {get { return _fileSize; }}
      public uint threadNumber {get { return _threadNum; }}
      public uint nThreads {get { return _nThreads; }}
      public unsafe byte * pFile { get { return _pFile; }}
      public ulong partitionSize { get { return _partitionSize; }}
      public int NumberLocations(){ return _filteredElevations.NumberFound; }
      public QualifyingLocation GetLocation(int i) { return _filteredElevations.Location[i]; }
      public FilteredElevations Elevations {get {return _filteredElevations; }}

      public override string ToString() {
        return "InteropMemoryMappedGeonamesImplementation.geonamesArg. thread/task: "
               + _threadNum.ToString() + ", Length: " + _fileSize.ToString();
      }
    }

    // Store the results of thread execution in a QualifyingLocation
    class QualifyingLocation {
      private int _elevation;
      private ulong[] _columnStart;

      public QualifyingLocation( int el, ulong[] cs){
        _elevation = el;
        // Copies the offsets because the caller may reuse its array.
        _columnStart = new ulong[cs.Count()];
        for (int i = 0; i < cs.Count(); i++)
          _columnStart[i] = cs[i];
      }

      public int Elevation {
        get { return _elevation; }
        set { _elevation = value; }
      }

      public ulong[] ColumnStart {
        get { return _columnStart; }
        set { _columnStart = value; }
      }
    }

    // Define a comparer for the qualifying locations so that they can be sorted by elevation, from high to low
    class LocationComparer : IComparer<QualifyingLocation> {
      /// <summary>
      /// Reversed order puts the highest elevation first.
      /// </summary>
      public int Compare(QualifyingLocation q1, QualifyingLocation q2) {
        if (q1.Elevation < q2.Elevation)
          return 1;
        if (q1.Elevation > q2.Elevation)
          return -1;
        else return 0;
      }
    }


    // All of the qualifying locations found in all of the threads are stored in a FilteredElevations object of QualifyingLocations
    class FilteredElevations {

      private QualifyingLocation[] _qualifyingLocations;
      private int _numberFound;
      private int _maxSize;

      public FilteredElevations(int max) {
        _numberFound = 0;
        _maxSize = max;
        _qualifyingLocations = new QualifyingLocation[max];
      }

      public void SetQualifyingLocation(int index, QualifyingLocation ql) {
        // Stores a further copy of the location; the index must be below MaxSize.
        _qualifyingLocations[index] = new QualifyingLocation(ql.Elevation, ql.ColumnStart);
      }

      public int NumberFound {
        get { return _numberFound; }
        set { _numberFound = value; }
      }
      public int MaxSize {
        get { return _maxSize; }
      }

      public QualifyingLocation[] Location { get { return _qualifyingLocations; } }
    }
  }// end class GeonamesSearch
} // end namespace geonamesThreads
