/*
 * Reads an input file name, an optional thread count, a threading technique and a display flag
 * from the command line, passes them to GeonamesSearch.geonamesSearch, and prints the returned
 * match count with the wall-clock time the search took. The technique only chooses whether the
 * search runs on the thread pool or on dedicated threads.
 */
using System;
using System.Linq;

namespace geonamesThreads
{
  class Program
  {
    /// <summary>
    /// Defaults to one thread per logical processor; a second argument overrides it.
    /// </summary>
    static uint nThreads = (uint) System.Environment.ProcessorCount;

    static void Main(string[] args) {

      string[] threadingOptions = { "MultiThreaded", "ThreadPool" };
      if (args.Length < 1) {
        Console.Error.WriteLine("Usage Error: geonamesThreads inFile [ nThreads [ threadingTechnique ] ]");
        return;
      }
      string inFileName = args[0];
      if (args.Length >= 2) {
        nThreads = (uint)int.Parse(args[1]);
      }

      string threadingOption = "MultiThreaded";
      if (args.Length >= 3) {
        threadingOption = args[2];
      }
      if (!threadingOptions.Contains(threadingOption)) {
        Console.Error.WriteLine("Error: Threading technique {0} is not supported.", threadingOption);
        return;
      }

      // A missing fourth argument shows results; otherwise only a value above zero does, so 0
      // prints just the count and time.
      bool display = (args.Length < 4) || (args.Length >= 4 && int.Parse(args[3]) > 0);

      Console.WriteLine("GeonamesThreads - Data file: {0}, nThreads: {1}, Threading Technique: {2}.", inFileName, nThreads, threadingOption);
      long ts, count, elapsedTicks;
      ts = DateTime.Now.Ticks;
      count = 0;
      try {
        if (threadingOption.Equals("MultiThreaded")) {
          count = GeonamesSearch.geonamesSearch(inFileName, nThreads, false, display);
        }
        else if (threadingOption.Equals("ThreadPool")) {
          count = GeonamesSearch.geonamesSearch(inFileName, nThreads, true, display);
        }
        else {
          Console.Error.WriteLine("Error. This threading option is not supported.");
        }
      }
      catch (Exception e) {
        // On failure the timing line is skipped.
        Console.Error.WriteLine("Error. Geonames file search failed. {0}", e.Message);
        return;
      }
      elapsedTicks = DateTime.Now.Ticks - ts;

      // Seconds, then milliseconds padded to three digits: 1.05 s prints as "1.050".
      Console.WriteLine("Query Count: {0}. Elapsed Query time: {1}.{2:000} seconds.", count, elapsedTicks / TimeSpan.TicksPerSecond, 
                                                                                (elapsedTicks % TimeSpan.TicksPerSecond) / TimeSpan.TicksPerMillisecond);
    }
  }
}
