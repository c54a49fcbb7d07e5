/*
 * Writes messages at four severities to an XML trace file through one TraceSource. The constructor
 * sets the source's switch to pass every level. It replaces the default listeners with a single
 * XmlWriterTraceListener on the given file, so entries go only to that file.
 */
using System;
using System.Diagnostics;

namespace VendconnectTestApp
{
    public class Logging
    {
        string _filename;
        TraceSource _traceSource = null;
        XmlWriterTraceListener _xmlTraceListener = null;
        public SourceLevels _logLevel = SourceLevels.Off;

        public Logging(string filename)
        {
            _traceSource = new TraceSource("VendConnectTestAppTraceSource");
            _filename = filename;
            _xmlTraceListener = new XmlWriterTraceListener(_filename);
            // _logLevel is read only here; changing the field later leaves the switch as it is.
            _logLevel = SourceLevels.All;
            _traceSource.Switch = new SourceSwitch("mySwitch", "my switch");
            _traceSource.Switch.Level = _logLevel;
            _xmlTraceListener.TraceOutputOptions = TraceOptions.DateTime | TraceOptions.Timestamp;
            _traceSource.Listeners.Clear();
            _traceSource.Listeners.Add(_xmlTraceListener);
            // These two are properties of the static Trace class, so they are shared by the whole
            // process.
            Trace.AutoFlush = true;
            Trace.IndentSize = 4;
        }

        public void WriteInformation(string s)
        {
            _traceSource.TraceEvent(TraceEventType.Information, 0, s);
        }

        public void WriteWarning(string s)
        {
            _traceSource.TraceEvent(TraceEventType.Warning, 0, s);
        }

        public void WriteError(string s)
        {
            _traceSource.TraceEvent(TraceEventType.Error, 0, s);
        }

        public void WriteCritical(string s)
        {
            _traceSource.TraceEvent(TraceEventType.Critical, 0, s);
        }
    }
}
