using System;
using System.Collections;

namespace BrateVan.Utils
{
  /// <summary>
  /// compares strings from longest to smalles or reverse
  /// </summary>
  /// <remarks>allows numerical comparison where available (string '9' is smaller than '100')</remarks>
  public class StringLengthComparer : IComparer
  {
    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="longestFirst">order, true - from longest to smallest values, false - reversed</param>
    public StringLengthComparer(bool longestFirst) {
      // Result multiplier: -1 puts the longer string first, 1 puts the shorter first.
      if (longestFirst) koef = -1;
      else koef = 1;
    }

    /// <summary>
    /// compare method
    /// </summary>
    public int Compare(object x, object y) {
			// With longestFirst, null sorts before all strings; otherwise after them.
			if (x == null && y != null) return koef;
			if (y == null && x != null) return koef * -1;
			if (x == null && y == null) return 0;

			//
			//get containers
			//
      string xContainer = x as string;
      string yContainer = y as string;

			if (xContainer == null || yContainer == null) throw new ArgumentException ("Argument is not string value");			

			//
      //compare
			//
      if (xContainer.Length > yContainer.Length) return koef;
      if (xContainer.Length < yContainer.Length) return koef * -1;

			//
      //check strings if value is number or not
			//
      bool isXValue = false, isYValue = false;

      try {
				double.Parse (xContainer);
        isXValue = true;
			} 
			catch (Exception) {}

      try {
        double.Parse (yContainer);
        isYValue = true;
			} 
			catch (Exception) {}

			// Equal lengths: when longestFirst, a number sorts after a non-number, e.g. "abc"
			// before "100"; reversed otherwise.
			if (isXValue && isYValue || ((!isXValue) && (!isYValue))) return 0;
			if (isXValue) return koef * -1;
			return koef;

		}

    /// <summary>
    /// comparing order
    /// </summary>
    private int koef = -1;
  }
}
