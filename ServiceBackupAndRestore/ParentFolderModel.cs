/*
 * Plain data model for a folder. It stores a full path, an optional parent model that links
 * folders into an upward chain, and a numeric creation time, and it derives the display name from
 * the path.
 */
using System.IO;

namespace ServiceBackupAndRestore
{
    public class ParentFolderModel
    {
        private string _folderName;
        private ParentFolderModel _parentFolder;
        private double _createTime;

        public ParentFolderModel()
        {
        }

        public ParentFolderModel(string backupItem)
        {
            FolderPath = backupItem;
        }

        public string FolderPath
        {
            get { return _folderName; }
            set { _folderName = value; }
        }

        public string FolderName
        {
            // Returns the last path segment, e.g. "C:\Backup\abc" gives "abc". A path ending in a
            // separator gives an empty string, and a null path gives null.
            get { return Path.GetFileName(_folderName); }
        }

        public ParentFolderModel ParentFolder
        {
            get { return _parentFolder; }
            set { _parentFolder = value; }
        }

        public double CreateTime
        {
            get { return _createTime; }
            set { _createTime = value; }
        }
    }
}
