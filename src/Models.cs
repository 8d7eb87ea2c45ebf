/*
 * Immutable records describe a product's licence binding, its version choices, its current, backup
 * and rejected installation state, a requested version and pin, and per-product results, while two
 * exception types carry error text.
 */
namespace DorvoTix;

sealed record Licence(int Schema, string Product, string Device, string LicenceId);
sealed record Choice(string Version, string Digest, bool Pinned);

sealed record Installation(Choice? Current, Choice? Backup, string? Rejected);
/// <summary>
/// Keeps a whole Installation snapshot beside the next Choice; records compare by value, so equal
/// contents count as equal.
/// </summary>
sealed record Transaction(Installation Before, Choice Next);

sealed record Intent(string Version, bool Pin);

sealed record Outcome(
    string Product,
    string Status,
    string? Version = null,
    string? Message = null);

sealed record ProductView(
    string Product,
    string Name,
    bool Activated,
    string? Device,
    string? Version,
    bool Pinned,
    bool Recovering,
    string? PreviousVersion);

sealed class ManagerError(string message) : Exception(message);
/// <summary>
/// The message is fixed, so every instance reads the same.
/// </summary>
sealed class ProductBusy() : Exception("Waiting for the DAW, scanner or helper to release this product.");
