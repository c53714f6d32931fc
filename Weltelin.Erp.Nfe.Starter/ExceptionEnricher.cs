/*
 * Serilog enricher that tags each log event with the machine name as WorkstationName and, for
 * events carrying an exception, adds EscapedException.
 */
namespace Weltelin.ERP.NFE.Starter
{
    using System;
    using Serilog.Core;
    using Serilog.Events;

    public class ExceptionEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            var wnProperty = propertyFactory.CreateProperty("WorkstationName", Environment.MachineName);
            logEvent.AddPropertyIfAbsent(wnProperty);
            if (logEvent.Exception != null)
            {
                // Removing CR and LF puts the full exception text, stack trace included, on one
                // line; AddPropertyIfAbsent keeps any value already present.
                var ceProperty = propertyFactory.CreateProperty("EscapedException", logEvent.Exception.ToString().Replace("\r", string.Empty).Replace("\n", string.Empty));
                logEvent.AddPropertyIfAbsent(ceProperty);
            }
        }
    }
}
