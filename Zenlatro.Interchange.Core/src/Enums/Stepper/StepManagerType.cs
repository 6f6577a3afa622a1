namespace Zenlatro.Interchange.Core.Enums.Stepper
{
    /// <summary>
    /// AKU or External SharePoint or 3rd Party System
    ///  
    /// </summary>
    public enum StepManagerType : byte
    {
        /// <summary>
        /// Zenlatro is 0 and so is the default step manager.
        /// </summary>
        Zenlatro = 0,
        External
    }
}
