namespace WebLauncher.ViewModels
{
    /// <summary>One saved game account as the accounts list shows it.</summary>
    public class LoginVM
    {
        public string Name { get; set; }

        public string Login { get; set; }

        /// <summary>Whether this is the account the next game start uses.</summary>
        public bool IsSelected { get; set; }
    }
}
