namespace BRATEVEL.BTD200_Common
    {
    /// <summary>
    /// Anything that wants log output should implement this interface.
    /// </summary>
    public interface IAnyLogOutput
        {
        /// <summary>
        /// Write a line of text
        /// </summary>
        /// <param name="ALine">The line and any other control characters - e.g. "\r"</param>
        void Write(string ALine);

        /// <summary>
        /// Write a line of text
        /// </summary>
        /// <param name="ALine">The line used to write - with any formatting derived by the side effects of the implementation e.g. timestamps etc</param>
        void WriteLine(string ALine);
        }
    }
