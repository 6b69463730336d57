namespace CalsaVik.Core;

/// Una riga del registro diagnostico, pronta per la vista.
public readonly record struct LogLine(LogSeverity Severity, string Text);
