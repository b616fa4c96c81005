/*
 * Outcome of a multi-document operation: success, a general error, or the document already open.
 */
namespace Solsarel.Core.Files.MultiDocument
{
    public enum MultiDocumentCode
    {
        Ok,
        Error,
        ErrorAlreadyOpen
    }
}
