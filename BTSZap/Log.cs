using System;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace BTSZap
{
	/// <summary>
	/// The console logging
	/// </summary>
	static class Log
	{
		/// <summary>
		/// Current indentation level
		/// </summary>
		static int _indent;
		/// <summary>
		/// Identiation value
		/// </summary>
		static int _indentBy = 2;

		/// <summary>
		/// Timer object for continuous output
		/// </summary>
		static Timer tim;

		/// <summary>
		/// Format exception information
		/// </summary>
		/// <param name="indent"></param>
		/// <param name="ex"></param>
		/// <returns></returns>
		static string FormatException(int indent, Exception ex)
        {

            StringBuilder sb = new StringBuilder();
            int initialIndent = indent;
            sb.AppendFormat("{0}Exception raised\n", string.Empty.PadLeft(indent));
            sb.AppendFormat("{0}----------------\n", string.Empty.PadLeft(indent));
            sb.AppendFormat("{0}{1}:{2}\n", string.Empty.PadLeft(indent), ex.GetType().Name, ex.Message);
            sb.AppendFormat("{0} Call stack\n", string.Empty.PadLeft(indent));
            // GetFileLineNumber returns 0 when no debugging symbols are available.
            StackTrace st = new StackTrace(ex);
            foreach (StackFrame sf in st.GetFrames())
            {
                // Each frame is indented one step further than the one before, so the call stack
                // prints as a staircase.
                indent++;
                sb.AppendFormat("{0}{1} line:{2}\n", string.Empty.PadLeft(indent), sf.GetMethod().Name, sf.GetFileLineNumber());
            }
            sb.AppendFormat("{0}----------------\n", string.Empty.PadLeft(initialIndent));
            return sb.ToString();
        }

		/// <summary>
		/// Indentation value
		/// </summary>
        static public int IdentBy { get { return _indentBy; } set { _indentBy = value; } }
		/// <summary>
		/// Indent
		/// </summary>
		static public void Indent() { _indent += IdentBy; }
		/// <summary>
		/// UnIndent
		/// </summary>
        static public void UnIndent() { _indent -= IdentBy; if (_indent < 0) _indent = 0; }
		/// <summary>
		/// Reset Indentation
		/// </summary>
        static public void ResetIdent() { _indent = 0; }


		/// <summary>
		/// Write a warning message
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
        static public void WriteWarning(string format, params object[] args)
        {
            // Levels: 1 shows errors; 2 adds warnings, information and success messages; 3 also
            // shows exceptions. Arguments.Init must have run before any call, or Arguments.Current
            // is null.
            if (Arguments.Current.InfoLevel >= 2)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine(string.Empty.PadLeft(_indent) + string.Format(format, args));
                Console.ResetColor();
            }
        }

		/// <summary>
		/// Write a warning message and close indentation
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		static public void WriteEndWarning(string format, params object[] args)
        {
            WriteWarning(format, args);
            UnIndent();
        }

		/// <summary>
		/// Write error message
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		static public void WriteError(string format, params object[] args)
        {
            if (Arguments.Current.InfoLevel >= 1)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(string.Empty.PadLeft(_indent) + string.Format(format, args));
                Console.ResetColor();
            }
        }
		/// <summary>
		/// Write an exception message
		/// </summary>
		/// <param name="ex"></param>
		static public void WriteException(Exception ex)
		{
			if (Arguments.Current.InfoLevel >= 3)
			{
                // The exception block is printed one indentation step deeper than the current
                // message, then the level is restored.
                Indent();
                
				Console.WriteLine(FormatException(_indent,ex));
                UnIndent();
			}
		}

		/// <summary>
		/// Write information message
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		static public void WriteInformation(string format, params object[] args)
		{
			if (Arguments.Current.InfoLevel >= 2)
				Console.WriteLine(string.Empty.PadLeft(_indent) + string.Format(format, args));
		}

		/// <summary>
		/// Write a sucess message
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		static public void WriteSucess(string format, params object[] args)
		{
			if (Arguments.Current.InfoLevel >= 2)
			{
				Console.ForegroundColor = ConsoleColor.Green;
				Console.WriteLine(string.Empty.PadLeft(_indent) + string.Format(format, args));
				Console.ResetColor();
			}
		}


		/// <summary>
		/// Write a message and open indentation
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		static public void WriteStartInformation(string format, params object[] args)
		{
			// Indent comes before writing, so the opening message is already at the new level, and
			// the matching End call writes at that same level before unindenting.
			Indent();
			WriteInformation(format, args);
		}

		/// <summary>
		/// Write a message and close indentation
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		static public void WriteEndInformation(string format, params object[] args)
		{
			WriteInformation(format, args);
			UnIndent();
		}

		/// <summary>
		/// Write a sucess message and close indentation
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		static public void WriteEndSucess(string format, params object[] args)
		{
			WriteSucess(format, args);
			UnIndent();
		}

		/// <summary>
		/// Write an error message and close indentation
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		static public void WriteEndError(string format, params object[] args)
		{
			WriteError(format, args);
			UnIndent();
		}

		/// <summary>
		/// Write a '.' in the console
		/// </summary>
		/// <param name="state"></param>
		private static void Tick(object state)
		{
			// Dots are not filtered by InfoLevel and may interleave with other console output,
			// since the timer runs on a thread-pool thread.
			Console.Write('.');
		}

		/// <summary>
		/// Serie of dot every seconds for hanging operations monitoring. Don't forgot to StopWait() the timer after
		/// </summary>
		static public void StartWait()
		{
			// The first dot appears after one second, then one more every second until StopWait.
			tim = new Timer(new TimerCallback(Tick), null, new TimeSpan(0, 0, 1), new TimeSpan(0, 0, 1));
		}
		/// <summary>
		/// Stop the timer/time
		/// </summary>
		static public void StopWait()
		{
			// StartWait must have been called first, because tim is null otherwise.
			tim.Dispose();
			tim = null;
			// Ends the line of dots so the next message starts on a fresh line.
			Console.WriteLine();
		}
	}
}
