/*
 * Code-behind of the panel's WPF user control; its constructor only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VisualComponents.Create3D;
using VisualComponents.Connectivity.Core;

namespace IORecordAndReplay
{
    public partial class MainPanelView : UserControl
    {
        public MainPanelView()
        {
            InitializeComponent();
        }
    }
}
