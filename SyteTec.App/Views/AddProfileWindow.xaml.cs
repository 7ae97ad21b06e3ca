using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using SyteTec.Core.Encryption;
using SyteTec.Core.Models;

namespace SyteTec.App.Views
{
    /// <summary>
    /// Dialog zum Anlegen oder Bearbeiten eines Laufwerksprofils.
    /// </summary>
    public partial class AddProfileWindow : Window
    {
        /// <summary>
        /// The profile to save; when editing, a copy of the given one with the same Id and
        /// settings.
        /// </summary>
        public Profile NewProfile { get; }

        public AddProfileWindow(Profile? profile = null)
        {
            InitializeComponent();

            // Editing works on a copy, so Cancel leaves the given profile as it was.
            NewProfile = profile == null ? new Profile() : JsonSerializer.Deserialize<Profile>(JsonSerializer.Serialize(profile))!;

            NameBox.Text = NewProfile.Name;
            DriveLetterBox.Text = NewProfile.DriveLetter == '\0' ? string.Empty : NewProfile.DriveLetter.ToString();
            UrlBox.Text = NewProfile.Url;
            ProtocolBox.Text = string.IsNullOrEmpty(NewProfile.Protocol) ? "WebDAV" : NewProfile.Protocol;
            UsernameBox.Text = NewProfile.Username;
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(NameBox.Text) || string.IsNullOrWhiteSpace(UrlBox.Text))
            {
                MessageBox.Show("Bitte geben Sie einen Namen und eine URL ein.", "Laufwerk", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            NewProfile.Name = NameBox.Text.Trim();
            string driveLetter = DriveLetterBox.Text.Trim();
            NewProfile.DriveLetter = driveLetter.Length > 0 ? char.ToUpperInvariant(driveLetter[0]) : '\0';
            NewProfile.Url = UrlBox.Text.Trim();
            NewProfile.Protocol = ProtocolBox.Text.Trim();
            NewProfile.Username = UsernameBox.Text.Trim();

            // An empty password box keeps the stored password.
            if (PasswordBox.Password.Length > 0)
            {
                NewProfile.EncryptedPassword = EncryptionProvider.EncryptDpapi(PasswordBox.Password, DataProtectionScope.LocalMachine);
            }

            DialogResult = true;
        }
    }
}
