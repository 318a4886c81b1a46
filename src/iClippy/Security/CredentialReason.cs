/*
 * Five reasons with no explicit values, numbered 0 to 4 in order.
 */
namespace IClippy;

internal enum CredentialReason { PrivateKey, ProviderKey, JsonWebToken, Assignment, HighEntropy }
