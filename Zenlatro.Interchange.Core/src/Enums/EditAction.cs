namespace Zenlatro.Interchange.Core.Enums
{
    /// <summary>
    /// Enum to contains the editor action to be performed on the row/file
    /// </summary>
    public enum EditAction
    {
        /// <summary>
        /// Save a editor data 
        /// </summary>
        Save,

        /// <summary>
        /// Submits a editor data to the approval process
        /// </summary>
        Submit,

        /// <summary>
        /// Method to publish a editor data
        /// </summary>
        Publish,

        /// <summary>
        /// Method to delete a editor data
        /// </summary>
        Delete,

        SubmitAndPublish,
    }
}
