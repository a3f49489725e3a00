// Stands in for Obnevio.WebAccess.WebStorage.WebStorageMode (shared web library, not shipped): where
// the web storage keeps its data. InProc is this stand-in's own mode (all in this process); the
// others are the names the parts compare with, none of which this stand-in can serve.
namespace Obnevio.WebAccess.WebStorage
{
    public enum WebStorageMode
    {
        InProc,
        Server,
        IntegratedServer,
        Stateless,
        Cloud,
        Mixed,
        CloudAndOnPremise,
        ConfigurationStorage,
        Sharepoint,
        GCS,
        AsureBlobStorage,
    }
}
