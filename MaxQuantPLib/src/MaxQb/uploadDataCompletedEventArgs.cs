using System;
using System.ComponentModel;

namespace MaxQuantPLib.MaxQb {
    /// <summary>
    /// Outcome of an asynchronous uploadData call of the web service: the values the call returned, in
    /// the order of its results. Reading Result rethrows the call's error or cancellation.
    /// </summary>
    public class uploadDataCompletedEventArgs : AsyncCompletedEventArgs {
        private readonly object[] results;

        public uploadDataCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState) {
            this.results = results;
        }

        public object Result {
            get {
                RaiseExceptionIfNecessary();
                return results[0];
            }
        }
    }
}
