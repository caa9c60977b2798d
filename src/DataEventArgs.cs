using System;

namespace Fenlerio.Firmware
{
    /// <summary>
    /// Carries the current stage of a firmware update and its progress in percent to event
    /// handlers.
    /// </summary>
    public class DataEventArgs : EventArgs
    {
        #region Public properties

        /// <summary>
        /// Gets or sets the state of the end update operation.
        /// </summary>
        public UpdateStates UpdateState { get; private set; }
        /// <summary>
        /// Gets or sets the progress (percent) of the end update.
        /// </summary>
        public int Progress { get; private set; }

        #endregion Public properties

        /// <summary>
        /// The progress value is stored unchecked, so handlers should not assume it lies between 0
        /// and 100.
        /// </summary>
        public DataEventArgs(UpdateStates state, int prog)
        {
            UpdateState = state;
            Progress = prog;
        }

        #region Public enums

        /// <summary>
        /// The values run in the order of an update, from switching to update mode through waiting,
        /// sending, verifying and confirming. Done, Error and Aborted end an operation, so a
        /// handler can treat any of them as final.
        /// </summary>
        public enum UpdateStates
        {
            /// <summary>
            /// Operation is still ongoing.
            /// </summary>
            Normal,
            /// <summary>
            /// Current write operation is switching instrument to update mode.
            /// </summary>
            UpdateMode,
            /// <summary>
            /// Current write operation is waiting on instrument to restart in update mode.
            /// </summary>
            UpdateWait,
            /// <summary>
            /// Current write operation is sending image to instrument.
            /// </summary>
            Send,
            /// <summary>
            /// Current write operation is verifying the image file in the instrument.
            /// </summary>
            Verify,
            /// <summary>
            /// Current write operation is confirming the install of the image and restarting the instrument.
            /// </summary>
            Confirm,
            /// <summary>
            /// Current write operation is completed successfully.
            /// </summary>
            Done,
            /// <summary>
            /// Current write operation ended in an error.
            /// </summary>
            Error,
            /// <summary>
            /// Current write operation has been aborted on request.
            /// </summary>
            Aborted
        };

        #endregion Public enums
    }
}
