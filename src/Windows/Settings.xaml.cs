using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeltaVex.Helpers;
using Microsoft.Win32;

namespace MeltaVex.Windows
{
    /// <summary>
    /// Interaction logic for Settings.xaml: the save and install folders, the theme and the
    /// language, stored under StringHelper.InstallerRegistryKey where MainWindow reads them at
    /// start.
    /// </summary>
    public partial class Settings : Window
    {
        private MainWindow Main { get; set; }

        /// <summary>
        /// The theme the window opened with; it is put back unless Save is pressed.
        /// </summary>
        private Theme OriginalTheme { get; set; }

        /// <summary>
        /// The two-letter code of the language in use; a different choice on Save restarts the
        /// application.
        /// </summary>
        private string OriginalLanguage { get; set; }

        private bool saved;

        public Settings(MainWindow main)
        {
            InitializeComponent();
            Main = main;
            OriginalTheme = main.AppTheme;
            OriginalLanguage = MainWindow.AppLanguage.CultureInfo.TwoLetterISOLanguageName;

            SaveLocationTextBox.Text = StringHelper.SaveLocation;
            InstallLocationTextBox.Text = StringHelper.InstallLocation;
            // Item order: Light, Dark and English ("en"), Japanese ("ja").
            ThemeComboBox.SelectedIndex = OriginalTheme == Theme.LightTheme ? 0 : 1;
            LanguageComboBox.SelectedIndex = OriginalLanguage == "ja" ? 1 : 0;
        }

        private Theme SelectedTheme
        {
            get { return ThemeComboBox.SelectedIndex == 0 ? Theme.LightTheme : Theme.DarkTheme; }
        }

        private string SelectedLanguage
        {
            get { return (string)((ComboBoxItem)LanguageComboBox.SelectedItem).Tag; }
        }

        private void SaveLocationBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            SaveLocationTextBox.Text = BrowseFolder(SaveLocationTextBox.Text);
        }

        private void InstallLocationBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            InstallLocationTextBox.Text = BrowseFolder(InstallLocationTextBox.Text);
        }

        /// <summary>
        /// Lets the user pick a folder, starting at the current one; returns the current one when
        /// the picker is cancelled.
        /// </summary>
        private static string BrowseFolder(string current)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.SelectedPath = current;
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    return dialog.SelectedPath;
                }
            }
            return current;
        }

        /// <summary>
        /// The chosen theme is applied at once, so the user sees it before saving.
        /// </summary>
        private void ThemeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Theme theme = SelectedTheme;
            Main.UpdateTheme(theme);
            Main.AppTheme = theme;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            string language = SelectedLanguage;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(StringHelper.InstallerRegistryKey))
            {
                key.SetValue("SaveLocation", SaveLocationTextBox.Text);
                key.SetValue("InstallLocation", InstallLocationTextBox.Text);
                key.SetValue("AppTheme", SelectedTheme.ToString());
                key.SetValue("AppLanguage", language);
            }
            StringHelper.SaveLocation = SaveLocationTextBox.Text;
            StringHelper.InstallLocation = InstallLocationTextBox.Text;
            saved = true;

            // The language is applied only at start, so a change restarts the application.
            if (language != OriginalLanguage)
            {
                Main.RestartApp();
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Cancel and the title-bar button close without saving; Window_Closing puts the theme
        /// back.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!saved)
            {
                Main.UpdateTheme(OriginalTheme);
                Main.AppTheme = OriginalTheme;
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only presses in the 35-pixel title bar row start a drag.
            if (e.ChangedButton == MouseButton.Left && e.GetPosition(this).Y <= 35)
            {
                DragMove();
            }
        }
    }
}
