namespace SOLNOTEC.Support
{
    /// <summary>
    /// One observed change, carried as plain settable fields. The old path and name fields belong
    /// to a rename.
    /// </summary>
    public class SOLNOTECFileEvent
    {
        private SOLNOTECFileChange _change;
        private string _fullPath;
        private string _relativePath;
        private string _folder;
        private string _name;
        private bool _isDirectory;
        private string _oldFullPath;
        private string _oldRelativePath;
        private string _oldName;
        /// <summary>One change to a watched file.</summary>
        public SOLNOTECFileEvent() { }
        /// <summary>The change that occurred.</summary>
        public SOLNOTECFileChange change { get { return _change; } set { _change = value; } }
        /// <summary>The file on disk. Open and read this one.</summary>
        public string fullPath { get { return _fullPath; } set { _fullPath = value; } }
        /// <summary>The path beneath the directory being watched.</summary>
        public string relativePath { get { return _relativePath; } set { _relativePath = value; } }
        /// <summary>The directory the file is directly in, relative the same way.</summary>
        public string folder { get { return _folder; } set { _folder = value; } }
        /// <summary>The file's own name.</summary>
        public string name { get { return _name; } set { _name = value; } }
        /// <summary>True when it was a directory.</summary>
        public bool isDirectory { get { return _isDirectory; } set { _isDirectory = value; } }
        /// <summary>The file's full path before a rename.</summary>
        public string oldFullPath { get { return _oldFullPath; } set { _oldFullPath = value; } }
        /// <summary>The file's relative path before a rename.</summary>
        public string oldRelativePath { get { return _oldRelativePath; } set { _oldRelativePath = value; } }
        /// <summary>The file's own name before a rename.</summary>
        public string oldName { get { return _oldName; } set { _oldName = value; } }
        /// <summary>The change and its relative path, the old path first for a rename.</summary>
        public override string ToString()
        {
            // Only a rename shows both paths, as in "Renamed: a/x.txt => a/y.txt". Any other
            // change prints its name and relativePath, and the old fields are not used.
            if (change != SOLNOTECFileChange.Renamed) return string.Format("{0}: {1}", change, relativePath);
            return string.Format("{0}: {1} => {2}", change, oldRelativePath, relativePath);
        }
    }
}
