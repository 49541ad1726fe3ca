namespace com.CydaLix.Taskbar.Image
{
    /// <summary>
    /// Type of Image returned from The Server
    /// </summary>
    public enum ImageType
    {
        /// <summary>
        /// Any value besides Index and StringRequest requests the ImageUrl endpoint.
        /// </summary>
        TURing = 0,
        Index = 1,
        StringRequest = 2
    }
}
