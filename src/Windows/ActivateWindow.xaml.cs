/*
 * Validates and stores modem activation keys. Each key is a Base64 RSA signature over the UTF-16
 * bytes of a modem's IMEI, hashed with SHA-1 and checked against a key text read from an
 * application resource. The static constructor loads that key and builds the license file path
 * once, and the static CheckModem lets other code ask whether an IMEI has a verified stored entry.
 * The window re-validates the typed IMEI and key on every text change and enables activation only
 * for a 15-digit IMEI with a matching signature. It then appends the pair to an XML file whose
 * root is modems and whose children carry imei and key attributes.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Resources;
using System.Xml;
using System.Security.Cryptography;

namespace FenbeLio.Windows
{
    public sealed partial class ActivateWindow : Window
    {
        private static readonly string LicenseFileName = "License.xml";
        /// <summary>
        /// Built once in the static constructor from the user's documents folder, the
        /// ApplicationFilesDirectory setting and LicenseFileName; every read and write of the
        /// license uses it.
        /// </summary>
        private static string LicenseFilePath;

        private static string RSAPublicKey;
        /// <summary>
        /// Shared by every static and instance check; in this class it is used only for VerifyData.
        /// </summary>
        private static RSACryptoServiceProvider RSA;

        private static SHA1CryptoServiceProvider SHA;

        /// <summary>
        /// Non-null only while the current text box contents have passed validation;
        /// TextBox_TextChanged resets it to null on every edit before checking again.
        /// </summary>
        private string IMEI;
        private string Key;

        /// <summary>
        /// Cap on how many license entries CheckModem and LoadActivatedIMEIFromLicenseFile examine,
        /// counted from the first child of the modems root.
        /// </summary>
        private const int MaxActivatedModems = 5;

        public static readonly RoutedCommand PasteIMEICommand = new RoutedCommand();
        public static readonly RoutedCommand PasteKeyCommand = new RoutedCommand();

        /// <summary>
        /// Order matters: LoadPublicKey must fill RSAPublicKey before FromXmlString reads it. Any
        /// exception here, such as a missing resource, surfaces as a TypeInitializationException on
        /// first use of the class.
        /// </summary>
        static ActivateWindow()
        {
            LoadPublicKey();

            RSA = new RSACryptoServiceProvider();
            RSA.FromXmlString(RSAPublicKey);

            SHA = new SHA1CryptoServiceProvider();

            LicenseFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Properties.Settings.Default.ApplicationFilesDirectory, LicenseFileName);
        }

        private static void LoadPublicKey()
        {
            StreamResourceInfo info = Application.GetResourceStream(new Uri("pack://application:,,,/Keys/PublicKey.txt"));
            using (Stream stream = info.Stream)
            using (StreamReader reader = new StreamReader(stream))
            {
                RSAPublicKey = reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns true only when key decodes from Base64 and verifies as a signature of the IMEI's
        /// UTF-16 bytes. Malformed Base64 or any crypto error is swallowed and reported as false,
        /// so callers never see an exception.
        /// </summary>
        private static bool CheckKey(string imei, string key)
        {
            bool result = false;
            try
            {
                result = RSA.VerifyData(Encoding.Unicode.GetBytes(imei), SHA, Convert.FromBase64String(key));
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Answers whether modemimei has a stored entry whose key still verifies. A null IMEI, a
        /// missing or unparsable file, or a root other than modems all yield false. For example,
        /// with six entries the sixth is never examined.
        /// </summary>
        internal static bool CheckModem(string modemimei)
        {
            if (modemimei == null)
            {
                return false;
            }
            XmlDocument xmldoc = new XmlDocument();
            // A null resolver keeps the parser from fetching external entities or DTDs referenced
            // by the file.
            xmldoc.XmlResolver = null;
            bool fileIsCorrect = false;
            try
            {
                xmldoc.Load(LicenseFilePath);
                fileIsCorrect = xmldoc.DocumentElement.Name == "modems";
            }
            catch { }
            if (fileIsCorrect)
            {
                int i = 0;
                foreach (XmlElement element in xmldoc.DocumentElement.ChildNodes)
                {
                    // The counter advances for every child, valid or not, so an entry with a bad
                    // key still uses up one of the MaxActivatedModems slots.
                    if (i == MaxActivatedModems)
                    {
                        break;
                    }
                    try
                    {
                        string savedimei = element.GetAttribute("imei");
                        string savedkey = element.GetAttribute("key");
                        // Exact, case-sensitive string match first; the signature check runs only
                        // for the entry whose IMEI matches.
                        if (modemimei == savedimei && CheckKey(savedimei, savedkey))
                        {
                            return true;
                        }
                    }
                    catch { }
                    i++;
                }
            }
            return false;
        }

        public ActivateWindow()
        {
            InitializeComponent();

            Loaded += ActivateWindow_Loaded;

            // The list is read once here, so it shows the file as it was when the window opened.
            ActivatedModemsTextBox.Text = LoadActivatedIMEIFromLicenseFile();
        }

        public string ModemIMEI
        {
            get
            {
                return IMEITextBox.Text;
            }
        }

        private void ActivateWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Activation stays disabled until TextBox_TextChanged accepts a matching IMEI and key.
            ActivateButton.IsEnabled = false;
            IMEITextBox.Focus();
        }

        /// <summary>
        /// SaveToFile returns false when the IMEI is already in the file, which is reported as an
        /// error and leaves the dialog open. An I/O or XML exception is reported with a separate
        /// message. Setting DialogResult to true closes the modal dialog.
        /// </summary>
        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            if (IMEI != null && Key != null)
            {
                try
                {
                    if (SaveToFile(IMEI, Key) == false)
                    {
                        Error("Модем с таким IMEI уже активирован.");
                        return;
                    }
                }
                catch
                {
                    Error("Ошибка сохранения файла лицензии.");
                    return;
                }
            }
            Information("Модем успешно активирован.");
            DialogResult = true;
        }

        /// <summary>
        /// Shared handler for both text boxes. It clears the accepted pair and disables the button
        /// first, so any edit invalidates an earlier match. After trimming, the IMEI must be
        /// exactly 15 characters, all digits: " 123456789012345 " passes, while a 14-digit value or
        /// one containing a dash fails before the signature is checked.
        /// </summary>
        private void TextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            IMEI = null;
            Key = null;
            ActivateButton.IsEnabled = false;
            string key = KeyTextBox.Text.Trim();
            // An empty key returns early with the button left disabled.
            if (key.Length == 0)
            {
                return;
            }
            string imei = IMEITextBox.Text.Trim();
            bool imeiIsCorrect = false;
            if (imei.Length == 15)
            {
                imeiIsCorrect = true;
                foreach (char c in imei)
                {
                    if (Char.IsDigit(c) == false)
                    {
                        imeiIsCorrect = false;
                        break;
                    }
                }
            }
            if (imeiIsCorrect && CheckKey(imei, key) == true)
            {
                ActivateButton.IsEnabled = true;
                IMEI = imei;
                Key = key;
            }
        }

        private void Error(string text)
        {
            MessageBox.Show(text, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void Information(string text)
        {
            MessageBox.Show(text, "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Builds a newline-separated list of the IMEIs whose stored keys verify, taken from the
        /// first MaxActivatedModems entries. Returns an empty string when the file is missing,
        /// unparsable or not rooted at modems. Unlike CheckModem, it does not compare against any
        /// given IMEI.
        /// </summary>
        private string LoadActivatedIMEIFromLicenseFile()
        {
            string imeis = "";
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            bool fileIsCorrect = false;
            try
            {
                xmldoc.Load(LicenseFilePath);
                fileIsCorrect = xmldoc.DocumentElement.Name == "modems";
            }
            catch { }
            if (fileIsCorrect)
            {
                int i = 0;
                foreach (XmlElement element in xmldoc.DocumentElement.ChildNodes)
                {
                    if (i == MaxActivatedModems)
                    {
                        break;
                    }
                    try
                    {
                        string savedimei = element.GetAttribute("imei");
                        string savedkey = element.GetAttribute("key");
                        if (CheckKey(savedimei, savedkey))
                        {
                            imeis += savedimei + "\n";
                        }
                    }
                    catch { }
                    i++;
                }
            }
            return imeis;
        }

        /// <summary>
        /// Creates the target folder if needed, then overwrites filename with an XML declaration
        /// and an empty modems root, the shape that SaveToFile and the readers expect.
        /// </summary>
        private void CreateXML(string filename)
        {
            string folder = Path.GetDirectoryName(filename);
            if (Directory.Exists(folder) == false)
            {
                Directory.CreateDirectory(folder);
            }
            using (XmlTextWriter xmltw = new XmlTextWriter(filename, Encoding.UTF8))
            {
                xmltw.Formatting = Formatting.Indented;
                xmltw.WriteStartDocument();
                xmltw.WriteStartElement("modems");
                xmltw.WriteEndElement();
                xmltw.WriteEndDocument();
            }
        }

        /// <summary>
        /// Returns false without writing when the IMEI already exists; otherwise appends a modem
        /// element with imei and key attributes and saves. It scans every child rather than
        /// stopping at MaxActivatedModems, so it writes entries past the fifth, which CheckModem
        /// then does not examine.
        /// </summary>
        private bool SaveToFile(string imei, string key)
        {
            bool fileIsCorrect = false;
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            try
            {
                xmldoc.Load(LicenseFilePath);
                fileIsCorrect = xmldoc.DocumentElement.Name == "modems";
            }
            catch { }
            // A missing file or one with the wrong root is replaced by a fresh empty document, and
            // any previous content is lost.
            if (fileIsCorrect == false)
            {
                CreateXML(LicenseFilePath);
                // Exceptions from creating or reloading the file propagate to
                // ActivateButton_Click, which shows them as a save error.
                xmldoc.Load(LicenseFilePath);
            }
            foreach (XmlElement element in xmldoc.DocumentElement.ChildNodes)
            {
                // The duplicate check compares the raw attribute only; it does not verify the
                // stored key.
                if (element.GetAttribute("imei") == imei)
                {
                    return false;
                }
            }
            XmlNode root = xmldoc.DocumentElement;
            XmlElement newelement = xmldoc.CreateElement("modem");
            newelement.SetAttribute("imei", imei);
            newelement.SetAttribute("key", key);
            root.AppendChild(newelement);
            xmldoc.Save(LicenseFilePath);
            return true;
        }

        private void PasteIMEICommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Paste is offered only while the clipboard holds text.
            e.CanExecute = System.Windows.Clipboard.ContainsText();
        }

        private void PasteIMEICommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Setting Text raises TextChanged, so pasted values go through the same validation as
            // typed ones.
            IMEITextBox.Text = System.Windows.Clipboard.GetText();
        }

        private void PasteKeyCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            KeyTextBox.Text = System.Windows.Clipboard.GetText();
        }
    }
}
