namespace InstallerInterfaces
{
    /// <summary>
    /// The installer's property bag: the values of this install and those of the previous one.
    /// </summary>
    public interface IProperties
    {
        /// <summary>
        /// The value of this install; an empty string when the name is not set.
        /// </summary>
        string GetProperty(string name);

        /// <summary>
        /// Adds the name or overwrites its value; the value may be null.
        /// </summary>
        void SetProperty(string name, string value);

        /// <summary>
        /// The value that the previous install kept; null when there is none.
        /// </summary>
        string GetOldProperty(string name);
    }
}
