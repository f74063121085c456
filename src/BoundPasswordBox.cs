using System;
using System.Windows;
using System.Windows.Controls;

namespace Ixtelin.Emily.UI {
    // This class is loosely referred to as an 'Attached Property,'
    // Wherein a value (str) is attached to a control (PasswordBox) in
    // such a way that the PasswordBox object may be bound to by XAML
    // elements elsewhere. Recall XAML elements may only bind to .NET 
    // types that have writable (get/set) public properties.
    //
    // This class makes doing that easy, and also works with the XAML
    // MVVM paradigm.
    public class BoundPasswordBox {
        // Boolean flag ensures the Password PropertyChanged event never
        // trigger eachother
        private static bool _updating = false;

        // An attached dependency property which can be attached to a
        // PasswordBox.PasswordProperty
        public static readonly DependencyProperty BoundPasswordProperty = DependencyProperty.RegisterAttached(
            "BoundPassword", 
            typeof (string), 
            typeof (BoundPasswordBox),
            new FrameworkPropertyMetadata(string.Empty,
                OnBoundPasswordChanged));

        // Get
        public static string GetBoundPassword(DependencyObject d) {
            return (string) d.GetValue(BoundPasswordProperty);
        }

        // Set
        public static void SetBoundPassword(DependencyObject d, string value) {
            d.SetValue(BoundPasswordProperty, value);
        }

        /// <summary>
        /// Handles changes to the BoundPassword property.
        /// </summary>
        private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            // PasswordBox.Password is not a dependency property, so this attached value is copied
            // into the control by hand and the control's edits are copied back by the
            // PasswordChanged handler below.
            var pw = d as PasswordBox;

            if ( pw == null ) {
                return;
            }

            // Unhooking first and re-adding at the end keeps exactly one handler per box,
            // however many times the bound value changes.
            pw.PasswordChanged -= PasswordChanged;

            // if there is a new value, update it.
            if ( e.NewValue != null ) {
                // Only fire this if there is not an update already occuring, such as by the
                // PasswordChanged event.
                if ( !_updating ) {
                    // Skipped while PasswordChanged is writing the value back; setting Password
                    // then would raise PasswordChanged again and reset the caret.
                    pw.Password = e.NewValue.ToString();
                }
            }
            else {
                // otherwise empty
                pw.Password = string.Empty;
            }

            // attach PasswordChanged event
            pw.PasswordChanged += PasswordChanged;
        }

        private static void PasswordChanged(object sender, RoutedEventArgs e) {
            var pw = sender as PasswordBox;

            // The flag is one static shared by every box; it only holds for the synchronous span
            // of SetBoundPassword, which re-enters OnBoundPasswordChanged.
            _updating = true;
            SetBoundPassword(pw, pw.Password);
            _updating = false;
        }
    }
}
