/*
 * Forwards the shared logging calls to Android's system log, each level to the matching Log
 * method, under the caller's tag.
 */
using System;
using Android.Util;

[assembly: Xamarin.Forms.Dependency(typeof(Seagull.Mobile.PrintPortal.Droid.AndroidLogging))]

namespace Seagull.Mobile.PrintPortal.Droid
{
    /// <summary>
    /// Android specific logging
    /// </summary>
    public class AndroidLogging : ILogging
    {
        public void Error(string logName, string error)
        {
            Log.Error(logName, error);
        }

        public void Exception(string logName, Exception ex)
        {
            // ToString is logged instead of Message, so the exception type and stack trace are
            // kept.
            Log.Error(logName, ex.ToString());
        }

        public void Info(string logName, string message)
        {
            Log.Info(logName, message);
        }

        public void Warning(string logName, string warning)
        {
            Log.Warn(logName, warning);
        }
    }
}
