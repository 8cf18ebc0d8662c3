// Stand-in for the three string decoders that the analyzers (001), the code fix (002) and the
// diagnostics internals (004) call with byte arrays: StringCipher, PayloadDecryptor and
// SecretDecryptor. No source holds them, and the person this toolkit is built for forbids decoding
// these strings, putting plain text in their place or writing a working decoder. Each method
// therefore ignores its arguments and returns string.Empty, so whatever rests on a hidden string
// (DSOFT107's request classification, the DSOFT107 fix titles and upgrade name, the licence-token
// prefix, the report-format tokens and the default report style) does not work.
namespace MelneLix.Mediator.Diagnostics;

internal static class StringCipher
{
    public static string Decrypt(byte[] data, int index) => string.Empty;
}

internal static class PayloadDecryptor
{
    public static string DecryptVerified(byte[] data, int index) => string.Empty;
}

internal static class SecretDecryptor
{
    public static string DecryptText(byte[] data, int index) => string.Empty;
}
