/*
 * Contract for reading tag definitions and for creating, editing, duplicating, reading and
 * deleting tags.
 */
using Obnevio.RepositoryAccess;

namespace Obnevio.WebAccessMobileCommon.Interfaces
{
    /// <summary>
    /// <para> Interface for the Tag </para>
    /// </summary>
    public interface ITag
    {
        TagDefinition[] GetAllTagDefinitions();
        void EditTag(WebTag tag);
        TagInfo CreateTag(WebTag tag);
        void DuplicateTags(int[] ids);
        WebTag GetTagById(int id);
        /// <summary>
        /// Tag ids are strings here and in DeleteTags, but ints elsewhere.
        /// </summary>
        AccessControlTrusee[] GetAssignedTrustees(string tagId);
        void DeleteTags(string[] ids);
    }
}
