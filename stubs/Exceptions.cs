// Stand-in for the AutoMate host: the exceptions its plug-in API defines.
using System;

namespace AutoMate.Plugins
{
    /// <summary>
    ///     An error that the host reports as the failure of a task step.
    /// </summary>
    public class AutoMateException : Exception
    {
        public AutoMateException(string message) : base(message)
        {
        }
    }

    /// <summary>
    ///     An error raised by an activity, carrying the activity's error code.
    /// </summary>
    public class ActivityException : AutoMateException
    {
        public ActivityException(Enum error, string message, params object[] args)
            : base(args != null && args.Length > 0 ? string.Format(message, args) : message)
        {
            Error = error;
        }

        /// <summary>The activity's error code.</summary>
        public Enum Error { get; }
    }
}
