using System.Diagnostics.CodeAnalysis;
using System.Windows;
using Shell.Application.ViewModel;

namespace Shell.Presentation.View
{
    /// <summary>
    /// Interaction logic for DashboardWindow.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class DashboardWindow
    {
        public DashboardWindow()
        {
            InitializeComponent();
            // Kept in the corner of the work area above the tray as its height follows the tiles.
            SizeChanged += (s, e) =>
            {
                Left = SystemParameters.WorkArea.Right - ActualWidth;
                Top = SystemParameters.WorkArea.Bottom - ActualHeight;
            };
        }

        private void OnHideClick(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        public DashboardViewModel ViewModel
        {
            get { return (DashboardViewModel)DataContext; }
        }
    }
}
