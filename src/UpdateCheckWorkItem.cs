using System.Windows;

namespace Ixtelin.Emily.UI
{
    /// <summary>
    /// A class to store a list of work items to be performed by the updater process thread
    /// </summary>
    public class UpdateCheckWorkItem
    {
        /// <summary>
        /// Item to be checked with each update
        /// </summary>
        public UpdateCategory category { get; set; }

        /// <summary>
        /// User data, if any
        /// </summary>
        public object userData { get; set; }

        /// <summary>
        /// The argument order is the reverse of the property order: user data first, then category.
        /// </summary>
        public UpdateCheckWorkItem(object ud, UpdateCategory cat)
        {
            category = cat;
            userData = ud;
        }
    }
}
