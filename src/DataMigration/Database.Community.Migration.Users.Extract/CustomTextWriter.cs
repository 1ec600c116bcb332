/*
 * Copies text output to several TextWriter targets at once. Every override of Close, Flush, Write
 * and WriteLine loops over the Writers array and makes the same call, with the same arguments, on
 * each writer in array order. The only state kept is the array itself, so each target receives
 * exactly the sequence of calls made on this writer. The program's entry point pairs the console
 * with a log file, so both get identical progress output.
 */
using System;
using System.IO;
using System.Text;

namespace AlneDex.Database.Community.Migration.Companies.Loading
{
    public class CustomTextWriter : TextWriter
    {
        /// <summary>
        /// Holds the caller's own array, not a copy, so replacing an element afterwards changes
        /// where later output goes. The element order is the order in which the writers receive
        /// each call.
        /// </summary>
        public TextWriter[] Writers { get; private set; }

        public CustomTextWriter(TextWriter[] writers)
        {
            // At least one writer is required because Encoding reads Writers[0]. A null array
            // fails earlier, with NullReferenceException when Length is read.
            if (writers.Length < 1)
            {
                throw new Exception("Invalid TextWriter Array: Length must be greater or equal than 1");
            }

            this.Writers = writers;
        }
        override public Encoding Encoding
        {
            get
            {
                // Only the first writer's encoding is reported, even if later targets encode
                // differently. With {Console.Out, log file}, this is the console's encoding.
                return Writers[0].Encoding;
            }
        }
        /// <summary>
        /// Closes every target, including Console.Out when it is one of them. The console writer
        /// then stays closed for the rest of the process.
        /// </summary>
        override public void Close()
        {
            // If one writer throws, the loop stops and the writers after it are not reached. The
            // same holds for every forwarding loop below.
            foreach (TextWriter tw in Writers)
            {
                tw.Close();
            }
        }
        override public void Flush()
        {
            // A file StreamWriter keeps text in its buffer until it is flushed or closed, so this
            // is what pushes log text to disk mid-run.
            foreach (TextWriter tw in Writers)
            {
                tw.Flush();
            }
        }
        override public void Write(char[] buffer)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(buffer);
            }
        }
        /// <summary>
        /// index and count are passed on unchanged, so the same slice of buffer goes to every
        /// target.
        /// </summary>
        override public void Write(char[] buffer, int index, int count)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(buffer, index, count);
            }
        }
        override public void Write(ulong value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(value);
            }
        }
        override public void Write(bool value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(value);
            }
        }
        override public void Write(char value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(value);
            }
        }
        override public void Write(uint value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(value);
            }
        }
        override public void Write(decimal value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(value);
            }
        }
        override public void Write(string value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(value);
            }
        }
        override public void Write(double value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(value);
            }
        }
        override public void Write(float value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(value);
            }
        }
        override public void Write(int value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(value);
            }
        }
        override public void Write(long value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(value);
            }
        }
        override public void Write(object value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(value);
            }
        }
        /// <summary>
        /// The format string is not expanded here. Each target formats it with its own format
        /// provider, so culture-dependent values such as 3.5 can read differently on writers whose
        /// providers differ.
        /// </summary>
        override public void Write(string format, params object[] arg)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(format, arg);
            }
        }
        override public void Write(string format, object arg0)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(format, arg0);
            }
        }
        override public void Write(string format, object arg0, object arg1)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(format, arg0, arg1);
            }
        }
        override public void Write(string format, object arg0, object arg1, object arg2)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.Write(format, arg0, arg1, arg2);
            }
        }
        /// <summary>
        /// WriteLine overloads are forwarded as WriteLine, so each target appends its own NewLine
        /// string rather than one chosen here.
        /// </summary>
        override public void WriteLine(char[] buffer)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(buffer);
            }
        }
        override public void WriteLine(char[] buffer, int index, int count)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(buffer, index, count);
            }
        }
        override public void WriteLine(ulong value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(value);
            }
        }
        override public void WriteLine(bool value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(value);
            }
        }
        override public void WriteLine(char value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(value);
            }
        }
        override public void WriteLine(uint value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(value);
            }
        }
        override public void WriteLine(decimal value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(value);
            }
        }
        override public void WriteLine(string value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(value);
            }
        }
        /// <summary>
        /// Writes only a line terminator on each target, which gives a blank line.
        /// </summary>
        override public void WriteLine()
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine();
            }
        }
        override public void WriteLine(double value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(value);
            }
        }
        override public void WriteLine(float value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(value);
            }
        }
        override public void WriteLine(int value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(value);
            }
        }
        override public void WriteLine(long value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(value);
            }
        }
        override public void WriteLine(object value)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(value);
            }
        }
        /// <summary>
        /// The same arg array instance is handed to every writer.
        /// </summary>
        override public void WriteLine(string format, params object[] arg)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(format, arg);
            }
        }
        override public void WriteLine(string format, object arg0)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(format, arg0);
            }
        }
        override public void WriteLine(string format, object arg0, object arg1)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(format, arg0, arg1);
            }
        }
        override public void WriteLine(string format, object arg0, object arg1, object arg2)
        {
            foreach (TextWriter tw in Writers)
            {
                tw.WriteLine(format, arg0, arg1, arg2);
            }
        }
    }
}
