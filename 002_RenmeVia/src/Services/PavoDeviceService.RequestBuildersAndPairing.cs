/*
 * Builds the JSON request objects for a Pavo device: restaurant sales, sale cancellations and
 * abandoning a suspended sale. It also runs the device pairing handshake. For a sale, line items
 * become device items, and they are rescaled to the sale total when their rounded sum disagrees
 * with it. Payments are then merged and adjusted so their amounts add up to the resulting gross
 * price. Every request carries a transaction handle with the local time, a sequence of at least 1,
 * and a fingerprint from the POS config or the service options. Pairing sends Pairing first,
 * derives the next sequence from its reply, then sends GetDeviceInfo with that sequence and reads
 * the device details.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Runtime.CompilerServices;
using RenmeVia.Models;

namespace RenmeVia.Services;

public sealed partial class PavoDeviceService
{
    /// <summary>
    /// Produces the sale request from the POS config and sale context. includeMainDocumentType sets
    /// MainDocumentType to 1 or leaves it null. cardPaymentMediator is only passed on to
    /// GetPavoPaymentMediator for non-cash payments.
    /// </summary>
    private PavoRestaurantSaleRequest BuildRestaurantSaleRequest(
        PavoPosConfig pos,
        PavoSaleContext sale,
        int transactionSequence,
        bool includeMainDocumentType,
        int? cardPaymentMediator)
    {
        // Both variables are assigned on every branch below. saleGrossPrice becomes GrossPrice and
        // TotalPrice, and it is also the target that the payment entries are reconciled to.
        PavoSaleItem[] addedSaleItems;
        decimal saleGrossPrice;
        if (sale.Items.Count > 0)
        {
            var saleItems = new List<PavoSaleItem>(sale.Items.Count);
            foreach (var item in sale.Items)
            {
                // Quantity is rounded to 3 decimals and unit price to 2, both with the default
                // to-even rounding. Gross is the rounded product. Example: 0.3333 kg at 45.50
                // gives quantity 0.333, and 0.333 * 45.50 = 15.1515 becomes a gross of 15.15.
                var quantity = decimal.Round(item.Quantity, 3);
                var unitPrice = decimal.Round(item.UnitPrice, 2);
                var grossPrice = decimal.Round(quantity * unitPrice, 2);
                saleItems.Add(new PavoSaleItem
                {
                    Name = item.Name,
                    IsGeneric = false,
                    UnitCode = MapSalesUnitToUnitCode(item.Unit),
                    TaxGroupCode = MapKdvToTaxGroupCode(item.KdvOranPercent),
                    ItemQuantity = quantity,
                    UnitPriceAmount = unitPrice,
                    GrossPriceAmount = grossPrice,
                    TotalPriceAmount = grossPrice,
                    ReservedText = string.Empty,
                    StockReference = string.Empty,
                    Barcode = string.Empty
                });
            }

            // When the rounded lines miss sale.TotalAmount by more than 0.009, the items are
            // rebuilt below so they add up to the total exactly. Otherwise the line sum itself is
            // used as the gross price.
            var calculatedLinesTotal = saleItems.Sum(i => i.GrossPriceAmount);
            if (Math.Abs(calculatedLinesTotal - sale.TotalAmount) > 0.009m)
            {
                // Every item but the last gets TotalAmount times its share of the line sum,
                // rounded away from zero to 2 decimals. The last item takes whatever remains, so
                // the items sum to TotalAmount exactly. Example: three lines of 1.00 with a total
                // of 10.00 get 3.33, 3.33 and finally 10.00 - 6.66 = 3.34.
                saleGrossPrice = sale.TotalAmount;
                var adjustedItems = new List<PavoSaleItem>(saleItems.Count);
                var remainingAmount = sale.TotalAmount;
                for (var i = 0; i < saleItems.Count; i++)
                {
                    var source = saleItems[i];
                    var allocatedAmount = i == saleItems.Count - 1
                        ? remainingAmount
                        : decimal.Round(
                            sale.TotalAmount * source.GrossPriceAmount / calculatedLinesTotal,
                            2,
                            MidpointRounding.AwayFromZero);
                    remainingAmount -= allocatedAmount;
                    // Rebuilt items are flattened to quantity 1 with unit C62 and the allocated
                    // amount as price, so any other quantity is moved into the name, for example
                    // "Tea x2" or "Cheese x0.35 kg". Index i matches sale.Items because saleItems
                    // was filled one entry per item, in order. The tax group is kept.
                    var itemName = source.Name;
                    if (source.ItemQuantity != 1m)
                    {
                        var saleUnit = i < sale.Items.Count ? sale.Items[i].Unit : null;
                        itemName = $"{itemName} {FormatItemQuantitySuffix(source.ItemQuantity, saleUnit)}";
                    }
                    adjustedItems.Add(new PavoSaleItem
                    {
                        Name = itemName,
                        IsGeneric = false,
                        UnitCode = "C62",
                        TaxGroupCode = source.TaxGroupCode,
                        ItemQuantity = 1m,
                        UnitPriceAmount = allocatedAmount,
                        GrossPriceAmount = allocatedAmount,
                        TotalPriceAmount = allocatedAmount,
                        ReservedText = string.Empty,
                        StockReference = string.Empty,
                        Barcode = string.Empty
                    });
                }

                addedSaleItems = adjustedItems.ToArray();
            }
            else
            {
                saleGrossPrice = calculatedLinesTotal;
                addedSaleItems = saleItems.ToArray();
            }
        }
        else
        {
            // With no line items, the sale is sent as one generic KDV10 item for the whole total.
            // It is named with the plain payment label, or with the table-specific label when a
            // table number exists.
            saleGrossPrice = sale.TotalAmount;
            var paymentLabel = string.IsNullOrWhiteSpace(sale.TableNo)
                ? sale.Labels.Payment
                : sale.Labels.PaymentForTableNo(sale.TableNo);
            addedSaleItems =
            [
                new PavoSaleItem
                {
                    Name = paymentLabel,
                    IsGeneric = true,
                    UnitCode = "C62",
                    TaxGroupCode = "KDV10",
                    ItemQuantity = 1m,
                    UnitPriceAmount = sale.TotalAmount,
                    GrossPriceAmount = sale.TotalAmount,
                    TotalPriceAmount = sale.TotalAmount,
                    ReservedText = string.Empty,
                    StockReference = string.Empty,
                    Barcode = string.Empty
                }
            ];
        }

        // Each payment is rounded to 2 decimals, and zero or negative amounts are skipped. All
        // cash is summed into a single entry with mediator 1, inserted at the front. Each non-cash
        // payment keeps its own entry, and all entries use TRY at rate 1.
        var paymentInformations = new List<PavoPaymentInformation>();
        var cashPaymentAmount = 0m;
        foreach (var payment in sale.Payments)
        {
            var roundedAmount = decimal.Round(payment.Amount, 2);
            if (roundedAmount <= 0m)
            {
                continue;
            }

            if (payment.IsCash)
            {
                cashPaymentAmount += roundedAmount;
                continue;
            }

            paymentInformations.Add(new PavoPaymentInformation
            {
                Mediator = GetPavoPaymentMediator(payment, cardPaymentMediator),
                Amount = roundedAmount,
                CurrencyCode = "TRY",
                ExchangeRate = 1m
            });
        }

        if (cashPaymentAmount > 0m)
        {
            paymentInformations.Insert(0, new PavoPaymentInformation
            {
                Mediator = 1,
                Amount = decimal.Round(cashPaymentAmount, 2),
                CurrencyCode = "TRY",
                ExchangeRate = 1m
            });
        }

        // Any gap between the gross price and the payment sum is added to the last entry, which is
        // the last non-cash payment when there is one. Example: gross 100.00 with cash 40.00 and
        // card 59.99 leaves 0.01, so the card becomes 60.00. If every payment was skipped, the
        // list stays empty and nothing is adjusted.
        var paymentInformationsSum = paymentInformations.Sum(p => p.Amount);
        var paymentRemainder = decimal.Round(saleGrossPrice - paymentInformationsSum, 2);
        if (paymentRemainder != 0m && paymentInformations.Count > 0)
        {
            var lastPayment = paymentInformations[^1];
            paymentInformations[^1] = new PavoPaymentInformation
            {
                Mediator = lastPayment.Mediator,
                Amount = decimal.Round(lastPayment.Amount + paymentRemainder, 2),
                CurrencyCode = lastPayment.CurrencyCode,
                ExchangeRate = lastPayment.ExchangeRate
            };
        }

        // For a sale with a card payment, mediator 1 is allowed in addition to every positive
        // mediator in the entries. That sale also gets the suspended card-flow options set further
        // below; otherwise those options stay null. Distinct drops repeats, and an empty list is
        // sent as null.
        var suspendedCardFlow = sale.HasCardPayment;
        var allowedMediators = paymentInformations
            .Select(payment => payment.Mediator)
            .Where(mediator => mediator > 0)
            .ToList();

        if (suspendedCardFlow)
        {
            allowedMediators.Add(1);
        }

        var allowedMediatorList = allowedMediators
            .Distinct()
            .Select(mediator => new PavoAllowedPaymentMediator { Mediator = mediator })
            .ToArray();
        // A left-aligned table line is printed at the bottom of the receipt only when a table
        // number is present.
        var bottomPrintableItems = string.IsNullOrWhiteSpace(sale.TableNo)
            ? null
            : new[]
            {
                new PavoPrintableItem
                {
                    Type = "dText",
                    Text = $"{sale.Labels.Table}: {sale.TableNo}",
                    Alignment = "left"
                    , FontSize = 2
                }
            };

        // AdisyonName is the table label plus table number, or PaymentId when there is no table.
        // The open time uses the same invariant six-fraction-digit format as the handle's
        // TransactionDate.
        var request = new PavoRestaurantSaleRequest
        {
            TransactionHandle = BuildTransactionHandle(pos.SerialNumber, transactionSequence, pos.Fingerprint),
            Sale = new PavoRestaurantSalePayload
            {
                AdisyonName = string.IsNullOrWhiteSpace(sale.TableNo) ? sale.PaymentId : $"{sale.Labels.Table} {sale.TableNo}",
                AdisyonTableName = sale.TableNo,
                AdisyonStaffName = sale.Labels.Cashier,
                AdisyonOpenTime = sale.OpenTime.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff", CultureInfo.InvariantCulture),
                RefererApp = _options.RefererApp,
                RefererAppVersion = _options.RefererAppVersion,
                OrderNo = sale.PaymentId,
                MainDocumentType = includeMainDocumentType ? 1 : null,
                GrossPrice = saleGrossPrice,
                TotalPrice = saleGrossPrice,
                CurrencyCode = "TRY",
                ExchangeRate = 1m,
                SendPhoneNotification = false,
                SendEMailNotification = false,
                NotificationPhone = string.Empty,
                NotificationEMail = string.Empty,
                SendResponseBeforePrint = false,
                ShowCreditCardMenu = false,
                SkipAmountCash = true,
                CancelPaymentLater = suspendedCardFlow ? true : null,
                EnableAllTerminalsOnRetry = suspendedCardFlow ? false : null,
                AllowDismissCardRead = suspendedCardFlow ? false : null,
                CardReadTimeout = suspendedCardFlow ? 60 : null,
                TryAgainOnPaymentFailure = suspendedCardFlow ? true : null,
                ReferOtherMediatorsToRetryPayment = suspendedCardFlow ? true : null,
                ContinuePaymentWithCardInserted = suspendedCardFlow ? true : null,
                CustomerParty = BuildCustomerParty(sale.InvoiceCustomer),
                AddedSaleItems = addedSaleItems,
                PaymentInformations = paymentInformations.ToArray(),
                AllowedPaymentMediators = allowedMediatorList.Length == 0 ? null : allowedMediatorList,
                ReceiptInformation = new PavoReceiptInformation
                {
                    ReceiptImageEnabled = false,
                    ReceiptWidth = sale.ReceiptWidth,
                    PrintCustomerReceipt = true,
                    PrintCustomerReceiptCopy = false,
                    PrintMerchantReceipt = true,
                    EnableExchangeRateField = false
                },
                BottomPrintableItems = bottomPrintableItems
            }
        };

        return request;
    }

    /// <summary>
    /// Returns null, meaning no invoice customer, when the customer, company name or tax number is
    /// blank. The tax number keeps only its digits, so "123-456 7890" becomes "1234567890". Type 1
    /// needs exactly 11 digits, a first name and a family name. Type 2 needs exactly 10 digits and
    /// a tax office. Country, city and district are required for both types, and any breach throws
    /// InvalidOperationException.
    /// </summary>
    private static PavoCustomerParty? BuildCustomerParty(InvoiceCustomerInfo? invoiceCustomer)
    {
        if (invoiceCustomer == null ||
            string.IsNullOrWhiteSpace(invoiceCustomer.CompanyName) ||
            string.IsNullOrWhiteSpace(invoiceCustomer.TaxNumber))
        {
            return null;
        }

        var normalizedTaxNumber = new string(invoiceCustomer.TaxNumber.Where(char.IsDigit).ToArray());
        var customerType = ResolvePavoCustomerType(invoiceCustomer, normalizedTaxNumber);
        if (customerType == 1 && normalizedTaxNumber.Length != 11)
        {
            throw new InvalidOperationException("Sahis/Gercek kisi faturasi icin TCKN 11 haneli sayisal olmalidir.");
        }

        if (customerType == 2 && normalizedTaxNumber.Length != 10)
        {
            throw new InvalidOperationException("Tuzel kisi faturasi icin VKN 10 haneli sayisal olmalidir.");
        }

        if (customerType == 2 && string.IsNullOrWhiteSpace(invoiceCustomer.TaxOffice))
        {
            throw new InvalidOperationException("Tuzel kisi faturasi icin vergi dairesi kodu zorunludur.");
        }

        if (string.IsNullOrWhiteSpace(invoiceCustomer.Country) ||
            string.IsNullOrWhiteSpace(invoiceCustomer.City) ||
            string.IsNullOrWhiteSpace(invoiceCustomer.District))
        {
            throw new InvalidOperationException("Fatura icin ulke, il ve ilce zorunludur.");
        }

        // For type 1, the company name field holds the person's full name and is split into first
        // and family names. For type 2, the names stay empty and the company name and tax office
        // are sent instead.
        var isIndividual = customerType == 1;
        var (firstName, familyName) = isIndividual
            ? SplitCustomerName(invoiceCustomer.CompanyName)
            : (string.Empty, string.Empty);

        if (isIndividual && (string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(familyName)))
        {
            throw new InvalidOperationException("Sahis/Gercek kisi faturasi icin ad ve soyad zorunludur.");
        }

        return new PavoCustomerParty
        {
            CustomerType = customerType,
            FirstName = firstName,
            MiddleName = string.Empty,
            FamilyName = familyName,
            CompanyName = isIndividual ? string.Empty : invoiceCustomer.CompanyName,
            TaxOfficeCode = isIndividual ? string.Empty : invoiceCustomer.TaxOffice,
            TaxNumber = normalizedTaxNumber,
            Phone = invoiceCustomer.Phone,
            EMail = invoiceCustomer.EMail,
            Country = string.IsNullOrWhiteSpace(invoiceCustomer.Country) ? "Turkiye" : invoiceCustomer.Country,
            City = invoiceCustomer.City,
            District = invoiceCustomer.District,
            Neighborhood = string.Empty,
            Address = invoiceCustomer.Address
        };
    }

    /// <summary>
    /// Matches the trimmed, lower-cased customer type against fixed words and digits.
    /// </summary>
    private static int ResolvePavoCustomerType(InvoiceCustomerInfo invoiceCustomer, string normalizedTaxNumber)
    {
        var rawCustomerType = (invoiceCustomer.CustomerType ?? string.Empty).Trim().ToLowerInvariant();
        if (rawCustomerType is "individual" or "real" or "sahis" or "gercek" or "1")
        {
            return 1;
        }

        if (rawCustomerType is "legal" or "corporate" or "tuzel" or "2")
        {
            return 2;
        }

        // Bos veya bilinmeyen tipte TCKN->sahis, VKN->tuzel infer edilir.
        return normalizedTaxNumber.Length == 11 ? 1 : 2;
    }

    /// <summary>
    /// Splits on spaces, ignoring empty pieces. The last word is the family name and everything
    /// before it is the first name, so "A B C" gives ("A B", "C"). A single word fills both parts,
    /// so the caller's blank check passes. An empty input returns two empty strings, which the
    /// caller rejects.
    /// </summary>
    private static (string FirstName, string FamilyName) SplitCustomerName(string fullName)
    {
        var value = (fullName ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return (string.Empty, string.Empty);
        }

        var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 1)
        {
            return (parts[0], parts[0]);
        }

        return (string.Join(' ', parts[..^1]), parts[^1]);
    }

    /// <summary>
    /// A cancel needs at least one identifier: OrderNo, SaleNumber or SaleId. Blank strings are
    /// sent as null. The receipt width comes from NormalizeReceiptWidth applied to the POS setting,
    /// not from the stored sale.
    /// </summary>
    private PavoCancelSaleRequest BuildCancelSaleRequest(
        PavoPosConfig pos,
        PersistedPavoSale sale,
        int transactionSequence)
    {
        if (string.IsNullOrWhiteSpace(sale.OrderNo) && string.IsNullOrWhiteSpace(sale.SaleNumber) && sale.SaleId == null)
        {
            throw new InvalidOperationException("Pavo iptali icin OrderNo, SaleNumber veya Id alanlarindan en az biri bulunmalidir.");
        }

        return new PavoCancelSaleRequest
        {
            TransactionHandle = BuildTransactionHandle(pos.SerialNumber, transactionSequence, pos.Fingerprint),
            Sale = new PavoCancelSalePayload
            {
                OrderNo = string.IsNullOrWhiteSpace(sale.OrderNo) ? null : sale.OrderNo,
                SaleNumber = string.IsNullOrWhiteSpace(sale.SaleNumber) ? null : sale.SaleNumber,
                Id = sale.SaleId,
                ReceiptInformation = new PavoReceiptInformation
                {
                    ReceiptImageEnabled = false,
                    ReceiptWidth = NormalizeReceiptWidth(pos.ReceiptWidth),
                    PrintCustomerReceipt = true,
                    PrintCustomerReceiptCopy = false,
                    PrintMerchantReceipt = true,
                    EnableExchangeRateField = false
                }
            }
        };
    }

    /// <summary>
    /// Uses the same identifier rule and payload as a cancel. It additionally sends the referer app
    /// name and version, and sets IsVoid to true.
    /// </summary>
    private PavoCancelSaleRequest BuildAbandonSuspendedSaleRequest(
        PavoPosConfig pos,
        PersistedPavoSale sale,
        int transactionSequence)
    {
        if (string.IsNullOrWhiteSpace(sale.OrderNo) && string.IsNullOrWhiteSpace(sale.SaleNumber) && sale.SaleId == null)
        {
            throw new InvalidOperationException("Pavo askidaki satis vazgecme islemi icin OrderNo, SaleNumber veya Id alanlarindan en az biri bulunmalidir.");
        }

        return new PavoCancelSaleRequest
        {
            TransactionHandle = BuildTransactionHandle(pos.SerialNumber, transactionSequence, pos.Fingerprint),
            Sale = new PavoCancelSalePayload
            {
                OrderNo = string.IsNullOrWhiteSpace(sale.OrderNo) ? null : sale.OrderNo,
                SaleNumber = string.IsNullOrWhiteSpace(sale.SaleNumber) ? null : sale.SaleNumber,
                Id = sale.SaleId,
                RefererApp = _options.RefererApp,
                RefererAppVersion = _options.RefererAppVersion,
                IsVoid = true,
                ReceiptInformation = new PavoReceiptInformation
                {
                    ReceiptImageEnabled = false,
                    ReceiptWidth = NormalizeReceiptWidth(pos.ReceiptWidth),
                    PrintCustomerReceipt = true,
                    PrintCustomerReceiptCopy = false,
                    PrintMerchantReceipt = true,
                    EnableExchangeRateField = false
                }
            }
        };
    }

    /// <summary>
    /// The percent is rounded to the nearest integer with to-even rounding, so 9.6 becomes 10 and
    /// 19.5 becomes 20. Only 10 and 20 are mapped explicitly, and every other rate, such as 1 or 8,
    /// also falls to KDV10.
    /// </summary>
    private static string MapKdvToTaxGroupCode(decimal kdvOranPercent)
    {
        var roundedPercent = Math.Round(kdvOranPercent);
        return roundedPercent switch
        {
            10m => "KDV10",
            20m => "KDV20",
            _ => "KDV10"
        };
    }

    /// <summary>
    /// Only a unit that normalizes to "Kg" becomes KGM. Every other unit, including null, becomes
    /// C62.
    /// </summary>
    private static string MapSalesUnitToUnitCode(string? unit)
    {
        var normalized = SatisBirimi.Normalize(unit);
        return normalized == "Kg" ? "KGM" : "C62";
    }

    /// <summary>
    /// The quantity is written with up to three decimals, trailing zeros dropped and a dot
    /// separator, so 1.500 kg gives "x1.5 kg". "Dakika" units get "dk", and all other units get no
    /// unit text.
    /// </summary>
    private static string FormatItemQuantitySuffix(decimal quantity, string? unit)
    {
        var quantityText = quantity.ToString("0.###", CultureInfo.InvariantCulture);
        var normalizedUnit = SatisBirimi.Normalize(unit);
        if (normalizedUnit == "Kg")
        {
            return $"x{quantityText} kg";
        }

        if (normalizedUnit == "Dakika")
        {
            return $"x{quantityText} dk";
        }

        return $"x{quantityText}";
    }

    /// <summary>
    /// TransactionDate uses the local clock. A sequence below 1 is sent as 1. Pairing calls pass no
    /// fingerprint, so their handle always uses the fingerprint from the service options.
    /// </summary>
    private PavoTransactionHandle BuildTransactionHandle(string serialNumber, int transactionSequence, string? fingerprint = null)
    {
        return new PavoTransactionHandle
        {
            SerialNumber = serialNumber,
            TransactionDate = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff", CultureInfo.InvariantCulture),
            TransactionSequence = transactionSequence < 1 ? 1 : transactionSequence,
            Fingerprint = ResolveFingerprint(fingerprint)
        };
    }

    /// <summary>
    /// Uses the trimmed POS fingerprint when it is non-empty, and otherwise falls back to the
    /// options value.
    /// </summary>
    private string ResolveFingerprint(string? posFingerprint)
    {
        var posValue = posFingerprint?.Trim();
        if (!string.IsNullOrEmpty(posValue))
        {
            return posValue;
        }

        return _options.Fingerprint;
    }

    /// <summary>
    /// Parses the endpoint text, and a positive port overrides the parsed one. The serial number is
    /// trimmed and the sequence is clamped to at least 1. GetDeviceInfo runs only after Pairing
    /// succeeds, using the sequence Pairing returns. Exceptions from either call are not caught
    /// here.
    /// </summary>
    public async Task<PavoDevicePairingResult> PairDeviceAsync(
        string endpointValue,
        int? port,
        string serialNumber,
        int sequence,
        CancellationToken cancellationToken)
    {
        var endpoint = ParseEndpoint(endpointValue ?? string.Empty);
        if (port.HasValue && port.Value > 0)
        {
            endpoint = endpoint with { Port = port.Value };
        }

        var normalizedSerial = (serialNumber ?? string.Empty).Trim();
        var effectiveSequence = sequence < 1 ? 1 : sequence;
        var nextSequence = await SendPairingAsync(endpoint, normalizedSerial, effectiveSequence, cancellationToken);
        return await SendGetDeviceInfoAsync(endpoint, normalizedSerial, nextSequence, cancellationToken);
    }

    /// <summary>
    /// Logs the request and response JSON. A non-success HTTP status throws with the built HTTP
    /// error. The response sequence is read before the HasError check, so that error messages can
    /// include the suggested sequence.
    /// </summary>
    private async Task<int> SendPairingAsync(PavoEndpoint endpoint, string serialNumber, int transactionSequence, CancellationToken cancellationToken)
    {
        var request = new PavoPairingRequest
        {
            TransactionHandle = BuildTransactionHandle(serialNumber, transactionSequence)
        };

        var requestJson = JsonSerializer.Serialize(request, JsonOptions);
        var url = BuildEndpointUri(endpoint, "Pairing");
        using var requestMessage = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(requestJson, System.Text.Encoding.UTF8, "application/json")
        };

        _logger.LogInformation("Pavo Pairing request to {RequestUri}: {RequestJson}", url, requestJson);
        using var response = await _httpClient.SendAsync(requestMessage, cancellationToken);
        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
        _logger.LogInformation("Pavo Pairing response: {ResponseJson}", responseJson);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(BuildHttpError(response.StatusCode, responseJson));
        }

        // JsonDocument.Parse throws when a success response body is not valid JSON.
        using var document = JsonDocument.Parse(responseJson);
        var root = document.RootElement;
        var responseSequence = TryReadResponseTransactionSequence(root);
        if (ReadBool(root, "HasError"))
        {
            var errorCode = ReadNullableInt(root, "ErrorCode");
            var message = AppendSuggestedTransactionSequence(ReadString(root, "Message"), responseSequence);
            throw new InvalidOperationException(errorCode.HasValue
                ? $"Pavo eslestirme hatasi ({errorCode.Value}): {message}"
                : $"Pavo eslestirme hatasi: {message}");
        }

        // Returns the larger of the device's sequence and the one sent, plus 1. Example: sent 5
        // and device reports 12 gives 13; sent 5 and device reports 3 gives 6.
        var suggestedSequence = responseSequence.HasValue && responseSequence.Value > transactionSequence
            ? responseSequence.Value
            : transactionSequence;
        return suggestedSequence + 1;
    }

    /// <summary>
    /// Uses the same HTTP and HasError handling as pairing. The result fields come from the Data
    /// object's camel-case keys: serialNumber, fingerPrint, networkStatus and listTerminals.
    /// </summary>
    private async Task<PavoDevicePairingResult> SendGetDeviceInfoAsync(PavoEndpoint endpoint, string serialNumber, int transactionSequence, CancellationToken cancellationToken)
    {
        var request = new PavoGetDeviceInfoRequest
        {
            TransactionHandle = BuildTransactionHandle(serialNumber, transactionSequence)
        };

        var requestJson = JsonSerializer.Serialize(request, JsonOptions);
        var url = BuildEndpointUri(endpoint, "GetDeviceInfo");
        using var requestMessage = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(requestJson, System.Text.Encoding.UTF8, "application/json")
        };

        _logger.LogInformation("Pavo GetDeviceInfo request to {RequestUri}: {RequestJson}", url, requestJson);
        using var response = await _httpClient.SendAsync(requestMessage, cancellationToken);
        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
        _logger.LogInformation("Pavo GetDeviceInfo response: {ResponseJson}", responseJson);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(BuildHttpError(response.StatusCode, responseJson));
        }

        using var document = JsonDocument.Parse(responseJson);
        var root = document.RootElement;
        if (ReadBool(root, "HasError"))
        {
            var errorCode = ReadNullableInt(root, "ErrorCode");
            var message = AppendSuggestedTransactionSequence(ReadString(root, "Message"), TryReadResponseTransactionSequence(root));
            throw new InvalidOperationException(errorCode.HasValue
                ? $"Pavo cihaz bilgisi hatasi ({errorCode.Value}): {message}"
                : $"Pavo cihaz bilgisi hatasi: {message}");
        }

        string? deviceSerialNumber = null;
        string? fingerprint = null;
        bool? networkStatus = null;
        var terminalCount = 0;

        // Without a Data object, the result has null texts, null network status and a terminal
        // count of 0. Only the number of terminal entries is kept, not their contents.
        if (root.TryGetProperty("Data", out var dataElement) && dataElement.ValueKind == JsonValueKind.Object)
        {
            deviceSerialNumber = NormalizeOptionalText(ReadString(dataElement, "serialNumber"));
            fingerprint = NormalizeOptionalText(ReadString(dataElement, "fingerPrint"));
            networkStatus = ReadNullableBool(dataElement, "networkStatus");

            if (dataElement.TryGetProperty("listTerminals", out var terminalsElement) &&
                terminalsElement.ValueKind == JsonValueKind.Array)
            {
                terminalCount = terminalsElement.GetArrayLength();
            }
        }

        return new PavoDevicePairingResult(deviceSerialNumber, fingerprint, networkStatus, terminalCount);
    }

    /// <summary>
    /// Trims the value and turns null, empty or whitespace-only text into null.
    /// </summary>
    private static string? NormalizeOptionalText(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrEmpty(normalized) ? null : normalized;
    }
}
