/*
 * Mirrors a tooltip's open and close events onto the popup Pop, and takes keyboard focus when the
 * mouse enters.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using UI.Controls.Controls.IElement;
using System.Windows.Threading;

namespace Project.Shell.Controls
{
    /// <summary>
    /// FullToolKitTip.xaml 的交互逻辑
    /// </summary>
    public partial class FullToolKitTip : UserControl
    {
        public FullToolKitTip()
        {
            InitializeComponent();
        }


        private void T1_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Focus();
        }

        private void T1_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void ToolTip_Opened(object sender, RoutedEventArgs e)
        {
            // Closing first makes the next assignment a real reopen even when Pop is already open.
            Pop.IsOpen = false;
            Pop.IsOpen = true;
        }

        private void ToolTip_Closed(object sender, RoutedEventArgs e)
        {
            // Pop therefore stays open only while the tooltip is shown.
            Pop.IsOpen = false;
        }
    }
}
