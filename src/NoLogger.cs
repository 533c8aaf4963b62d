using System;
using Microsoft.Extensions.Logging;

namespace IxriLia
{
    /// <summary>
    /// The logger XmlSigner uses when its caller gives none: it logs nothing.
    /// </summary>
    internal class NoLogger : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => false;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
        }
    }
}
