using System.Collections.ObjectModel;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Which entries FolderContents lists.
    /// </summary>
    public enum eContentType
    {
        Files,
        Folders,
        Both
    }

    /// <summary>
    /// A store for the content of metadata documents (a project's file, a folder's contents),
    /// addressed by the object's path (SBIP).
    /// </summary>
    public interface IContentService
    {
        void CreateOrUpdateItem(string sbip, string contentPath);
        void DownloadItemToPath(string sbip, string destPath);
        void RenameItem(string sbip, string newName);
        void DeleteItem(string sbip);
        void RenameFolder(string sbip, string newName);
        void DeleteFolder(string sbip);
        ReadOnlyCollection<string> FolderContents(string sbip, eContentType typesToInclude);
    }
}
