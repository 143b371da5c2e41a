using System;
using System.IO;
using System.Windows;

namespace FenveZo
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void ExtractButton_Click(object sender, RoutedEventArgs e)
        {
            string archivePath = ArchivePathBox.Text;
            string destinationPath = DestinationPathBox.Text;
            bool overwrite = OverwriteBox.IsChecked == true;

            try
            {
                // The root is read before extracting, so an archive whose root is refused
                // writes nothing.
                string rootDirectory = SafeZipExtractor.GetSingleRootDirectory(archivePath);
                SafeZipExtractor.Extract(archivePath, destinationPath, overwrite);

                string contentsPath = rootDirectory == null ? destinationPath : Path.Combine(destinationPath, rootDirectory);
                ResultText.Text = "Conteudo extraido em: " + contentsPath;
            }
            catch (Exception exception)
            {
                // The extractor's messages are meant for the user, so a refused archive or bad
                // input is told here instead of ending the program.
                ResultText.Text = exception.Message;
            }
        }
    }
}
