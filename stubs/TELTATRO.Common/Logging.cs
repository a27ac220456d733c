// Stands in for the maker's common library: the logging members this library calls.
namespace TELTATRO.Common.Logging;

public interface IErrorLogger
{
    void AddToErrorLog(string message);
    void AddToErrorLog(string message, LogMetaData metaData);
    void AddToErrorLog(Exception exception, string message, LogMetaData metaData);
    void AddToSystemLog(string message, LogMetaData metaData);
}

public sealed class LogMetaData
{
    public static readonly LogMetaData None = new();
}
