/*
 * Holds the product name as one shared compile-time constant.
 */
namespace ServerDiagnostics
{
    internal static class Branding
    {
        public const string ProductName = "IXNOLIO Mobile Authentication";
    }
}
