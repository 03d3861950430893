/*
 * Tests the geonames search program end to end: each test writes a small tab-separated file to a
 * temp path, runs the assembly's entry point with the console swapped for string writers, and
 * checks the printed lines. Line builds each geonames record, Write stores the text, and Lines
 * splits the captured output into non-empty lines. Run restores the console in a finally block, so
 * an entry point that throws doesn't leave later tests writing into a discarded StringWriter.
 * GeonamesSearch.geonamesSearch is also called directly to check the count it returns when the
 * file is split between two threads.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace geonamesThreads {

  // One class, since the tests swap the console.
  public class GeonamesSearchTests {

    /// <summary>
    /// Of the five records, the tests expect three matches; Mont Blanc and Kathmandu, whose
    /// elevation is empty, are not among them.
    /// </summary>
    static readonly string Peaks = Write(Line("Mont Blanc", "FR", "4808") + "\n" + Line("Mount Everest", "NP", "8848") + "\n" +
      Line("Kathmandu", "NP", "") + "\n" + Line("K2", "PK", "8611") + "\n" + Line("Lhotse", "NP", "8516") + "\n");
    // Compared as one string: xunit's comparison of string collections overlooks a NUL character.
    const string PeakLines = "Mount Everest (8848m) - located in NP\nK2 (8611m) - located in PK\nLhotse (8516m) - located in NP";

    // A geonames line of 19 tab-separated fields, or of the first nFields of them.
    static string Line(string name, string country, string elevation, int nFields = 19) {
      // Index 8 holds the country and index 15 the elevation, so nFields 15 drops the elevation
      // while nFields 16 keeps it.
      string[] fields = { "1", name, name, "", "0", "0", "T", "MT", country, "", "", "", "", "", "0", elevation, "0", "UTC", "2026-01-01" };
      return string.Join("\t", fields.Take(nFields));
    }

    static string Write(string text) {
      string path = Path.GetTempFileName();
      File.WriteAllText(path, text);
      return path;
    }

    // Runs the program's entry point; returns what it wrote to standard output and standard error.
    static string[] Run(params string[] args) {
      TextWriter oldOut = Console.Out, oldError = Console.Error;
      StringWriter output = new StringWriter(), error = new StringWriter();
      Console.SetOut(output);
      Console.SetError(error);
      try {
        typeof(GeonamesSearch).Assembly.EntryPoint.Invoke(null, new object[] { args });
      }
      finally {
        Console.SetOut(oldOut);
        Console.SetError(oldError);
      }
      return new string[] { output.ToString(), error.ToString() };
    }

    static string[] Lines(string text) {
      return text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void DedicatedThreadsPrintHighPlacesHighestFirstThenCountAndTime() {
      string[] lines = Lines(Run(Peaks, "3")[0]);
      Assert.EndsWith("nThreads: 3, Threading Technique: MultiThreaded.", lines[0]);
      Assert.Equal(PeakLines, string.Join("\n", lines, 1, 3));
      Assert.Matches(@"^Query Count: 3\. Elapsed Query time: \d+\.\d{3} seconds\.$", lines[4]);
    }

    [Fact]
    public void ThreadPoolFindsTheSamePlaces() {
      string[] lines = Lines(Run(Peaks, "3", "ThreadPool")[0]);
      Assert.Contains("Threading Technique: ThreadPool.", lines[0]);
      Assert.Equal(PeakLines, string.Join("\n", lines, 1, 3));
      Assert.StartsWith("Query Count: 3.", lines[4]);
    }

    [Fact]
    public void DisplayOfZeroPrintsOnlyTheCount() {
      string[] lines = Lines(Run(Peaks, "2", "MultiThreaded", "0")[0]);
      Assert.Equal(2, lines.Length);
      Assert.StartsWith("Query Count: 3.", lines[1]);
    }

    [Fact]
    public void MistakesAreReported() {
      Assert.Equal("Usage Error: geonamesThreads inFile [ nThreads [ threadingTechnique ] ]", Run()[1].Trim());

      string[] unknown = Run(Peaks, "2", "Tasks");
      Assert.Equal("", unknown[0]);
      Assert.Equal("Error: Threading technique Tasks is not supported.", unknown[1].Trim());

      // A fresh Guid file name under the temp folder gives a path that doesn't exist, yet the
      // program still prints a zero count to standard output.
      string[] missing = Run(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt"), "2");
      Assert.StartsWith("Error. geonamesMT.", missing[1]);
      Assert.StartsWith("Query Count: 0.", Lines(missing[0])[1]);
    }

    [Fact]
    public void LineStartingOnAPartitionBoundaryIsCounted() {
      string path = Write(Line("Mount Everest", "NP", "8848") + "\n" + Line("Kangchenjunga", "NP", "8586") + "\n");
      Assert.Equal(2, GeonamesSearch.geonamesSearch(path, 2, false, false));
      // The same two-line file split across 2 threads must give a count of 2 for both values of
      // the third argument.
      Assert.Equal(2, GeonamesSearch.geonamesSearch(path, 2, true, false));
    }

    [Fact]
    public void ElevationIsReadOnlyWhenField16Exists() {
      // The Cho Oyu record has no trailing newline, so this also checks that a final line without
      // one is read.
      string path = Write(Line("Manaslu", "NP", "8163", 15) + "\n" + Line("Cho Oyu", "NP", "8188", 16));
      string[] lines = Lines(Run(path, "1")[0]);
      Assert.Equal("Cho Oyu (8188m) - located in NP", lines[1]);
      Assert.StartsWith("Query Count: 1.", lines[2]);
    }
  }
}
