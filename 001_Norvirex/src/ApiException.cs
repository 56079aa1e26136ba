/*
 * An exception carrying a failed call's status, error code and message, plus optional data fields
 * that callers may set; isNetwork is true only when status is zero.
 */
namespace Norvirex;

public sealed class ApiException : Exception
{
    public ApiException(int status, string code, string message) : base(message)
    {
        this.status = status;
        this.code = code;
        this.message = message;
    }
    public int status { get; }
    public string code { get; }
    public string message { get; }
    public string dataBusinessId { get; set; } = "";
    public string dataBusinessName { get; set; } = "";
    public string dataId { get; set; } = "";
    public string dataButton { get; set; } = "";
    public bool isNetwork => status == 0;
    /// <summary>
    /// Returns only the message, leaving out the type name and stack trace that Exception.ToString
    /// would add.
    /// </summary>
    public override string ToString() => message;
}
