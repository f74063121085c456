using System;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// The program's logging interface; every message goes out as Debug, errors as Error.
    /// </summary>
    public interface ILogger
    {
        void Debug(string format, params object[] args);

        void Debug(Exception ex, string format, params object[] args);

        void Error(Exception ex);
    }
}
