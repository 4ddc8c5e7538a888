namespace WebLauncher.Bridge
{
    /// <summary>
    /// The folder dialog behind settings/selectFolder, split out so that action is
    /// testable without a dialog.
    /// </summary>
    public interface IFolderPicker
    {
        /// <summary>
        /// Ask the player for a folder; <c>current</c> names where the dialog should
        /// open, which may be empty. Returns the chosen folder, or null or empty for
        /// a cancel.
        /// </summary>
        string PickFolder(string current);
    }
}
