using System.Windows;
using FenbeLio.Tools;

namespace FenbeLio.Windows
{
    public sealed partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            // Must run first, since it creates the named text blocks set below.
            InitializeComponent();

            ProductTextBlock.Text = AssemblyInformation.GetProductName();
            VersionTextBlock.Text = "Версия " + AssemblyInformation.GetVersion();
            CopyrightTextBlock.Text = AssemblyInformation.GetCopyright();
            CompanyTextBlock.Text = AssemblyInformation.GetCompanyName();
        }
    }
}
