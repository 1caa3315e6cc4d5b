namespace RenmeVia.Services;

/// <summary>
/// Typed HTTP client registered for the Eltrade print server. Receipts go to the Eltrade A3 over
/// its serial port (EltradeDirectFiscalService, which also takes the "PrintServerHttp" mode), so
/// nothing calls the print server yet.
/// </summary>
public sealed class EltradePrintServerService
{
    private readonly HttpClient _httpClient;

    public EltradePrintServerService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }
}
