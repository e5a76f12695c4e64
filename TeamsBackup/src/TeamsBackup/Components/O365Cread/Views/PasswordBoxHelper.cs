/*
 * Gives PasswordBox a bindable BoundPassword attached property, since its Password is not a
 * dependency property and cannot be bound directly. Changes flow both ways: a new bound value is
 * written into the box, and typing writes back into the property.
 */
using System.Windows;
using System.Windows.Controls;

namespace TeamsBackup.Components.O365Cread.Views
{
    public static class PasswordBoxHelper
    {
        public static readonly DependencyProperty BoundPassword =
            DependencyProperty.RegisterAttached(
                "BoundPassword",
                typeof(string),
                typeof(PasswordBoxHelper),
                new PropertyMetadata(string.Empty, OnBoundPasswordChanged));

        public static string GetBoundPassword(DependencyObject obj)
        {
            return (string)obj.GetValue(BoundPassword);
        }

        public static void SetBoundPassword(DependencyObject obj, string value)
        {
            obj.SetValue(BoundPassword, value);
        }

        private static void OnBoundPasswordChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is PasswordBox passwordBox)
            {
                // Unhooking before writing Password stops the resulting PasswordChanged from
                // setting BoundPassword again and looping back into this handler.
                passwordBox.PasswordChanged -= PasswordChanged;
                // A null value clears the box.
                passwordBox.Password = e.NewValue?.ToString() ?? "";
                passwordBox.PasswordChanged += PasswordChanged;
            }
        }

        private static void PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                SetBoundPassword(passwordBox, passwordBox.Password);
            }
        }
    }
}
