/*
 * Collects the Uber Eats store-status reject reasons as string constants, so callers use one fixed
 * upper-case spelling instead of scattered literals. Each constant's value matches its name in
 * upper-case underscore form.
 */
namespace RenmeVia.Services;

/// <summary>Allowlisted Uber Eats store-status reject reasons.</summary>
public static class UberEatsDenyReason
{
    public const string StoreClosed = "STORE_CLOSED";
    public const string PosNotReady = "POS_NOT_READY";
    public const string PosOffline = "POS_OFFLINE";
    public const string ItemAvailability = "ITEM_AVAILABILITY";
    public const string MissingItem = "MISSING_ITEM";
    public const string MissingInfo = "MISSING_INFO";
    public const string Pricing = "PRICING";
    public const string Capacity = "CAPACITY";
    public const string Address = "ADDRESS";
    public const string SpecialInstructions = "SPECIAL_INSTRUCTIONS";
    public const string Other = "OTHER";
}
