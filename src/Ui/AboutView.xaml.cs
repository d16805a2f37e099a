using System.Windows.Controls;

namespace Brarovo.Front.Api.EfstaAt.Ui
{
    /// <summary>
    /// The About window's content: application, plug-in and EFR versions under the logo.
    /// </summary>
    internal partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
