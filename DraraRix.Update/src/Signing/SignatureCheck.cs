/*
 * Lists the outcomes a signature check can return, Valid first.
 */
namespace DraraRix.Update.Signing;

public enum SignatureCheck
{
    Valid,
    Missing,
    Malformed,
    NoTrustedKey,
    UnknownKey,
    Invalid,
}
