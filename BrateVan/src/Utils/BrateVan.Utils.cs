using System;
using System.Text;
using System.Drawing;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace BrateVan.Utils
{
	/// <summary>
	/// struct for storing values about installed code pages
	/// </summary>
	public struct CodePageInfo
  {
    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="code">code</param>
    /// <param name="name">name</param>
    public CodePageInfo(int code, string name) {
      this.code = code;
      this.name = name;
    }
    /// <summary>
    /// convert to string
    /// </summary>
    /// <returns>conversion</returns>
    public override string ToString() {
      // Code 65001 with the name "x" gives "65001 'x'".
      return code.ToString()+" '"+name+"'";
    }
    /// <summary>
    /// code number
    /// </summary>
    public int code;
    /// <summary>
    /// name of the code
    /// </summary>
    public string name;
  }

  /// <summary>
  /// interface for cleaning up an objects
  /// </summary>
  public interface ICleanable {
    /// <summary>
    /// clean up to given time from now
    /// </summary>
    /// <param name="timeSpan">span to clean</param>
    /// <returns>number of cleaned items</returns>
    int CleanUp(TimeSpan timeSpan);
  }

  /// <summary>
  /// interface for spatial search in 2D environment
  /// </summary>
  public interface ISpatialSearch {
		/// <summary>
		/// get the smallest possible point
		/// </summary>
		/// <returns>point with x, y min values</returns>
		Point getMin();
		/// <summary>
		/// get the biggest possible point
		/// </summary>
		/// <returns>point with x, y max values</returns>
		Point getMax();
	}

  /// <summary>
  /// interface for time compensation
  /// </summary>
  public interface ITimeZoneCompensation {
    /// <summary>
    /// add hours
    /// </summary>
    /// <param name="timeDifference">time difference to add in hours</param>
		void AddHours(int timeDifference);
  }

  /// <summary>
  /// timer class with ms resolution
  /// </summary>
  public class TimerClass {
    /// <summary>
    /// start time
    /// </summary>
    private DateTime startTime;

    /// <summary>
    /// ms from start
    /// </summary>
    public int miliseconds {
      get {
        DateTime now = DateTime.Now;
        // There are 10000 ticks per millisecond. Both readings come from the local clock, so a
        // clock or daylight-saving change shifts the result.
        return (int)((now.Ticks - startTime.Ticks)/TimeSpan.TicksPerMillisecond);
      }
    }

    /// <summary>
    /// ticks from start
    /// </summary>
    public long ticks {
      // Ticks are 100-nanosecond units.
      get { return DateTime.Now.Ticks-startTime.Ticks; }
    }

    /// <summary>
    /// default ctor - timer starts
    /// </summary>
    public TimerClass() {
			// The timer runs from construction; start() restarts it from now.
			start();
		}

    /// <summary>
    /// start time
    /// </summary>
    public void start() {
      startTime = DateTime.Now;
    }
  }

  /// <summary>
  /// ToString override of any object
  /// </summary>
  public class ObjectUtility {
    /// <summary>
    /// ToString override of any object
    /// </summary>
    /// <param name="Object">object</param>
    /// <remarks>
    /// ProperierName1=ValueToString1; ProperierName2=ValueToString2;
    /// </remarks>
    /// <returns><![CDATA[ [ClassName ... ] ]]></returns>
    public static string ToString(Object Object) {
      // Only public properties are listed, static ones included. A null argument throws here.
      Type t = Object.GetType();
      StringBuilder sb = new StringBuilder("["+t.Name);
      foreach (System.Reflection.PropertyInfo pinfo in t.GetProperties()) {
        if (pinfo.GetIndexParameters().Length > 0) continue; // indexers have no value of their own
        // A getter that throws ends the whole call.
        Object value = pinfo.GetValue(Object, null);
        string sValue = "null";
        if (value!=null) {
          sValue = value.ToString();
          // Only Environment.NewLine is replaced, which keeps each property on one line.
          sValue = sValue.Replace(Environment.NewLine, "|");
        }
			  // An object of class P with a property A = 1 gives "[P A=1;  ]".
			  sb.AppendFormat(" {0}={1}; ", pinfo.Name, sValue);
      }
    
      
      sb.Append(" ]");
      return sb.ToString();
    }
  }

  /// <summary>
  /// utility for easier access to exception messages (incl. inner exceptions messages)
  /// </summary>
  public class ExceptionUtility {
    /// <summary>
    /// gets all messages
    /// </summary>
    /// <remarks>use for Exception.Message</remarks>
    public static string GetFullMessage(Exception exception) {
      StringBuilder sb = new StringBuilder();
      // Messages run from the outermost exception inward, one per line. A null exception gives an
      // empty string.
      for(; exception!=null; exception = exception.InnerException) {
        sb.Append(exception.Message);
        sb.AppendLine();        
      }
      return sb.ToString();
    }
  }

  /// <summary>
  /// tcp communication for client, uses NetworkStream (no special chars in reply are being processed)
  /// </summary>
  public class TcpCommunication {
    /// <summary>
    /// request a reply from a TCP server - reply must end with null char '\0' (encoding is user defined)
    /// </summary>
    /// <param name="req">request</param>
		/// <param name="address">address to connect to</param>
		/// <param name="port">port</param>
    /// <param name="encoding">encoding</param>
    /// <returns>reply</returns>
    public static string Request(string req, string address, int port, Encoding encoding) {
      string returnStr = null;

      // Connection failures come straight out of here; only write and read errors are wrapped.
      using(TcpClient connection = new TcpClient(address, port)) {
        using(NetworkStream stream = connection.GetStream()) {

          byte[] array = encoding.GetBytes(req);
          const int bufferSize = 80;
          char endOfStream = '\0';

          //
          //write to network stream, in portion
          //
          if (stream.CanWrite) {
            // The request goes out in 80-byte pieces, so 200 bytes are sent as 80, 80 and 40.
            for(int i=0; i<array.GetLength(0); i += bufferSize) {
              try {
                int length = (i+bufferSize < array.GetLength(0)) ? bufferSize : array.GetLength(0)-i;
                stream.Write(array, i, length);
              } catch(Exception e) {
                throw new Exception("error while writing request", e);
              }              
            }
          } 

          //
          //read response, in portion
          //
					int readLength = 0;
					returnStr = string.Empty;
          Decoder decoder = encoding.GetDecoder(); // keeps a character split between two reads
          while(stream.CanRead) {
            try {
              byte[] myReadBuffer = new byte[bufferSize];
              // Read blocks until data arrives; 0 means the server closed the connection.
              readLength = stream.Read(myReadBuffer, 0, bufferSize);
              // The buffer is sized for the most characters 80 bytes can decode to.
              char[] chars = new char[encoding.GetMaxCharCount(bufferSize)];
              returnStr += new string(chars, 0, decoder.GetChars(myReadBuffer, 0, readLength, chars, 0));
              
              //end of stream
							if (readLength <= 0) break;
              // The reply ends at a trailing '\0', which stays in the returned string. A reply
              // that is only "\0" does not stop here and waits for more data or for the close.
              if (returnStr.Length > 1 && returnStr[returnStr.Length-1]==endOfStream) break;
            } catch(Exception e) {
      			  throw new Exception("error while reading response", e);
            }              
          }

          stream.Close();
        }
        connection.Close();
      }

      return returnStr;
    }
  }

  /// <summary>
  /// calculation methods
  /// </summary>
  public enum CalculationMethod {
    /// <summary>
    /// basic computaion without height
    /// </summary>
    Basic,
    /// <summary>
    /// haversine formula
    /// </summary>
    HaversineFormula,
    /// <summary>
    /// Thaddeus Vincenty - computation with height
    /// </summary>
    VincentyFormula,
  }

  /// <summary>
  /// custom string builder
  /// </summary>
  /// <remarks>
  /// syntax: substitute key values with parameters and custom conditions
  /// '~' - specify parameter - [text~parameterName~text|expr:else-expr] 
  /// '[', ']' - specify conditional parameter
  /// '|' - separates condition from results
  /// '==' - equality operator, supported types: string (in ""), keys
  /// ':' - else separator
  /// </remarks>
  /// <example>http://server/api?[radius=="500"|HID:RADIUS~r~]   (gives HID if radius is 500, otherwise RADIUS followed by value of r)</example>
  public class CustomStringBuilder {
		/// <summary>
		/// parse syntax and build custom string
		/// </summary>
    /// <remarks>
		///	syntax: substitute key values with parameters and custom conditions
		/// '~' - specify parameter - [text~parameterName~text|expr:else-expr] 
    /// '[', ']' - specify conditional parameter, every condition must be inside brackets
    /// '|' - separates condition from results
    /// '==' - equality operator, supported types: string (in ""), keys
    /// ':' - else separator
    /// NOTE: return empty string "" in case there is no match for a condition
    /// </remarks>
		/// <example>http://server/api?[radius=="500"|HID:RADIUS~r~]   (gives HID if radius is 500, otherwise RADIUS followed by value of r)</example>
    public static string buildCustomString(System.Collections.Specialized.NameValueCollection nameValue, string syntaxStr) {
      while (proccessNextExpression(nameValue, ref syntaxStr));
      // The loop runs until no ']' is left; a '[' without a matching ']' stays in the result as
      // text.
      return syntaxStr;
    }

    /// <summary>
    /// proccess first rightmost expression and calculate value
    /// </summary>
    /// <returns>true if there is more expressions to evaluate</returns>
    private static bool proccessNextExpression(System.Collections.Specialized.NameValueCollection nameValue, ref string syntax) {
      // The first ']' and the last '[' before it form the innermost pair, so nested brackets are
      // resolved inside-out.
      int endIndex = syntax.IndexOf("]");
      if (endIndex==-1) return false;
      int startIndex = syntax.Substring(0, endIndex).LastIndexOf("[");
      if (startIndex==-1) throw new Exception("Syntax error (check brackets)");

      // The substring starts at '[' and stops before ']'; both replace calls drop any brackets
      // left in it.
      string condExpr = syntax.Substring(startIndex, endIndex-startIndex);
      condExpr = condExpr.Replace("]", "");
      condExpr = condExpr.Replace("[", "");
      if (condExpr.IndexOf("|")==-1) throw new Exception("Syntax error (missing |)");

      // The condition runs up to the first '|'. The first ':' after it starts the else part, so
      // "http:" inside a result splits it. "radius==\"500\"|HID:RADIUS~r~" gives the condition
      // radius=="500", the action HID and the else part RADIUS~r~.
      string expr = condExpr.Substring(0, condExpr.IndexOf("|"));
      string elseExpr = "";
      string actionExpr = condExpr.Substring(condExpr.IndexOf("|")+1);
      if (actionExpr.IndexOf(":")!=-1) {
        elseExpr = actionExpr.Substring(actionExpr.IndexOf(":")+1);
        actionExpr = actionExpr.Substring(0, actionExpr.IndexOf(":"));
      }
      
      // Both branches are filled before evaluation. A "~key~" whose key is absent stays as typed.
      actionExpr = fillValues(nameValue, actionExpr);
      elseExpr = fillValues(nameValue, elseExpr);

      // The result replaces the whole bracketed text, and the next round scans it again, so a
      // filled value holding '[' or ']' is read as syntax.
      if (evaluateExpression(nameValue, expr)) syntax = syntax.Substring(0, startIndex) + actionExpr + syntax.Substring(endIndex+1);
      else syntax = syntax.Substring(0, startIndex) + elseExpr + syntax.Substring(endIndex+1);

      return true;
    }

    /// <summary>
    /// fill values inside of text expression
    /// </summary>
    private static string fillValues(System.Collections.Specialized.NameValueCollection nameValue, string expr) {
      foreach(string key in nameValue.Keys) {
        // A null value removes the placeholder. A key with several values gets them joined by
        // commas.
        expr = expr.Replace("~"+key+"~", nameValue[key]);
      }

      return expr;
    }

    /// <summary>
    /// evaluate expression to boolean value
    /// </summary>
    /// <returns>evaluation result</returns>
    private static bool evaluateExpression(System.Collections.Specialized.NameValueCollection nameValue, string expr) {
      // The text is split at the first "==" only, with no trimming, so spaces belong to the names.
      if (expr.IndexOf("==")!=-1) {
        string name = expr.Substring(0, expr.IndexOf("=="));
        string value = expr.Substring(expr.IndexOf("==")+2);
        // A quoted side is a literal with all its quotes removed; an unquoted side is a key, and a
        // missing key makes the comparison false.
        if (isEnclosed(name, '\"')) name = name.Replace("\"", "");
        else {
          if (nameValue[name]==null) return false;
          name = nameValue[name];
        }
        
        if (isEnclosed(value, '\"')) value = value.Replace("\"", "");
        else {
          if (nameValue[value]==null) return false;
          value = nameValue[value];
        }
        // The comparison is ordinal and case-sensitive.
        return (name==value);     
      }

      //
      //other expressions - evaluation to true when exists value for a key
      //
      if ((nameValue[expr]==null) || (nameValue[expr].Trim().Length<1)) return false;

      // Reached only when the key has a value with at least one non-whitespace character.
      return true;
    }

    /// <summary>
    /// check if text has enclosed char (begins and ends with enclosing char)
    /// </summary>
    private static bool isEnclosed(string text, char enclosingChar) {
      // An empty side, as in "a==", throws here. A lone '"' counts as enclosed.
      if ((text[0]!=enclosingChar)||(text[text.Length-1]!=enclosingChar)) return false;

      return true;
    }
  }
}
