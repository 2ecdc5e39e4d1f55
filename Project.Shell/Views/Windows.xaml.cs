/*
 * Code-behind for the shell's six windows, each of which only loads its XAML, plus a converter
 * that negates a bool in bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Project.Shell.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow() { InitializeComponent(); }
    }

    public partial class ActivateWindow : Window
    {
        public ActivateWindow() { InitializeComponent(); }
    }

    public partial class ActivatePrefrencesWindow : Window
    {
        public ActivatePrefrencesWindow() { InitializeComponent(); }
    }

    public partial class ExpiredFeatureWindow : Window
    {
        public ExpiredFeatureWindow() { InitializeComponent(); }
    }

    public partial class SwitchOrderWindow : Window
    {
        public SwitchOrderWindow() { InitializeComponent(); }
    }

    public partial class ConfirmationWindow : Window
    {
        public ConfirmationWindow() { InitializeComponent(); }
    }

    /// <summary>Negates a bool; with a Visibility target, false shows the element.</summary>
    public class InvertBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a bool true, including null, counts as false and so inverts to
            // true. Null therefore gives Visible for a Visibility target.
            bool inverted = !(value is bool flag && flag);
            // For any target type other than Visibility, the negated bool is returned boxed.
            return targetType == typeof(Visibility) ? (inverted ? Visibility.Visible : Visibility.Collapsed) : (object)inverted;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This negates again without looking at targetType, so a Visibility value coming back
            // is not a bool and gives true.
            return !(value is bool flag && flag);
        }
    }
}
