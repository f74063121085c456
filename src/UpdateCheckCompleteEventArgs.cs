using System;
using Ixtelin.UpdateClient;

namespace Ixtelin.Emily.UI
{
    /// <summary>
    /// Carries the result of an update check for one category, together with the userData taken
    /// from the work item that asked for it.
    /// </summary>
    public class UpdateCheckCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// The list of pending updates for 'category'
        /// </summary>
        public RzUpdateList pendingUpdates { get; set; }

        /// <summary>
        /// Update category checked
        /// </summary>
        public UpdateCategory category { get; set; }

        /// <summary>
        /// Commands/data to forward through
        /// </summary>
        public object userData { get; set; }
    }
}
