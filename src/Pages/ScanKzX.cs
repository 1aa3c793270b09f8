/*
 * Adds nothing to Scan; it asks the scanner when shown and reports through ScanResultEvent.
 */
namespace SelroRo.Pages
{
    public class ScanKzX : Scan
    {
    }
}
