/*
 * Numeric event codes grouped in blocks of a thousand per area, such as 2000 to 2006 for
 * authoring; AkBaseException casts the chosen value to int and stores it under the EventID data
 * key.
 */
namespace Zenlatro.Interchange.Core.CustomException
{
    public enum ExceptionEventIds
    {
        SharePointGeneral = 1,
        ExplorerGeneral = 1000,
        AuthorGeneral = 2000,
        AuthorFileNotFound = 2001,
        AuthorFileExists = 2002,
        AuthorFileRequiresCheckout = 2003,
        AuthorFileIsCheckedOut = 2004,
        InvalidInput = 2005,
        AuthurFileTypeBlocked = 2006,
        DssGeneral = 3000,
        DssInvalidConfiguration = 3001,
        DssDatabaseException = 3002,
        InvalidIssuerId = 3003,
        AlreadyExistsException = 4000,
        PreRequisiteError = 5000
    }
}
