/*
 * Entry flag values; each nonzero value is a distinct power of two, so they can be OR-ed together.
 */
namespace Obnevio.WebAccessMobile.App_Services
{
    public enum Entry_Flag
    {
        ENTRY_FLAG_NO_FLAGS = 0,
        ENTRY_FLAG_INDEXED = 1,
        ENTRY_FLAG_USE_OWN_FILTER = 2,
        ENTRY_FLAG_EDOC = 16,
        ENTRY_FLAG_RECFOLDER = 64,
        ENTRY_FLAG_RECSERIES = 128,
        ENTRY_FLAG_FOLDER = 256
    }
}
