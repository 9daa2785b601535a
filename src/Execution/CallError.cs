namespace SYRENO.Providers.Universal.Execution;

/// <summary>Reports a failed call: the code and description an operator reads, and the document that came back.</summary>
internal delegate TResponse CallError<out TResponse>(string code, string message, string rawContent);
