/*
 * Takes a syntax string as the first argument and sorts each later argument into either a
 * name=value pair, stored in a NameValueCollection, or an integer, added to a SortedIntList when
 * not already there; other arguments are dropped. It then prints what
 * CustomStringBuilder.buildCustomString builds from the syntax and those values, followed by the
 * value names ordered by StringLengthComparer and the numbers. It exits with 1 when there are no
 * arguments, 2 when building throws, and 0 otherwise.
 */
using System;
using System.Collections.Specialized;
using BrateVan.Utils;
using BrateVan.VectorUtils;

namespace BrateVanExample
{
  /// <summary>
  /// example of the BrateVan core library
  /// </summary>
  /// <example>mono BrateVanExample.exe "http://server/api?[radius==\"500\"|HID:RADIUS~r~]" radius=100 r=42 7 3 7</example>
  class Program
  {
    static int Main(string[] args) {
      if (args.Length < 1) {
        Console.WriteLine("usage: BrateVanExample <syntax> [name=value ...] [number ...]");
        return 1;
      }

      NameValueCollection values = new NameValueCollection();
      SortedIntList numbers = new SortedIntList();
      // The loop starts at 1 because args[0] is the syntax string.
      for (int i = 1; i < args.Length; i++) {
        int number;
        int separator = args[i].IndexOf('=');
        // The test separator > 0 needs a character before the first '='. So "r=42" gives the name
        // "r" and the value "42", and "a=b=c" gives "a" and "b=c". "=5" is not treated as a pair,
        // and because int.TryParse also rejects it, it is dropped. When a name repeats, the
        // indexer replaces the value, so the last one is kept.
        if (separator > 0) values[args[i].Substring(0, separator)] = args[i].Substring(separator + 1);
        else if (int.TryParse(args[i], out number) && !numbers.Contains(number)) numbers.Add(number);
      }

      try {
        Console.WriteLine("built: " + CustomStringBuilder.buildCustomString(values, args[0]));
      } catch (Exception e) {
        Console.WriteLine("error: " + ExceptionUtility.GetFullMessage(e).Trim());
        return 2;
      }

      string[] names = new string[values.Count];
      values.AllKeys.CopyTo(names, 0);
      Array.Sort(names, new StringLengthComparer(true));
      Console.WriteLine("names, longest first: " + string.Join(", ", names));
      Console.WriteLine("numbers, sorted and unique: " + string.Join(", ", numbers.ToArray()));
      return 0;
    }
  }
}
