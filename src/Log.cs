/*
 * Formats exceptions and plain messages into timestamped, dash-framed text blocks and writes them
 * to one shared TraceSource named "WMI_UserGroup", whose configured listeners receive the text.
 * Exceptions go out at Error level with the calling method and their inner exception chain, while
 * messages go out at Information level. Each method swallows any failure, so logging never throws
 * to its caller.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace MinoTia.WMI_UserGroup
{
    /// <summary>
    /// Handles logging within the application using TraceSource
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Used by both methods, for Information events as well as Error events.
        /// </summary>
        static TraceSource traceErrors;

        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static Log()
        {
            traceErrors = new TraceSource("WMI_UserGroup");
        }

        /// <summary>
        /// Log raised exceptions through the trace source
        /// </summary>
        public static void LogException(Exception exception)
        {
            try{
                StackTrace st = new StackTrace(true);
                // Frame 0 is LogException itself, so frame 1 is its caller; without debug symbols
                // the file name comes back empty.
                StackFrame sf = st.GetFrame(1);
                MethodBase mb = sf.GetMethod();
                string strMessage = "\n--------OccuringTime:    " + DateTime.Now.ToString() + "   ------------\n";
                strMessage += "File:     " + sf.GetFileName() + "\n";
                strMessage += "Method:   " + mb.ReflectedType.ToString() + "." + mb.Name + "\n";
                
                Exception currentInnerException = exception;
                // Walks outermost first, so a wrapper around an IOException yields two Exception
                // sections; a null argument gives a block with none.
                while(currentInnerException != null){
                    strMessage += "Exception:\n";
                    strMessage += "\t\tType:       " + currentInnerException.GetType().ToString() + "\n";
                    strMessage += "\t\tMessage:    " + currentInnerException.Message + "\n";
                    strMessage += "\t\tStackTrace: " + currentInnerException.StackTrace + "\n";
                    currentInnerException = currentInnerException.InnerException;
                }
                strMessage += "------------------------------------------------------------\n\n";
                traceErrors.TraceEvent(TraceEventType.Error, 0, strMessage);               
            }catch{}
        }

        /// <summary>
        /// Log raised messages through the trace source
        /// </summary>
        public static void LogMessage(string message){
            try{
                string strMessage = "\n--------LogTime:    " + DateTime.Now.ToString() + "   ------------\n";
                strMessage += "\t\tMessage:    " + message + "\n";
                strMessage += "------------------------------------------------------------\n\n";
                traceErrors.TraceEvent(TraceEventType.Information, 0, strMessage);
            }catch{}
        }           
    }
}
