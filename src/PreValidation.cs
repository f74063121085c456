using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ixtelin.Emily.UI {
    /// <summary>
    /// Helpers for pushing values still held in bound controls into their sources, for example
    /// before saving.
    /// </summary>
    public static class PreValidation {
        /// <summary>
        ///     Finds the visual children in the specifiec dependency object.
        /// </summary>
        /// <typeparam name="T">
        ///     Dependency object type. Must derive from Dependency object.
        /// </typeparam>
        /// <param name="depObj">
        ///     The dependency object to search.
        /// </param>
        /// <returns>
        ///     An enumerable of all visual descendants of type T.
        /// </returns>
        public static IEnumerable<T> FindVisualChildren<T> ( DependencyObject depObj ) where T : DependencyObject {
            if ( depObj != null ) {
                // Recursion is depth-first, so a parent is yielded before its own descendants and
                // siblings come after them.
                for ( int control = 0 ; control < VisualTreeHelper.GetChildrenCount(depObj) ; control++ ) {
                    DependencyObject thisObj = VisualTreeHelper.GetChild(depObj, control);
                    // A match is still searched below, so nested elements of type T are returned
                    // as well.
                    if ( ( thisObj != null ) && thisObj is T ) {
                        yield return ( T ) thisObj;
                    }
                    foreach ( T childOfDObj in FindVisualChildren<T>(thisObj) ) {
                        yield return childOfDObj;
                    }
                }
            }
        }

        /// <summary>
        /// Forces every TextBox and TextBlock Text binding under depObj to write its current value
        /// back to the source. This flushes input that has not yet reached the model, for instance
        /// when the binding updates on lost focus.
        /// </summary>
        public static void Validate (DependencyObject depObj) {
            foreach (FrameworkElement control in FindVisualChildren<FrameworkElement>(depObj) ) { 
                DependencyProperty textProperty = null;
                // TextBox derives from Control and not from TextBlock, so the two checks never
                // overlap.
                if (control is TextBlock) {
                    textProperty = TextBlock.TextProperty;
                }
                else if (control is TextBox) {
                    textProperty = TextBox.TextProperty;
                }

                // Unbound controls have no expression and are skipped.
                if ( textProperty != null && control.GetBindingExpression(textProperty) != null ) {
                    control.GetBindingExpression(textProperty).UpdateSource();
                }
            }
        }
    }
}
