using System.Collections;

namespace IBM.XMS
{
    /// <summary>
    /// Looks at the messages on a queue without removing them.
    /// </summary>
    public interface IQueueBrowser : IEnumerable
    {
        /// <summary>
        /// Closes the browser.
        /// </summary>
        void Close();
    }
}
