namespace RenmeVia.Models
{
    /// <summary>
    /// A plain message body, serialised as { "message": ... }.
    /// </summary>
    public sealed record ApiMessage(string message);
}
