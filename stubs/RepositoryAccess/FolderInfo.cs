// Stands in for the repository client library's folder entry (Obnevio.RepositoryAccess.FolderInfo).
namespace Obnevio.RepositoryAccess
{
    public partial class FolderInfo
    {
        public int Id { get; internal set; }
    }
}
